/*
 * Builds PDF lists of a school year's activity enrolments. Each report takes rows from Matriculas
 * (one per enrolment, with the student, class and absence count), filters them in memory by the
 * ids it receives, groups them into headings and lines, and passes the groups to Pdf. A null id
 * list filters out every row, and Pdf then returns null instead of a document.
 */
using Dapper;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarMais.Reporting.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Reporting;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>The lists of the activities' students, by student, class and activity, as PDF.</summary>
    public static class ReportService
    {
        /// <summary>A student's enrolment as the lists show it.</summary>
        class Linha
        {
            public int IdAluno { get; set; }
            public string Aluno { get; set; }
            /// <summary>
            /// 0 when the student has no class in the year; Turma is then null.
            /// </summary>
            public int IdTurma { get; set; }
            public string Turma { get; set; }
            public int IdAtividade { get; set; }
            public string Atividade { get; set; }
            /// <summary>
            /// Absences in the activity's summaries, counted for one month only when Matriculas is
            /// given one.
            /// </summary>
            public int Faltas { get; set; }
        }

        /// <summary>The year's enrolments, with each student's class and absences (in the month, when one is given).</summary>
        static List<Linha> Matriculas(int anoLetivo, int mes = 0)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The class comes from a LEFT JOIN on class enrolments that have no annulment
                // date, in classes of the same year, so a student without one still gets a row.
                // The month test reads only the month of the summary date: mes 3 counts absences
                // in March summaries, and 0 turns the test off.
                return db.Query<Linha>(@"SELECT m.IdAluno, a.Nome AS Aluno, IFNULL(t.Pk_Turma, 0) AS IdTurma, t.NomeTurma AS Turma, x.Id AS IdAtividade, x.Nome AS Atividade,
                        (SELECT COUNT(*) FROM AtividadeExtraFalta f JOIN AtividadeExtraSumario s ON s.Id = f.IdSumario
                         WHERE s.IdAtividade = x.Id AND f.IdAluno = m.IdAluno AND (@mes = 0 OR CAST(strftime('%m', s.Data) AS INTEGER) = @mes)) AS Faltas
                    FROM AtividadeExtraMatricula m JOIN AtividadeExtra x ON x.Id = m.IdAtividade JOIN Aluno a ON a.Pk_Aluno = m.IdAluno
                    LEFT JOIN (Matricula ma JOIN Turma t ON t.Pk_Turma = ma.FK_Turma AND t.AnoLectivo = @anoLetivo) ON ma.FK_Aluno = m.IdAluno AND ma.DataAnulacao IS NULL
                    WHERE x.AnoLetivo = @anoLetivo ORDER BY a.Nome, x.Nome", new { anoLetivo, mes }).ToList();
            }
        }

        /// <summary>A PDF with a heading per group and a line per item; null when there is nothing to list.</summary>
        static byte[] Pdf(string titulo, IEnumerable<IGrouping<string, string>> grupos)
        {
            // The groups are enumerated only once. Because GroupBy keeps the order of first
            // appearance, headings follow Matriculas' ordering by student name and then activity.
            var lista = grupos.ToList();
            if (!lista.Any())
                return null;
            var relatorio = new Report();
            relatorio.Items.Add(new TextBox { Value = titulo, FontSize = 14, Bold = true });
            foreach (var grupo in lista)
            {
                relatorio.Items.Add(new TextBox { Value = grupo.Key, Bold = true });
                relatorio.Items.Add(new TextBox { Value = string.Join(Environment.NewLine, grupo) });
            }
            return relatorio.ToPDF();
        }

        public static byte[] GetAlunoRelatorio(List<int> idsAluno, int anoLetivo)
        {
            return Pdf("Atividades dos alunos " + anoLetivo, Matriculas(anoLetivo).Where(l => (idsAluno ?? new List<int>()).Contains(l.IdAluno))
                .GroupBy(l => l.Aluno, l => l.Atividade));
        }

        /// <summary>Each class's students with their activities.</summary>
        public static byte[] GetTurmaRelatorio(List<TurmaSimplesModel> turmas, int anoLetivo)
        {
            var ids = (turmas ?? new List<TurmaSimplesModel>()).Select(t => t.Id).ToList();
            // Grouped by class name, with one line per enrolment written as student: activity.
            return Pdf("Atividades por turma " + anoLetivo, Matriculas(anoLetivo).Where(l => ids.Contains(l.IdTurma))
                .GroupBy(l => l.Turma, l => l.Aluno + ": " + l.Atividade));
        }

        /// <summary>Each class's activities with how many of its students take each.</summary>
        public static byte[] GetTurmaACERelatorio(List<TurmaSimplesModel> turmas, int anoLetivo)
        {
            var ids = (turmas ?? new List<TurmaSimplesModel>()).Select(t => t.Id).ToList();
            // Groups twice: first by class and activity, counting enrolment rows, then by class.
            // Example: 3 rows of class A in Música give the line "Música: 3 alunos" under heading
            // A.
            return Pdf("Atividades de complemento por turma " + anoLetivo, Matriculas(anoLetivo).Where(l => ids.Contains(l.IdTurma))
                .GroupBy(l => new { l.Turma, l.Atividade }).GroupBy(g => g.Key.Turma, g => g.Key.Atividade + ": " + g.Count() + " alunos"));
        }

        /// <summary>Each activity's students with their absences in the month (0 for the whole year).</summary>
        public static byte[] GetAlunosAtividadeRelatorio(List<int> idsAtividade, int anoLetivo, int idMes)
        {
            // idMes goes into the absence count, so 0 lists the absences of the whole year.
            return Pdf("Alunos por atividade " + anoLetivo, Matriculas(anoLetivo, idMes).Where(l => (idsAtividade ?? new List<int>()).Contains(l.IdAtividade))
                .GroupBy(l => l.Atividade, l => l.Aluno + " (" + l.Turma + "): " + l.Faltas + " faltas"));
        }

        /// <summary>Each activity's students, for the photo list; the students shown are handed to the access log.</summary>
        public static byte[] GetRelacaoAlunosFotosRelatorio(List<int> idsAtividade, int anoLetivo, Action<List<int>, List<string>, string> registaAcesso)
        {
            var linhas = Matriculas(anoLetivo).Where(l => (idsAtividade ?? new List<int>()).Contains(l.IdAtividade)).ToList();
            // The access callback runs only when some student is listed, and before the PDF is
            // built. It gets each student id once, together with the fields shown.
            if (linhas.Any())
                registaAcesso(linhas.Select(l => l.IdAluno).Distinct().ToList(), new List<string> { "Nome", "Fotografia" }, "Relação de alunos com fotografia");
            return Pdf("Relação de alunos " + anoLetivo, linhas.GroupBy(l => l.Atividade, l => l.Aluno));
        }

        public static Result<List<NamedItem<int>>> GetAlunosComAtividades(int anoLetivo)
        {
            // Gives one item per student id, named from that student's first row.
            return Result<List<NamedItem<int>>>.FromOk(Matriculas(anoLetivo).GroupBy(l => l.IdAluno).Select(a => new NamedItem<int> { Id = a.Key, Name = a.First().Aluno }).ToList());
        }

        public static Result<List<TurmaSimplesModel>> GetTurmasComAtividades(int anoLetivo)
        {
            // Leaves out rows with IdTurma 0, the students without a class, and orders the rest by
            // class name.
            return Result<List<TurmaSimplesModel>>.FromOk(Matriculas(anoLetivo).Where(l => l.IdTurma > 0).GroupBy(l => l.IdTurma)
                .Select(t => new TurmaSimplesModel { Id = t.Key, Nome = t.First().Turma }).OrderBy(t => t.Nome).ToList());
        }
    }
}
