/*
 * Shared pieces of the timetabling code. Aula.DoAno reads every timetable lesson of a school year
 * together with its resolved recruitment group. Agse holds the event column list and the hour
 * arithmetic and checks used on load-map events. Times stay as strings until Horas turns them into
 * hours, so an unparseable time counts as 0 hours everywhere, and both Validar and HorasPorTipo
 * rely on that.
 */
using Dapper;
using galnevex.Integrations.AGSE.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>The year's lessons from the classes' timetables, with their subject, teachers and recruitment group.</summary>
    internal class Aula
    {
        public int Id { get; set; }
        public int IdTurma { get; set; }
        public string Turma { get; set; }
        public string IdEscola { get; set; }
        public int IdDisciplina { get; set; }
        public string Disciplina { get; set; }
        public int DiaSemana { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
        public int? IdProfessor { get; set; }
        public string CodigoGrupo { get; set; }

        /// <summary>
        /// Length of the lesson in hours; for example, 08:15 to 09:05 gives 0.83.
        /// </summary>
        public decimal Horas => Agse.Horas(HoraInicio, HoraTermo);

        /// <summary>
        /// Returns one row per timetable slot and per teacher of its offer. The LEFT JOIN leaves
        /// IdProfessor null when the offer has no teacher, and repeats the slot when it has
        /// several. CodigoGrupo comes from the year's subject mapping for the lesson's class or for
        /// class 0, and the higher IdTurma wins. If there is no mapping it falls back to the
        /// teacher's own group, and it is null when neither exists.
        /// </summary>
        internal static List<Aula> DoAno(IDbConnection db, int anoLetivo)
        {
            return db.Query<Aula>(@"SELECT h.Id, h.IdTurma, t.NomeTurma AS Turma, CAST(t.Fk_Escola AS TEXT) AS IdEscola, o.IdDisciplina, d.NomeExtenso AS Disciplina,
                    h.DiaSemana, h.HoraInicio, h.HoraTermo, p.IdProfessor,
                    IFNULL((SELECT g.CodigoGrupo FROM AgseGrupoRecrutamentoDisciplina g WHERE g.AnoLetivo = t.AnoLectivo AND g.IdDisciplina = o.IdDisciplina AND g.IdTurma IN (0, h.IdTurma) ORDER BY g.IdTurma DESC LIMIT 1),
                           (SELECT a.CodigoGrupo FROM AgseDocente a WHERE a.IdProfessor = p.IdProfessor)) AS CodigoGrupo
                FROM HorarioTurma h JOIN Turma t ON t.Pk_Turma = h.IdTurma JOIN OfertaTurno o ON o.Id = h.Fk_OfertaTurno
                JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina LEFT JOIN OfertaTurnoProfessor p ON p.IdOfertaTurno = o.Id
                WHERE t.AnoLectivo = @anoLetivo ORDER BY h.DiaSemana, h.HoraInicio", new { anoLetivo }).ToList();
        }
    }

    internal static class Agse
    {
        /// <summary>
        /// Select list and joins shared by the event queries. Callers put SELECT in front and
        /// append their own JOIN or WHERE, so the trailing space is needed.
        /// </summary>
        internal const string ColunasEvento = @"e.Id, e.DiaSemana, e.HoraInicio, e.HoraFim, e.Tipo, e.IdTurma, t.NomeTurma AS Turma, e.IdDisciplina, d.NomeExtenso AS Disciplina, e.Descricao
            FROM AgseManchaEvento e LEFT JOIN Turma t ON t.Pk_Turma = e.IdTurma LEFT JOIN Disciplina d ON d.Pk_Disciplina = e.IdDisciplina ";

        /// <summary>
        /// Hours between two times, rounded to two places; 08:30 to 10:00 gives 1.5. If either
        /// string fails to parse the result is 0, and an end before the start gives a negative
        /// value.
        /// </summary>
        internal static decimal Horas(string inicio, string fim)
        {
            return TimeSpan.TryParse(inicio, CultureInfo.InvariantCulture, out var i) && TimeSpan.TryParse(fim, CultureInfo.InvariantCulture, out var f)
                ? Math.Round((decimal)(f - i).TotalHours, 2) : 0;
        }

        /// <summary>The first fault of the events: a day out of the week, an end before the start, or two events at once.</summary>
        internal static string Validar(IEnumerable<ManchaEvento> eventos)
        {
            var lista = eventos.ToList();
            foreach (var e in lista)
            {
                // Valid days are 2 to 7, which GetListasAuxiliares names Monday to Saturday.
                if (e.DiaSemana < 2 || e.DiaSemana > 7) return "Dia da semana inválido.";
                // Also rejects unparseable times, because Horas returns 0 for them.
                if (Horas(e.HoraInicio, e.HoraFim) <= 0) return $"Horas inválidas: {e.HoraInicio}-{e.HoraFim}.";
                // Two events overlap when each starts before the other ends. Back-to-back events,
                // such as one ending at 10:00 and another starting at 10:00, give 0 and pass. The
                // o != e test compares references, so only distinct objects are checked against
                // each other.
                if (lista.Any(o => o != e && o.DiaSemana == e.DiaSemana && Horas(o.HoraInicio, e.HoraFim) > 0 && Horas(e.HoraInicio, o.HoraFim) > 0))
                    return $"Há eventos sobrepostos no dia {e.DiaSemana} às {e.HoraInicio}.";
            }
            // Null means no fault was found, and callers test for null.
            return null;
        }

        internal static Dictionary<string, decimal> HorasPorTipo(IEnumerable<ManchaEvento> eventos)
        {
            // Total hours per event type; two Letiva events of 1.5 and 0.83 give Letiva 2.33.
            return eventos.GroupBy(e => e.Tipo).ToDictionary(g => g.Key, g => g.Sum(e => Horas(e.HoraInicio, e.HoraFim)));
        }
    }
}
