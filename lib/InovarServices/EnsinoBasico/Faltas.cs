/*
 * Absence, enrolment and class-roster queries, using Dapper. FaltasService reads a lesson's
 * absences and groups them by enrolment line. FaltasServiceNovoLayout checks whether an enrolment
 * is valid on a day, and writes, updates or deletes one absence, requiring a lesson summary unless
 * told otherwise. MatriculasNovoLayoutService, TurmaServiceNovoLayout and the shared Alunos.Select
 * build a class's students, disciplines and levels. UtilService gives the day range in which an
 * enrolment may take absences, with the same start and end rules as the validity check.
 * HorariosService lays out a class's lesson times day by day. Each method opens its own
 * "InovarGlobal" connection.
 */
using Dapper;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    /// <summary>
    /// Five distinct values, 0 to 4; the ...Regular names are aliases of the same values. Casting
    /// to int is how they are matched to FK_NivelEnsino.
    /// </summary>
    public enum NivelEnsino
    {
        PreEscolar,
        PrimeiroCiclo,
        SegundoCiclo,
        TerceiroCiclo,
        Secundario,
        PrescolarRegular = PreEscolar,
        PrimeiroCicloEBRegular = PrimeiroCiclo,
        SegundoCicloEBRegular = SegundoCiclo,
        TerceiroCicloEBRegular = TerceiroCiclo,
        SecundarioRegular = Secundario
    }

    /// <summary>A student of a class with the enrolment line that lists them.</summary>
    public class AlunoTurmaDTO
    {
        public int PK_Aluno { get; set; }
        public int FK_Turma { get; set; }
        public string NomeAluno { get; set; }
        public int Processo { get; set; }
        public int FK_Matricula { get; set; }
        public int FK_LinhaMatricula { get; set; }
        public int Ordem { get; set; }
    }

    /// <summary>Students' absences from lessons, one row per lesson time and kind of absence.</summary>
    public class FaltasService
    {
        /// <summary>
        /// One enrolment line's absences for one vocational module and start time.
        /// </summary>
        public class FaltaMatricula
        {
            public class Falta
            {
                public int Id { get; set; }
                public int Id_TipoFalta { get; set; }
            }

            public int Id_LinhaMatricula { get; set; }
            public int Id_MatrizModuloVocacional { get; set; }
            public string HoraInicio { get; set; }
            public List<Falta> Faltas { get; set; }
        }

        /// <summary>The absences of the enrolment lines at that day and start time (HH:mm).</summary>
        public List<FaltaMatricula> DaFaltasDaMatricula(IEnumerable<int> idsLinhaMatricula, DateTime data, string horaInicio)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<(int Id, int Id_LinhaMatricula, int Id_MatrizModuloVocacional, string HoraInicio, int Id_TipoFalta)>(
                        @"SELECT Id, Id_LinhaMatricula, Id_MatrizModuloVocacional, HoraInicio, Id_TipoFalta FROM FaltaAluno
                          WHERE Id_LinhaMatricula IN @linhas AND date(Data) = date(@data) AND HoraInicio = @horaInicio ORDER BY Id",
                        new { linhas = idsLinhaMatricula.ToList(), data, horaInicio })
                    .GroupBy(f => (f.Id_LinhaMatricula, f.Id_MatrizModuloVocacional, f.HoraInicio))
                    .Select(g => new FaltaMatricula
                    {
                        Id_LinhaMatricula = g.Key.Id_LinhaMatricula,
                        Id_MatrizModuloVocacional = g.Key.Id_MatrizModuloVocacional,
                        HoraInicio = g.Key.HoraInicio,
                        Faltas = g.Select(f => new FaltaMatricula.Falta { Id = f.Id, Id_TipoFalta = f.Id_TipoFalta }).ToList()
                    }).ToList();
            }
        }
    }

    public class FaltasServiceNovoLayout
    {
        /// <summary>An absence may be marked on a day when the enrolment was in force.</summary>
        public bool VerificaFaltaValidaParaAluno(int idMatricula, DateTime data)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The start day counts as valid and the cancellation day does not. A NULL start or
                // cancellation leaves that side open, and an unknown enrolment gives false.
                return db.ExecuteScalar<int>(
                    @"SELECT count(*) FROM Matricula WHERE Pk_Matricula = @idMatricula
                      AND (DataMatricula IS NULL OR date(DataMatricula) <= date(@data)) AND (DataAnulacao IS NULL OR date(@data) < date(DataAnulacao))",
                    new { idMatricula, data }) > 0;
            }
        }

        /// <summary>
        /// Writes the absence: kind 0 deletes the one with that id; an id updates its kind; no id
        /// adds it. Without podeGravarMesmoSemSumario the lesson must already have a summary.
        /// </summary>
        public void GravaFaltaOuApagaSemTipoDefinido(int idFalta, DateTime data, string horaInicio, string horaTermo, int idTipoFalta,
            int idLinhaMatricula, int idMatrizModuloVocacional, string user, string ip, bool podeGravarMesmoSemSumario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Kind 0 deletes by idFalta before the summary check runs, so removing an absence
                // never needs a summary. An idFalta no row has deletes nothing.
                if (idTipoFalta == 0)
                {
                    db.Execute("DELETE FROM FaltaAluno WHERE Id = @idFalta", new { idFalta });
                    return;
                }
                // Any summary of the line's shift offer on that day is enough; the lesson time is
                // not compared.
                if (!podeGravarMesmoSemSumario && db.ExecuteScalar<int>(
                        @"SELECT count(*) FROM Sumario s JOIN LinhaMatricula l ON l.FK_OfertaTurno = s.IdOfertaTurno
                          WHERE l.Pk_LinhaMatricula = @idLinhaMatricula AND date(s.Data) = date(@data)", new { idLinhaMatricula, data }) == 0)
                {
                    // Throwing here stops the method before any row is written.
                    throw new InvalidOperationException("A aula ainda não tem sumário.");
                }
                var utilizador = UtilService.BuildBySubSonic(user, ip, 250);
                // Updating an existing absence changes only its kind and user; date, times, line
                // and module keep their stored values.
                if (idFalta > 0)
                {
                    db.Execute("UPDATE FaltaAluno SET Id_TipoFalta = @idTipoFalta, Utilizador = @utilizador WHERE Id = @idFalta", new { idFalta, idTipoFalta, utilizador });
                    return;
                }
                // data.Date strips the time, so the row stores the day alone.
                db.Execute(@"INSERT INTO FaltaAluno (Id_LinhaMatricula, Id_MatrizModuloVocacional, Data, HoraInicio, HoraTermo, Id_TipoFalta, Utilizador)
                             VALUES (@idLinhaMatricula, @idMatrizModuloVocacional, @data, @horaInicio, @horaTermo, @idTipoFalta, @utilizador)",
                    new { idLinhaMatricula, idMatrizModuloVocacional, data = data.Date, horaInicio, horaTermo, idTipoFalta, utilizador });
            }
        }
    }

    public class MatriculasNovoLayoutService
    {
        public class DisciplinaMatricula
        {
            public int LinhaMatriculaId { get; set; }
            public int OfertaTurnoId { get; set; }
            public int SituacaoId { get; set; }
            public DateTime DataSituacao { get; set; }
        }

        /// <summary>The enrolment's lines with their shift offer and situation (1 = in force).</summary>
        public List<DisciplinaMatricula> DaListaDisciplinasMatricula(int idMatricula)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A line without a shift offer reads as 0, and a NULL DataSituacao reads as
                // '0001-01-01', which maps to DateTime.MinValue.
                return db.Query<DisciplinaMatricula>(
                    @"SELECT Pk_LinhaMatricula AS LinhaMatriculaId, IFNULL(FK_OfertaTurno, 0) AS OfertaTurnoId, FK_Situacao AS SituacaoId,
                             IFNULL(DataSituacao, '0001-01-01') AS DataSituacao
                      FROM LinhaMatricula WHERE FK_Matricula = @idMatricula", new { idMatricula }).ToList();
            }
        }

        /// <summary>The class's students with a line on one of the shift offers (or on the discipline, when 0 is the offer).</summary>
        public List<AlunoTurmaDTO> DaListaAlunosDaTurmaEDisciplina(int idTurma, int idDisciplina, List<int> idsOfertaTurno, bool soAtivos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A 0 in idsOfertaTurno matches every line of the discipline, and a line with no
                // offer also counts as offer 0. With soAtivos false, every situation is kept. A
                // student with several matching lines appears once per line.
                return db.Query<AlunoTurmaDTO>(Alunos.Select + @"
                      JOIN OfertaCurricular o ON o.Pk_OfertaCurricular = l.FK_OfertaCurricular
                      WHERE m.FK_Turma = @idTurma AND o.IdDisciplina = @idDisciplina
                        AND (IFNULL(l.FK_OfertaTurno, 0) IN @idsOfertaTurno OR 0 IN @idsOfertaTurno)
                        AND (@soAtivos = 0 OR l.FK_Situacao = 1)",
                    new { idTurma, idDisciplina, idsOfertaTurno, soAtivos }).ToList();
            }
        }
    }

    internal static class Alunos
    {
        /// <summary>
        /// Shared head of the student queries. Text that callers append must use the aliases m, a
        /// and l, and the column aliases match AlunoTurmaDTO's properties.
        /// </summary>
        internal const string Select = @"SELECT a.Pk_Aluno AS PK_Aluno, m.FK_Turma, a.Nome AS NomeAluno, a.Processo, m.Pk_Matricula AS FK_Matricula,
                         l.Pk_LinhaMatricula AS FK_LinhaMatricula, m.NumeroOrdemTurma AS Ordem
                  FROM Matricula m JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno JOIN LinhaMatricula l ON l.FK_Matricula = m.Pk_Matricula";
    }

    public partial class UtilService
    {
        /// <summary>The kinds of absence that may be marked at the same time as others.</summary>
        public int[] GetAbsencesTypeCanBeMarkedSameTimeWithOthers()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Returns an empty array when no kind has the flag set.
                return db.Query<int>("SELECT Id FROM TipoFalta WHERE PodeMarcarComOutras = 1").ToArray();
            }
        }

        /// <summary>First and last day the enrolment may take absences in the year (of a discipline).</summary>
        public List<DateTime> DaDatasLimiteMatriculaAluno(int idMatricula, int idDisciplina, int[] periodos, int anoLetivo, bool incluiIntercalares, int idGrupo, bool soLectivos)
        {
            // Calls the overload below with the same enrolment, periods, year and flags, so it
            // returns the same range.
            return DaDatasLimiteMatriculaAluno(idMatricula, periodos, anoLetivo, incluiIntercalares, soLectivos);
        }

        /// <summary>
        /// First and last day the enrolment may take absences in the year: the year's first and
        /// last day, narrowed by the enrolment's start and cancellation.
        /// </summary>
        public List<DateTime> DaDatasLimiteMatriculaAluno(int idMatricula, int[] periodos, int anoLetivo, bool incluiIntercalares, bool soLectivos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The year is found through the enrolment's class and school. Dapper fills the
                // tuples by column position.
                var ano = db.Query<(DateTime Inicio, DateTime Termo)>(
                    @"SELECT a.Inicio, a.Termo FROM AnoLectivo a JOIN Turma t ON t.Fk_Escola = a.Fk_Escola JOIN Matricula m ON m.FK_Turma = t.Pk_Turma
                      WHERE m.Pk_Matricula = @idMatricula AND a.Ano = @anoLetivo ORDER BY a.Pk_AnoLectivo LIMIT 1", new { idMatricula, anoLetivo }).FirstOrDefault();
                var matricula = db.Query<(DateTime? Inicio, DateTime? Fim)>(
                    "SELECT DataMatricula, DataAnulacao FROM Matricula WHERE Pk_Matricula = @idMatricula", new { idMatricula }).FirstOrDefault();
                // A NULL DataMatricula makes the comparison false, so the year's first day is
                // kept; a later enrolment start replaces it.
                var inicio = matricula.Inicio > ano.Inicio ? matricula.Inicio.Value : ano.Inicio;
                // A cancellation before the year's end moves the end to the day before it,
                // consistent with VerificaFaltaValidaParaAluno, which treats the cancellation day
                // as invalid. Example: cancelled on day D, the range ends on D minus one day;
                // cancelled after Termo, it ends on Termo.
                var fim = matricula.Fim.HasValue && matricula.Fim < ano.Termo ? matricula.Fim.Value.AddDays(-1) : ano.Termo;
                // Always two items: the first day at index 0 and the last day at index 1.
                return new List<DateTime> { inicio, fim };
            }
        }
    }

    public partial class TurmaServiceNovoLayout
    {
        /// <summary>For each teaching level, whether the class's school year is of it.</summary>
        public Dictionary<NivelEnsino, bool> VerificaAnoTurmaPelaTurma(int idTurma)
        {
            // Returns the same result as VerificaNivelPelaTurma, which it calls.
            return VerificaNivelPelaTurma(idTurma);
        }

        /// <summary>For each teaching level, whether the class is of it.</summary>
        public Dictionary<NivelEnsino, bool> VerificaNivelPelaTurma(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var nivel = db.ExecuteScalar<int?>("SELECT FK_NivelEnsino FROM Turma WHERE Pk_Turma = @idTurma", new { idTurma });
                // GetValues also yields the alias names, whose values repeat the first five.
                // Distinct keeps one key per value so ToDictionary does not throw. nivel is an
                // int?, so for a class that is not found (null) every entry is false.
                return Enum.GetValues(typeof(NivelEnsino)).Cast<NivelEnsino>().Distinct().ToDictionary(n => n, n => (int)n == nivel);
            }
        }

        public class DisciplinaOuModulo
        {
            public int Pk_Disciplina { get; set; }
            public string NomeExtenso { get; set; }
            public string NomeReduzido { get; set; }
            public string Sigla { get; set; }
            public int Fk_GrupoOpcaoDisciplinar { get; set; }
            public int Pk_OfertaCurricular { get; set; }
            public int FK_OfertaTurno { get; set; }
            public int Turno { get; set; }
            public string Info { get; set; }
            public int FK_TipoDisciplina { get; set; }
            public int FK_MatrizModuloVocacional { get; set; }
        }

        /// <summary>The class's disciplines by shift: all of them for its director, else the teacher's.</summary>
        public List<DisciplinaOuModulo> DaListaDisciplinasEModulosTurmaOuDT(int idTurma, int idProfessor, bool comModulos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A row is returned when the teacher directs the class (all its offers) or teaches
                // that offer. Info is ' (T' + shift + ')' only when the curricular offer has more
                // than one shift; example: shift 2 of a two-shift offer gets ' (T2)'. The LEFT
                // JOIN keeps offers with no curricular row, and their NULL count gives ''.
                return db.Query<DisciplinaOuModulo>(
                    @"SELECT d.Pk_Disciplina, d.NomeExtenso, d.NomeReduzido, o.IdGrupoOpcaoDisciplinar AS Fk_GrupoOpcaoDisciplinar,
                             o.IdOfertaCurricular AS Pk_OfertaCurricular, o.Id AS FK_OfertaTurno, o.Turno,
                             CASE WHEN c.NumeroTurnos > 1 THEN ' (T' || o.Turno || ')' ELSE '' END AS Info
                      FROM OfertaTurno o JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                      LEFT JOIN OfertaCurricular c ON c.Pk_OfertaCurricular = o.IdOfertaCurricular
                      WHERE o.IdTurma = @idTurma AND (EXISTS (SELECT 1 FROM Turma WHERE Pk_Turma = @idTurma AND FK_DirectorTurma = @idProfessor)
                            OR EXISTS (SELECT 1 FROM OfertaTurnoProfessor p WHERE p.IdOfertaTurno = o.Id AND p.IdProfessor = @idProfessor))
                      ORDER BY d.NomeExtenso, o.Turno", new { idTurma, idProfessor }).ToList();
            }
        }

        /// <summary>The class's students, each with their line in the class.</summary>
        public List<AlunoTurmaDTO> DaListaAlunosTurma(int idTurma, bool soAtivos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Taking the lowest-key line of each enrolment gives one row per enrolment in the
                // class.
                return db.Query<AlunoTurmaDTO>(Alunos.Select + @"
                      WHERE m.FK_Turma = @idTurma AND l.Pk_LinhaMatricula = (SELECT min(Pk_LinhaMatricula) FROM LinhaMatricula WHERE FK_Matricula = m.Pk_Matricula)",
                    new { idTurma }).ToList();
            }
        }

        /// <summary>The class's lesson times of the day in the timetable for the shift offers.</summary>
        public DataTable DaListaDatasETemposDoHorario(int idTurma, List<int> idsOfertaTurno, DateTime inicio, DateTime fim)
        {
            // Passes the request unchanged to HorariosService.DaListaDatasETempos.
            return new HorariosService().DaListaDatasETempos(idTurma, idsOfertaTurno, inicio, fim);
        }
    }

    public partial class HorariosService
    {
        /// <summary>
        /// Each day from inicio to fim with the class's lesson times for the shift offers, as rows
        /// of Data, PKTempoLectivo, TempoLectivo, HoraInicio, HoraTermo and Fk_OfertaTurno.
        /// </summary>
        public DataTable DaListaDatasETempos(int idTurma, List<int> idsOfertaTurno, DateTime inicio, DateTime fim)
        {
            var table = new DataTable();
            table.Columns.Add("Data", typeof(string));
            table.Columns.Add("PKTempoLectivo", typeof(int));
            table.Columns.Add("TempoLectivo", typeof(int));
            table.Columns.Add("HoraInicio", typeof(string));
            table.Columns.Add("HoraTermo", typeof(string));
            table.Columns.Add("Fk_OfertaTurno", typeof(int));
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Runs one timetable query per day, keyed by its DayOfWeek number. Days with no
                // lessons add no rows, and fim before inicio gives an empty table.
                for (var dia = inicio.Date; dia <= fim.Date; dia = dia.AddDays(1))
                {
                    // Dapper fills the tuple by column position. Lessons with no offer read as
                    // offer 0, so they are kept only when 0 is in idsOfertaTurno.
                    var tempos = db.Query<(int Id, int Tempo, string HoraInicio, string HoraTermo, int Fk_OfertaTurno)>(
                        @"SELECT Id, Tempo, HoraInicio, HoraTermo, IFNULL(Fk_OfertaTurno, 0) FROM HorarioTurma
                          WHERE IdTurma = @idTurma AND DiaSemana = @diaSemana AND IFNULL(Fk_OfertaTurno, 0) IN @idsOfertaTurno ORDER BY Tempo",
                        new { idTurma, diaSemana = (int)dia.DayOfWeek, idsOfertaTurno });
                    // Data is written as yyyy-MM-dd text, and PKTempoLectivo holds the timetable
                    // row's Id.
                    foreach (var t in tempos)
                        table.Rows.Add(dia.ToString("yyyy-MM-dd"), t.Id, t.Tempo, t.HoraInicio, t.HoraTermo, t.Fk_OfertaTurno);
                }
            }
            return table;
        }
    }
}
