/*
 * Builds a day's lessons from the weekly HorarioTurma timetable, for one teacher or one class, and
 * reads and writes teachers' absences on them. Aulas selects the slots of the date's weekday. For
 * each slot it then finds or creates a dated Aula row, looks for a Sumario of the same offer at
 * the slot's start time, and reads the slot's absence through Falta. Falta returns an Absence with
 * Id 0 rather than null when nothing matches, so callers test Id. The Aula ids put in
 * Appointment.Id are the lesson ids taken by GetTeacherAbsence and SetTeacherStatusToAway.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices.EnsinoBasico.Professor
{
    /// <summary>
    /// Teachers' attendance: their lessons of a day (each a dated occurrence of a timetable slot,
    /// kept in Aula), the summaries written for them and the absences marked on them.
    /// </summary>
    public class PresencaService
    {
        /// <summary>
        /// Aulas never sets this, so every Appointment built here keeps the default SumarioLectivo.
        /// </summary>
        public enum TipoSumario
        {
            SumarioLectivo = 1,
            ApoioIndividualizado = 2,
            ActividadeNaoLectiva = 3
        }

        /// <summary>
        /// A row of FaltaProfessor; an Id of 0 means the lesson has no absence.
        /// </summary>
        public class Absence
        {
            public int Id { get; set; }
            public int UserId { get; set; }

            /// <summary>The lesson has no absence any more.</summary>
            public void Remove()
            {
                // Only this object is cleared; the stored FaltaProfessor row stays until
                // DeleteTeacherAbsence removes it.
                Id = 0;
                UserId = 0;
            }
        }

        /// <summary>
        /// One lesson of a day. Id is the Aula id, and Begining and Ending are the date plus the
        /// slot's times. AlreadyBusy is true when a summary exists, and Absence is never null.
        /// </summary>
        public class Appointment
        {
            public int Id { get; set; }
            public List<int> AssociatedIds { get; set; } = new List<int>();
            public AppItem AplicacaoOrigem { get; set; }
            public DateTime Begining { get; set; }
            public DateTime Ending { get; set; }
            public string Subject { get; set; }
            public bool AlreadyBusy { get; set; }
            public long? SummaryId { get; set; }
            public TipoSumario TipoSumario { get; set; } = TipoSumario.SumarioLectivo;
            public Absence Absence { get; set; } = new Absence();
        }

        public Dictionary<int, string> GetTeachers()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Pk_Professor values must be unique, or ToDictionary throws.
                return db.Query<(int, string)>("SELECT Pk_Professor, Nome FROM Professor ORDER BY Nome").ToDictionary(p => p.Item1, p => p.Item2);
            }
        }

        /// <summary>The classes of the school year, by id and application.</summary>
        public Dictionary<Tuple<int, AppItem>, string> GetClasses(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Keys pair the class id with its AppItem, so the same id under two applications
                // gives two entries; a repeated pair throws.
                return db.Query<(int Id, int App, string Nome)>("SELECT Pk_Turma, AppItem, NomeTurma FROM Turma WHERE AnoLectivo = @anoLetivo ORDER BY NomeTurma",
                    new { anoLetivo }).ToDictionary(t => Tuple.Create(t.Id, (AppItem)t.App), t => t.Nome);
            }
        }

        public IEnumerable<Appointment> GetScheduleFromTeacher(int idProfessor, DateTime data)
        {
            // A teacher's slots are those whose offer turn lists the teacher in
            // OfertaTurnoProfessor. The teacher id reaches the SQL as @id.
            return Aulas(data, "EXISTS (SELECT 1 FROM OfertaTurnoProfessor p WHERE p.IdOfertaTurno = h.Fk_OfertaTurno AND p.IdProfessor = @id)", idProfessor);
        }

        public IEnumerable<Appointment> GetScheduleFromClass(int idTurma, DateTime data, AppItem app)
        {
            return Aulas(data, "h.IdTurma = @id", idTurma);
        }

        List<Appointment> Aulas(DateTime data, string condicao, int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A Wednesday date gives DiaSemana 3, because Sunday counts as 0.
                var slots = db.Query<(int IdHorario, string HoraInicio, string HoraTermo, string Disciplina, string Turma, int App, int IdOfertaTurno)>(
                    @"SELECT h.Id, h.HoraInicio, h.HoraTermo, d.NomeExtenso, t.NomeTurma, t.AppItem, h.Fk_OfertaTurno FROM HorarioTurma h
                      JOIN OfertaTurno o ON o.Id = h.Fk_OfertaTurno JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina JOIN Turma t ON t.Pk_Turma = h.IdTurma
                      WHERE h.DiaSemana = @diaSemana AND " + condicao + " ORDER BY h.HoraInicio",
                    new { diaSemana = (int)data.DayOfWeek, id }).ToList();
                // ToList runs the projection while db is still open; a lazy sequence would query a
                // disposed connection.
                return slots.Select(s =>
                {
                    // Finds the slot's Aula on the same calendar day. If there is none, it inserts
                    // one at the date's midnight and takes its new rowid, so reading a schedule
                    // writes rows and every Appointment has a stored lesson id.
                    var idAula = db.ExecuteScalar<int?>("SELECT Id FROM Aula WHERE IdHorario = @IdHorario AND date(Data) = date(@data)", new { s.IdHorario, data })
                        ?? db.ExecuteScalar<int>("INSERT INTO Aula (IdHorario, Data) VALUES (@IdHorario, @data); SELECT last_insert_rowid()", new { s.IdHorario, data = data.Date });
                    // A summary matches by offer, day and start time. The time is compared as
                    // text, so a Data at 09:00 matches HoraInicio "09:00" but not "9:00".
                    var sumario = db.ExecuteScalar<long?>(
                        "SELECT Id FROM Sumario WHERE IdOfertaTurno = @IdOfertaTurno AND date(Data) = date(@data) AND strftime('%H:%M', Data) = @HoraInicio",
                        new { s.IdOfertaTurno, data, s.HoraInicio });
                    // TimeSpan.Parse turns "08:30" into 8 h 30 min, which is added to the date's
                    // midnight; text it cannot parse throws.
                    return new Appointment
                    {
                        Id = idAula,
                        AplicacaoOrigem = (AppItem)s.App,
                        Begining = data.Date.Add(TimeSpan.Parse(s.HoraInicio)),
                        Ending = data.Date.Add(TimeSpan.Parse(s.HoraTermo)),
                        Subject = s.Disciplina + " - " + s.Turma,
                        AlreadyBusy = sumario != null,
                        SummaryId = sumario,
                        Absence = Falta(db, idAula, null)
                    };
                }).ToList();
            }
        }

        /// <summary>
        /// A null idProfessor matches any teacher's absence on the lesson. When several rows match,
        /// only the first is taken.
        /// </summary>
        static Absence Falta(IDbConnection db, int idAula, int? idProfessor)
        {
            return db.Query<Absence>("SELECT Id, UserId FROM FaltaProfessor WHERE IdAula = @idAula AND (@idProfessor IS NULL OR IdProfessor = @idProfessor)",
                new { idAula, idProfessor }).FirstOrDefault() ?? new Absence();
        }

        /// <summary>The teacher's absence on the lesson (an absence of id 0 when there is none).</summary>
        public Absence GetTeacherAbsence(int idAula, AppItem app, int? idProfessor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Falta(db, idAula, idProfessor);
            }
        }

        /// <summary>Marks the teacher absent on each lesson that has no absence yet.</summary>
        public void SetTeacherStatusToAway(int idProfessor, Dictionary<int, AppItem> aulas, int userId, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                foreach (var aula in aulas)
                {
                    // NOT EXISTS skips lessons where this teacher already has an absence, so
                    // repeated calls create no duplicates. Keys are lesson ids and values go into
                    // App.
                    db.Execute(@"INSERT INTO FaltaProfessor (IdAula, IdProfessor, App, UserId, Utilizador)
                                 SELECT @IdAula, @idProfessor, @App, @userId, @utilizador WHERE NOT EXISTS (SELECT 1 FROM FaltaProfessor WHERE IdAula = @IdAula AND IdProfessor = @idProfessor)",
                        new { IdAula = aula.Key, idProfessor, App = (int)aula.Value, userId, utilizador = UtilService.BuildBySubSonic(user, ip, 250) });
                }
            }
        }

        public void DeleteTeacherAbsence(int id, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Deletes by the absence's own Id, not by lesson; an unknown id deletes nothing.
                db.Execute("DELETE FROM FaltaProfessor WHERE Id = @id", new { id });
            }
        }

        /// <summary>Deletes the summary of the lesson.</summary>
        public void ApagarSumario(Appointment aula, int anoLetivo, long? idSumario, int idProfessor, DateTime inicio, DateTime fim, int userId, string ip, string user, string authType)
        {
            // Does nothing without a summary id; otherwise deletion is delegated to
            // ProfessorService.ApagaSumario.
            if (idSumario != null) new ProfessorService().ApagaSumario((int)idSumario, user, ip);
        }
    }
}
