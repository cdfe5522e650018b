/*
 * Gathers a student's inclusive-education record for a school year and renders one stored document
 * of it as plain UTF-8 text. GetDados reads the student, the year's measures and the types of the
 * documents held. GetReport calls GetDados for the header and the measure list, then reads the
 * chosen document's text on a second connection.
 */
using Dapper;
using InovarDal;
using Relatorios.Alunos.EB209_RTP_PEI_PIT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DL54.API
{
    /// <summary>An inclusive-education measure applied to a student in a school year.</summary>
    public class DL54_Medida
    {
        public int Id { get; set; }
        public string Nivel { get; set; }
        public string Medida { get; set; }
        public string Descricao { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
    }

    /// <summary>A student's inclusive-education record of a year (Decree-Law 54/2018).</summary>
    public class DL54_ConsultaDados
    {
        public int AlunoId { get; set; }
        public int AnoLectivo { get; set; }
        public string NomeAluno { get; set; }
        public int Processo { get; set; }
        public List<DL54_Medida> Medidas { get; set; } = new List<DL54_Medida>();
        public List<Relatorio> Documentos { get; set; } = new List<Relatorio>();
    }

    public static class ApiConsultaService
    {
        public static DL54_ConsultaDados GetDados(int alunoId, int anoLectivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A missing student still yields a record with only AlunoId set, so the name is
                // null and Processo is 0.
                var dados = db.Query<DL54_ConsultaDados>("SELECT Pk_Aluno AS AlunoId, Nome AS NomeAluno, Processo FROM Aluno WHERE Pk_Aluno = @alunoId",
                    new { alunoId }).FirstOrDefault() ?? new DL54_ConsultaDados { AlunoId = alunoId };
                // The year comes from the argument, as the student query reads none.
                dados.AnoLectivo = anoLectivo;
                // Measures are ordered by level, then by start date.
                dados.Medidas = db.Query<DL54_Medida>(
                    "SELECT Id, Nivel, Medida, Descricao, DataInicio, DataFim FROM DL54Medida WHERE IdAluno = @alunoId AND AnoLetivo = @anoLectivo ORDER BY Nivel, DataInicio",
                    new { alunoId, anoLectivo }).ToList();
                // Document types are stored as ints and cast to Relatorio; a number with no enum
                // name still casts, as an unnamed value.
                dados.Documentos = db.Query<int>("SELECT Tipo FROM DL54Documento WHERE IdAluno = @alunoId AND AnoLetivo = @anoLectivo ORDER BY Tipo",
                    new { alunoId, anoLectivo }).Select(t => (Relatorio)t).ToList();
                return dados;
            }
        }

        /// <summary>
        /// The document of the year (its text as written for the student) under the given title,
        /// as UTF-8 text; null when the student has no such document.
        /// </summary>
        public static byte[] GetReport(int alunoId, int anoLectivo, Relatorio relatorio, string nome)
        {
            var dados = GetDados(alunoId, anoLectivo);
            using (var db = Connections.Open("InovarGlobal"))
            {
                var texto = db.ExecuteScalar<string>("SELECT Texto FROM DL54Documento WHERE IdAluno = @alunoId AND AnoLetivo = @anoLectivo AND Tipo = @tipo",
                    new { alunoId, anoLectivo, tipo = (int)relatorio });
                // Checked before anything is built, so a missing document yields null rather than
                // a header alone.
                if (texto == null) return null;
                // Layout: the nome line; a header with the document type, the student, the process
                // number and the year printed as anoLectivo/anoLectivo + 1; a blank line; the
                // text; another blank line; then one line per measure.
                var documento = new StringBuilder()
                    .AppendLine(nome)
                    .AppendLine(string.Format("{0} — {1} (processo {2}) — {3}/{4}", relatorio, dados.NomeAluno, dados.Processo, anoLectivo, anoLectivo + 1))
                    .AppendLine()
                    .AppendLine(texto)
                    .AppendLine();
                // A measure without a start or end date prints an empty slot there, because a null
                // argument formats as empty text.
                foreach (var m in dados.Medidas)
                    documento.AppendLine(string.Format("{0} · {1}: {2} ({3:dd-MM-yyyy} a {4:dd-MM-yyyy})", m.Nivel, m.Medida, m.Descricao, m.DataInicio, m.DataFim));
                // The bytes are the UTF-8 encoding of the whole text, with no byte order mark.
                return Encoding.UTF8.GetBytes(documento.ToString());
            }
        }
    }
}
