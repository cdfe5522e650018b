/*
 * Timetable and agenda queries for a class, using Dapper. It reads the timetable lessons of a
 * range of days and a class's bookings by day, and writes and deletes those bookings. It also
 * lists the days of a month that have bookings, a teacher's disciplines in a class, the clash
 * check for a booking's start time, and the months of the active school year as a table. Each
 * method opens its own "InovarGlobal" connection. Days are compared with SQLite date(), so any
 * time of day in stored or passed dates is ignored.
 */
using Dapper;
using InovarDal;
using InovarServices.DALDTOs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    public class HorarioTurmaDTO
    {
        public int FK_OfertaTurno { get; set; }
        public int FK_Turma { get; set; }
        public int FK_Professor { get; set; }
        public int FK_Disciplina { get; set; }
        public string DisciplinaExtenso { get; set; }
        public string Sala { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
    }

    public partial class HorariosService
    {
        /// <summary>The class's timetable lessons on the days from inicio to fim (one day: its weekday's).</summary>
        public List<HorarioTurmaDTO> Get_HorarioTurma(int idTurma, DateTime inicio, DateTime fim, ModalidadeDeEnsino modalidade)
        {
            // Builds one entry per weekday in the range, as DayOfWeek numbers (Sunday is 0).
            // Example: Monday to Wednesday is 2 days apart, so Range yields 3 days and dias is {1,
            // 2, 3}. A span of 7 days or more yields all seven numbers once. When fim is before
            // inicio, Math.Max gives 0, so only inicio's weekday is used.
            var dias = Enumerable.Range(0, Math.Max(0, (fim.Date - inicio.Date).Days) + 1).Select(d => (int)inicio.AddDays(d).DayOfWeek).Distinct().ToList();
            using (var db = Connections.Open("InovarGlobal"))
            {
                // FK_Professor is the lowest teacher id on the shift offer, or 0 when it has none.
                // The lessons of all matched weekdays come back in one list ordered by start time,
                // and the DTO carries no field for the weekday.
                return db.Query<HorarioTurmaDTO>(
                    @"SELECT h.Fk_OfertaTurno AS FK_OfertaTurno, h.IdTurma AS FK_Turma,
                             IFNULL((SELECT min(p.IdProfessor) FROM OfertaTurnoProfessor p WHERE p.IdOfertaTurno = h.Fk_OfertaTurno), 0) AS FK_Professor,
                             o.IdDisciplina AS FK_Disciplina, d.NomeExtenso AS DisciplinaExtenso, h.Sala, h.HoraInicio, h.HoraTermo
                      FROM HorarioTurma h JOIN OfertaTurno o ON o.Id = h.Fk_OfertaTurno JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                      WHERE h.IdTurma = @idTurma AND h.DiaSemana IN @dias ORDER BY h.HoraInicio", new { idTurma, dias }).ToList();
            }
        }
    }

    public partial class ProfessorServiceNovoLayout
    {
        /// <summary>The class's bookings of the day.</summary>
        public List<DTOAgenda> DaDadosAgendaDia(DateTime dia, int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // date() on both sides compares only the calendar day, so a time part in Data or
                // dia does not matter.
                return db.Query<DTOAgenda>("SELECT * FROM ProfessorAgenda WHERE Fk_Turma = @idTurma AND date(Data) = date(@dia) ORDER BY HoraInicio",
                    new { idTurma, dia }).ToList();
            }
        }

        /// <summary>Adds the booking, or updates the one with that id.</summary>
        public void GravaMarcacoesAgendaProfessor(DTOAgenda agenda, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // DynamicParameters built from the DTO makes each public property a parameter.
                // Utilizador and Agora are added on top for the two statements.
                var parametros = new DynamicParameters(agenda);
                parametros.Add("Utilizador", UtilService.BuildBySubSonic(user, ip, 250));
                parametros.Add("Agora", DateTime.Now);
                // A key above 0 updates that row and leaves its class and CreatedOn unchanged; a
                // key no row has changes nothing. Otherwise a new row is inserted, with CreatedOn
                // set to the local time now.
                if (agenda.Pk_ProfessorAgenda > 0)
                    db.Execute(@"UPDATE ProfessorAgenda SET Fk_Professor = @Fk_Professor, Fk_Disciplina = @Fk_Disciplina, Descricao = @Descricao, Data = @Data,
                                 HoraInicio = @HoraInicio, HoraTermo = @HoraTermo, Disciplina = @Disciplina, Utilizador = @Utilizador
                                 WHERE Pk_ProfessorAgenda = @Pk_ProfessorAgenda", parametros);
                else
                    db.Execute(@"INSERT INTO ProfessorAgenda (Fk_Turma, Fk_Professor, Fk_Disciplina, Descricao, Data, HoraInicio, HoraTermo, Disciplina, CreatedOn, Utilizador)
                                 VALUES (@Fk_Turma, @Fk_Professor, @Fk_Disciplina, @Descricao, @Data, @HoraInicio, @HoraTermo, @Disciplina, @Agora, @Utilizador)", parametros);
            }
        }
    }

    public partial class ProfessorService
    {
        /// <summary>The days of the month (dd-MM-yyyy, column Dia) with bookings of the class.</summary>
        public DataTable DalistaDiasMesAgendaProfessor(int ano, int mes, int idTurma)
        {
            var table = new DataTable();
            table.Columns.Add("Dia", typeof(string));
            using (var db = Connections.Open("InovarGlobal"))
            {
                // mes pads year and month to match strftime('%Y-%m'), so month 3 becomes "-03".
                // DISTINCT date(Data) lists each day once in day order, however many bookings it
                // has.
                foreach (var dia in db.Query<DateTime>(
                    "SELECT DISTINCT date(Data) FROM ProfessorAgenda WHERE Fk_Turma = @idTurma AND strftime('%Y-%m', Data) = @mes ORDER BY 1",
                    new { idTurma, mes = string.Format("{0:0000}-{1:00}", ano, mes) }))
                    table.Rows.Add(dia.ToString("dd-MM-yyyy"));
            }
            return table;
        }

        /// <summary>The disciplines the teacher teaches to the class.</summary>
        public List<DTODisciplina> DaListaDisciplinasProfessor(int idProfessor, int idTurma, bool comNaoCurriculares)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A discipline the same teacher teaches in two shifts of the class comes back once
                // per shift.
                return db.Query<DTODisciplina>(
                    @"SELECT d.Pk_Disciplina, d.NomeExtenso FROM OfertaTurno o JOIN OfertaTurnoProfessor p ON p.IdOfertaTurno = o.Id
                      JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina WHERE o.IdTurma = @idTurma AND p.IdProfessor = @idProfessor",
                    new { idProfessor, idTurma }).ToList();
            }
        }

        public bool VerificaProfTemDisciplina(int idProfessor, int idTurma, int idDisciplina)
        {
            // True when idDisciplina is among the teacher's disciplines for the class.
            return DaListaDisciplinasProfessor(idProfessor, idTurma, false).Any(d => d.Pk_Disciplina == idDisciplina);
        }

        public void ApagaMarcacaoAgendaProfessor(int id, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("DELETE FROM ProfessorAgenda WHERE Pk_ProfessorAgenda = @id", new { id });
            }
        }

        /// <summary>
        /// True when the class has no other booking starting at that time of the day; the hour as
        /// a URL segment writes it ("08-30") or as it is stored ("08:30").
        /// </summary>
        public bool VerificaPodeGravarAgendaProfessor(int idProfessorAgenda, int idTurma, DateTime dia, string horaInicio, bool mesmoDia)
        {
            // Turns "08-30" into "08:30" to match the stored form. A null hour stays null; since
            // HoraInicio = NULL is never true in SQL, the count is then 0 and the result is true.
            horaInicio = horaInicio?.Replace('-', ':');
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Leaves the booking with idProfessorAgenda out of the count, so saving an edited
                // booking does not clash with itself.
                return db.ExecuteScalar<int>(
                    @"SELECT count(*) FROM ProfessorAgenda WHERE Fk_Turma = @idTurma AND date(Data) = date(@dia) AND HoraInicio = @horaInicio
                      AND Pk_ProfessorAgenda <> @idProfessorAgenda", new { idProfessorAgenda, idTurma, dia, horaInicio }) == 0;
            }
        }
    }

    public partial class UtilService
    {
        /// <summary>The months of the active school year (Pk_Mes: the month's number; Mes: its name).</summary>
        public DataTable DaTabelaMesesLectivos()
        {
            // An AnoLectivo of 0 means no active year, and the method then returns null rather
            // than an empty table.
            var ano = GLOBAL_.AnoLetivoService.GetDatasAnoLectivoAtivo(0, InovarMais.Core.Shared.AppItem.Regular);
            if (ano.AnoLectivo == 0) return null;
            var table = new DataTable();
            table.Columns.Add("Pk_Mes", typeof(int));
            table.Columns.Add("Mes", typeof(string));
            var pt = new CultureInfo("pt-PT");
            // Starting at day 1 of the start month keeps that month even when the year begins
            // mid-month, and the loop runs while a month's first day is not after Termo. Example:
            // a year from mid-September to mid-June gives ten rows, September through June, each
            // named in Portuguese with a capital first letter.
            for (var mes = new DateTime(ano.Inicio.Year, ano.Inicio.Month, 1); mes <= ano.Termo; mes = mes.AddMonths(1))
                table.Rows.Add(mes.Month, pt.TextInfo.ToTitleCase(mes.ToString("MMMM", pt)));
            return table;
        }
    }
}
