/*
 * Prepares a school year's enrolled students for IGEFE. Validation checks each student's NIF and
 * that the year has students. An export validates first and records a task either way. Only with
 * no errors does it build a zip holding one CSV of the students, stored with a report in
 * IgefeExportacao. Stored exports can be listed, downloaded, and given or cleared a portal id, and
 * single NIFs can be corrected before the next run.
 */
using Dapper;
using InovarDal;
using InovarServices.EnsinoBasico;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using galnevex.Services.Responses;
using UtilServiceGlobal = InovarServices.GLOBAL_.UtilService;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>Who asks, and whether their access lets them export.</summary>
    public class ContextoUtilizador
    {
        public int IdUtilizador { get; set; }
        public string Utilizador { get; set; }
        /// <summary>
        /// The name written to the log, the task rows and the exports.
        /// </summary>
        public string UtilizadorLog { get; set; }
        public string Ip { get; set; }
        /// <summary>
        /// Gates IniciarExportacao and is echoed in GetDados for the screen.
        /// </summary>
        public bool PodeExportar { get; set; }
        public bool EInovar { get; set; }
    }

    public class PedidoExportacao
    {
        public int AnoLetivo { get; set; }
    }

    /// <summary>A correction of a fault the validation found: a student's tax number.</summary>
    public class PedidoCorrecao
    {
        public int IdAluno { get; set; }
        public string NIF { get; set; }
    }

    public class AlunoIgefe
    {
        public int IdAluno { get; set; }
        public int Processo { get; set; }
        public string Nome { get; set; }
        public string NIF { get; set; }
        public int IdTurma { get; set; }
        public string Turma { get; set; }
        /// <summary>
        /// Read from the class's FK_Ano column.
        /// </summary>
        public int Ano { get; set; }
    }

    public class ExportacaoIgefe
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public string Utilizador { get; set; }
        /// <summary>
        /// Null until DefinirIdIgefe sets it; LimparIdIgefe clears it again.
        /// </summary>
        public string IdIgefe { get; set; }
    }

    public class DadosIgefe
    {
        public int AnoLetivo { get; set; }
        public bool PodeExportar { get; set; }
        public List<AlunoIgefe> Alunos { get; set; }
        public List<ExportacaoIgefe> Historico { get; set; }
    }

    public class TarefaIgefe
    {
        public int Id { get; set; }
        public string Tipo { get; set; }
        public int AnoLetivo { get; set; }
        /// <summary>
        /// ComErros when validation found faults, otherwise Concluida.
        /// </summary>
        public string Estado { get; set; }
        public DateTime Inicio { get; set; }
        /// <summary>
        /// Registar writes the same instant as Inicio.
        /// </summary>
        public DateTime? Fim { get; set; }
        /// <summary>
        /// The error messages, one per line; empty when there are none.
        /// </summary>
        public string Resultado { get; set; }
        public string Utilizador { get; set; }
    }

    /// <summary>The year's data for IGEFE (the students of the classes), its exports and their history.</summary>
    public static class IgefeExportacaoService
    {
        internal static List<AlunoIgefe> Alunos(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Cancelled enrolments (DataAnulacao set) are left out. There is one row per
                // enrolment, so a student enrolled in two classes of the year appears twice. Rows
                // are ordered by class then name, which is also the CSV order.
                return db.Query<AlunoIgefe>(@"SELECT a.Pk_Aluno AS IdAluno, a.Processo, a.Nome, a.NIF, t.Pk_Turma AS IdTurma, t.NomeTurma AS Turma, t.FK_Ano AS Ano
                    FROM Matricula m JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno JOIN Turma t ON t.Pk_Turma = m.FK_Turma
                    WHERE t.AnoLectivo = @anoLetivo AND m.DataAnulacao IS NULL ORDER BY t.NomeTurma, a.Nome", new { anoLetivo }).ToList();
            }
        }

        public static Result<DadosIgefe> GetDados(int anoLetivo, ContextoUtilizador contexto)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The history lists the newest export first.
                return Result<DadosIgefe>.FromOk(new DadosIgefe
                {
                    AnoLetivo = anoLetivo, PodeExportar = contexto.PodeExportar, Alunos = Alunos(anoLetivo),
                    Historico = db.Query<ExportacaoIgefe>("SELECT Id, Data, Utilizador, IdIgefe FROM IgefeExportacao WHERE AnoLetivo = @anoLetivo ORDER BY Id DESC", new { anoLetivo }).ToList()
                });
            }
        }

        /// <summary>Exports the year when it validates: a zip of the students as CSV, kept with its report.</summary>
        public static Result<int> IniciarExportacao(PedidoExportacao pedido, ContextoUtilizador contexto)
        {
            // Checked before validating, so a denied request records no task.
            if (!contexto.PodeExportar) return Result<int>.FromError("Sem permissão para exportar.");
            var erros = IgefeValidacaoService.Validar(pedido.AnoLetivo);
            // The task is recorded with ComErros or Concluida before the method decides whether to
            // go on.
            var tarefa = IgefeTarefasService.Registar("Exportacao", pedido.AnoLetivo, contexto, erros);
            // On errors the value is the task id; on success it is the new export id.
            if (erros.Any()) return new Result<int>(false, "Há erros a corrigir antes de exportar.", tarefa);

            // The students are read again here, separately from the read done inside validation.
            var alunos = Alunos(pedido.AnoLetivo);
            byte[] zip;
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive, which writes the zip's
                // directory, leaves the stream readable.
                using (var arquivo = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (var escritor = new StreamWriter(arquivo.CreateEntry($"igefe_{pedido.AnoLetivo}.csv").Open(), new UTF8Encoding(false)))
                {
                    // Semicolon-separated with a header row, encoded as UTF-8 without a byte order
                    // mark.
                    escritor.WriteLine("turma;ano;processo;nome;nif");
                    foreach (var a in alunos) escritor.WriteLine($"{a.Turma};{a.Ano};{a.Processo};{a.Nome};{a.NIF}");
                }
                // Runs after the writer and archive are disposed, so the bytes form a complete
                // zip.
                zip = stream.ToArray();
            }
            // Counts students and distinct classes, and shows year N as N/N+1.
            var relatorio = $"Exportação de {alunos.Count} alunos em {alunos.Select(a => a.IdTurma).Distinct().Count()} turmas ({pedido.AnoLetivo}/{pedido.AnoLetivo + 1}).";
            using (var db = Connections.Open("InovarGlobal"))
            {
                // last_insert_rowid on the same connection returns the new export's id.
                return Result<int>.FromOk(db.ExecuteScalar<int>(@"INSERT INTO IgefeExportacao (AnoLetivo, Data, Utilizador, Relatorio, Ficheiro)
                    VALUES (@AnoLetivo, @agora, @UtilizadorLog, @relatorio, @zip); SELECT last_insert_rowid()",
                    new { pedido.AnoLetivo, agora = DateTime.Now, contexto.UtilizadorLog, relatorio, zip }));
            }
        }

        public static Result<string> GetRelatorio(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var texto = db.ExecuteScalar<string>("SELECT Relatorio FROM IgefeExportacao WHERE Id = @id", new { id });
                // A missing row and a null report both read as not found.
                return texto == null ? Result<string>.FromError("Exportação não encontrada.") : Result<string>.FromOk(texto);
            }
        }

        public static byte[] GetFicheiro(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Null when no export has the id.
                return db.ExecuteScalar<byte[]>("SELECT Ficheiro FROM IgefeExportacao WHERE Id = @id", new { id });
            }
        }

        /// <summary>Forgets the portal's id of an export, so the portal takes it again.</summary>
        public static Result LimparIdIgefe(int id, ContextoUtilizador contexto)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Zero rows changed means there is no export with that id.
                if (db.Execute("UPDATE IgefeExportacao SET IdIgefe = NULL WHERE Id = @id", new { id }) == 0) return Result.FromError("Exportação não encontrada.");
            }
            new LogService(contexto.UtilizadorLog, contexto.Ip).SetLog("IGEFE", $"Id IGEFE da exportação {id} limpo.");
            return Result.FromOk();
        }

        internal static void DefinirIdIgefe(int id, string idIgefe)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // An unknown id updates no row and raises no error.
                db.Execute("UPDATE IgefeExportacao SET IdIgefe = @idIgefe WHERE Id = @id", new { id, idIgefe });
            }
        }
    }

    /// <summary>Checks the year's data before it goes to IGEFE: every student with a valid tax number, every class with students.</summary>
    public static class IgefeValidacaoService
    {
        internal static List<string> Validar(int anoLetivo)
        {
            var alunos = IgefeExportacaoService.Alunos(anoLetivo);
            // One message per student whose NIF fails ValidaNIF. Blank NIFs read as em falta, and
            // others quote the value.
            var erros = alunos.Where(a => !UtilServiceGlobal.ValidaNIF(a.NIF, true))
                .Select(a => $"Aluno {a.Processo} {a.Nome} ({a.Turma}): NIF {(string.IsNullOrWhiteSpace(a.NIF) ? "em falta" : a.NIF + " inválido")}.").ToList();
            // An empty year is itself an error, so IniciarExportacao refuses to export zero
            // students.
            if (!alunos.Any()) erros.Add($"Não há alunos matriculados em {anoLetivo}/{anoLetivo + 1}.");
            return erros;
        }

        public static Result<List<string>> IniciarValidacao(int anoLetivo, ContextoUtilizador contexto)
        {
            var erros = Validar(anoLetivo);
            IgefeTarefasService.Registar("Validacao", anoLetivo, contexto, erros);
            // Succeeds only with no errors. The message gives their count, and the list travels as
            // the value.
            return new Result<List<string>>(!erros.Any(), erros.Any() ? $"{erros.Count} erros." : null, erros);
        }
    }

    /// <summary>The validation and export tasks: each recorded with its outcome.</summary>
    public static class IgefeTarefasService
    {
        internal static int Registar(string tipo, int anoLetivo, ContextoUtilizador contexto, List<string> erros)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Inicio and Fim share one timestamp, because the work has finished before the row
                // is written. The errors, joined with newlines, become Resultado.
                return db.ExecuteScalar<int>(@"INSERT INTO IgefeTarefa (Tipo, AnoLetivo, Estado, Inicio, Fim, Resultado, Utilizador)
                    VALUES (@tipo, @anoLetivo, @estado, @agora, @agora, @resultado, @UtilizadorLog); SELECT last_insert_rowid()",
                    new { tipo, anoLetivo, estado = erros.Any() ? "ComErros" : "Concluida", agora = DateTime.Now, resultado = string.Join(Environment.NewLine, erros), contexto.UtilizadorLog });
            }
        }

        /// <summary>The latest task; none before the first.</summary>
        public static Result<TarefaIgefe> Consultar()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The latest task across every type and year. With no task yet, the result is Ok
                // with a null value.
                return Result<TarefaIgefe>.FromOk(db.Query<TarefaIgefe>("SELECT * FROM IgefeTarefa ORDER BY Id DESC LIMIT 1").FirstOrDefault());
            }
        }
    }

    public static class IgefeCorrecaoService
    {
        /// <summary>Sets a student's tax number, when valid.</summary>
        public static Result Corrigir(PedidoCorrecao pedido, ContextoUtilizador contexto)
        {
            // The NIF is checked before the database is opened, so a rejected number changes
            // nothing.
            if (!UtilServiceGlobal.ValidaNIF(pedido.NIF, true)) return Result.FromError("NIF inválido.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Zero rows updated means there is no such student.
                if (db.Execute("UPDATE Aluno SET NIF = @NIF WHERE Pk_Aluno = @IdAluno", pedido) == 0) return Result.FromError("Aluno não encontrado.");
            }
            // The log names the student by id, not by the new NIF.
            new LogService(contexto.UtilizadorLog, contexto.Ip).SetLog("IGEFE", $"NIF do aluno {pedido.IdAluno} corrigido.");
            return Result.FromOk();
        }
    }
}
