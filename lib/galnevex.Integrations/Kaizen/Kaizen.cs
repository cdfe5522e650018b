/*
 * Builds a school year's export for Kaizen from the warehouse data as three semicolon-separated
 * CSV files in one zip, and stores the zip in the InovarGlobal database by year. GetFile serves it
 * back, so GenerateKaizenFiles must run for a year before GetFile returns a file for it. A
 * separate helper reads the integration's key while a row is marked active.
 */
using Dapper;
using DW;
using DW.Entities;
using InovarDal;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace galnevex.Integrations.Kaizen
{
    /// <summary>Whether the Kaizen integration is active, and the key its calls must bring.</summary>
    public static class KaizenPermissao
    {
        /// <summary>The integration's key while it is active; empty (matching no call) otherwise.</summary>
        public static string GetApiKeyIfAtivo(string escola, string app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<string>("SELECT ApiKey FROM KaizenIntegracao WHERE Ativo = 1 AND IFNULL(ApiKey, '') <> ''") ?? "";
            }
        }
    }

    /// <summary>The year's files for Kaizen: classes, students and grades as CSV in a zip, generated and kept.</summary>
    public static class KaizenService
    {
        public static void GenerateKaizenFiles(int anoLetivo)
        {
            var wh = WareHouse.Carregar(anoLetivo);
            // Class names by id, so each student line can show its class name; a student whose
            // class id is not found gets an empty class column.
            var turmas = wh.Turmas.ToDictionary(t => t.ID, t => t.Nome);
            byte[] zip;
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so the stream outlives the archive: the archive writes its
                // central directory only when disposed, so ToArray must come after this block
                // closes.
                using (var arquivo = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    Escrever(arquivo, "turmas.csv", "id;turma;ano", wh.Turmas.Select(t => $"{t.ID};{t.Nome};{t.Level?.ID}"));
                    Escrever(arquivo, "alunos.csv", "processo;nome;turma;genero", wh.Students.Select(s =>
                        $"{s.Number};{s.Nome};{(turmas.TryGetValue(s.Matricula.IDClasse, out var t) ? t : "")};{(s.Sexo == GenderEnum.Male ? "M" : "F")}"));
                    Escrever(arquivo, "notas.csv", "processo;disciplina;momento;nota", wh.Students.SelectMany(s => s.Notas.Select(n => $"{s.Number};{n.Disciplina};{n.Periodo};{n.Texto}")));
                }
                zip = stream.ToArray();
            }
            using (var db = Connections.Open("InovarGlobal"))
            {
                // INSERT OR REPLACE lets a year be generated again, replacing a row it conflicts
                // with.
                db.Execute("INSERT OR REPLACE INTO KaizenFicheiro (AnoLetivo, Ficheiro, Data) VALUES (@anoLetivo, @zip, @agora)", new { anoLetivo, zip, agora = DateTime.Now });
            }
        }

        static void Escrever(ZipArchive arquivo, string nome, string cabecalho, System.Collections.Generic.IEnumerable<string> linhas)
        {
            // UTF-8 without a byte order mark; disposing the writer closes the entry before the
            // next is created, as a Create-mode archive writes one entry at a time.
            using (var escritor = new StreamWriter(arquivo.CreateEntry(nome).Open(), new UTF8Encoding(false)))
            {
                escritor.WriteLine(cabecalho);
                foreach (var linha in linhas) escritor.WriteLine(linha);
            }
        }

        /// <summary>The year's generated files; null before they are generated.</summary>
        public static byte[] GetFile(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<byte[]>("SELECT Ficheiro FROM KaizenFicheiro WHERE AnoLetivo = @anoLetivo", new { anoLetivo });
            }
        }
    }
}
