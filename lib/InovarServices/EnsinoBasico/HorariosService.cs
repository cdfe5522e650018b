/*
 * Reads a class's timetable rows for the weekday of a date and returns them as lesson times
 * ordered by their number.
 */
using Dapper;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    public class TempoLectivoDTO
    {
        /// <summary>
        /// The weekday query doesn't select this column or FK_Turma, so both stay 0 there.
        /// DaTemposLectivosTurma fills them through its column aliases.
        /// </summary>
        public int PK_TempoLectivoTurma { get; set; }
        public int FK_Turma { get; set; }
        public int Tempo { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
    }

    public partial class HorariosService
    {
        /// <summary>The lesson times of the class's timetable on that day of the week.</summary>
        public List<TempoLectivoDTO> Get_TemposLectivosTurmaDoDia(DateTime data, int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // DayOfWeek is cast with Sunday as 0 and Saturday as 6, so a Monday date matches
                // DiaSemana 1. DISTINCT collapses slot rows that repeat the same tempo and hours.
                return db.Query<TempoLectivoDTO>(
                    "SELECT DISTINCT Tempo, HoraInicio, HoraTermo FROM HorarioTurma WHERE IdTurma = @idTurma AND DiaSemana = @diaSemana ORDER BY Tempo",
                    new { idTurma, diaSemana = (int)data.DayOfWeek }).ToList();
            }
        }
    }
}
