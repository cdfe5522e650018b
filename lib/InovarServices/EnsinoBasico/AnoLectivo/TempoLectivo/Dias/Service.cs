/*
 * Builds a school year's list of school days for an app in the constructor, from the AnoLectivo
 * limits and the DiaNaoLectivo dates, and exposes it read-only as DatasLectivas.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Dias
{
    /// <summary>
    /// The school days of a year: the weekdays between its first and last day, less the days
    /// without lessons (holidays and breaks).
    /// </summary>
    public class Service
    {
        public List<DateTime> DatasLectivas { get; }

        /// <summary>
        /// Public entry point for the Regular app; other apps reach the protected constructor only
        /// through subclasses.
        /// </summary>
        public Service(int anoLetivo) : this(anoLetivo, AppItem.Regular)
        {
        }

        protected Service(int anoLetivo, AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // When several rows share the year and app, the lowest key wins. With no row the
                // list stays empty.
                var limites = db.Query<AnoLectivoService.AnoLectivoComLimites>(
                    "SELECT Ano AS AnoLectivo, Inicio, Termo FROM AnoLectivo WHERE Ano = @anoLetivo AND App = @app ORDER BY Pk_AnoLectivo LIMIT 1",
                    new { anoLetivo, app = (int)app }).FirstOrDefault();
                // Dates are cut to the day, so a stored time part does not stop the match in the
                // loop.
                var naoLectivos = new HashSet<DateTime>(db.Query<DateTime>(
                    "SELECT Data FROM DiaNaoLectivo WHERE AnoLetivo = @anoLetivo", new { anoLetivo }).Select(d => d.Date));

                DatasLectivas = new List<DateTime>();
                if (limites == null) return;
                for (var dia = limites.Inicio.Date; dia <= limites.Termo.Date; dia = dia.AddDays(1))
                {
                    if (dia.DayOfWeek != DayOfWeek.Saturday && dia.DayOfWeek != DayOfWeek.Sunday && !naoLectivos.Contains(dia))
                        DatasLectivas.Add(dia);
                }
            }
        }
    }
}
