/*
 * Counts the active applications created up to the end of a given day, optionally for one target
 * school year. Totals and breakdowns are computed in memory from one query.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>The figures of the active applications made up to a day, of one school year or all.</summary>
    public static class CandidaturasAnaliseService
    {
        public static Result<CandidaturasAnalise> GetGeral(DateTime data, int? anoLetivoDestino)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The limit is the start of the next day, so everything created on the given date
                // counts: for 10 March at 15:00, the limit is 11 March 00:00. A null year turns
                // the year filter off.
                var candidaturas = db.Query<CandidaturaResumo>("SELECT " + CandidaturaService.Colunas + @" FROM Candidatura
                    WHERE Ativa = 1 AND DataCriacao < @ate AND (@anoLetivoDestino IS NULL OR AnoLetivoDestino = @anoLetivoDestino)",
                    new { ate = data.Date.AddDays(1), anoLetivoDestino }).ToList();
                // Paid means a receipt number is present, and converted means the application is
                // linked to a student. Each breakdown is sorted by its key.
                return Result<CandidaturasAnalise>.FromOk(new CandidaturasAnalise
                {
                    Total = candidaturas.Count,
                    Validadas = candidaturas.Count(c => c.Validada),
                    Pagas = candidaturas.Count(c => c.NumeroRecibo != null),
                    Convertidas = candidaturas.Count(c => c.Fk_Aluno != null),
                    PorEstado = candidaturas.GroupBy(c => c.Estado).OrderBy(g => g.Key).Select(g => new Contagem { Nome = g.Key.ToString(), Total = g.Count() }).ToList(),
                    PorAnoLetivo = candidaturas.GroupBy(c => c.AnoLetivoDestino).OrderBy(g => g.Key).Select(g => new Contagem { Nome = g.Key.ToString(), Total = g.Count() }).ToList(),
                    PorDia = candidaturas.GroupBy(c => c.DataCriacao.Date).OrderBy(g => g.Key).Select(g => new Contagem { Nome = g.Key.ToString("yyyy-MM-dd"), Total = g.Count() }).ToList()
                });
            }
        }
    }
}
