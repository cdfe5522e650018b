/*
 * Lists applications from the Candidatura table of the InovarGlobal database, with each call
 * opening and disposing its own connection and wrapping the rows in an ok Result. The Ativa flag
 * splits them into the active and the deleted sets, both for the list of years and for one year's
 * applications.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>The applications by school year: active ones, or the deleted ones.</summary>
    public static class GestaoService
    {
        public static Result<List<NamedItem<int>>> GetAnosLetivosDestino(bool ativas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A year's label comes from AnoLectivo when that table has a row for it, else the
                // bare year number is shown; the DISTINCT subquery stops repeated AnoLectivo rows
                // from repeating a year.
                return Result<List<NamedItem<int>>>.FromOk(db.Query<NamedItem<int>>(@"SELECT DISTINCT c.AnoLetivoDestino AS Id, IFNULL(a.AnoLectivoX, c.AnoLetivoDestino) AS Name
                    FROM Candidatura c LEFT JOIN (SELECT DISTINCT Ano, AnoLectivoX FROM AnoLectivo) a ON a.Ano = c.AnoLetivoDestino
                    WHERE c.Ativa = @ativas ORDER BY c.AnoLetivoDestino DESC", new { ativas }).ToList());
            }
        }

        public static Result<List<CandidaturaResumo>> GetCandidaturas(int anoLetivo, bool ativas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<CandidaturaResumo>>.FromOk(db.Query<CandidaturaResumo>("SELECT " + CandidaturaService.Colunas +
                    " FROM Candidatura WHERE AnoLetivoDestino = @anoLetivo AND Ativa = @ativas ORDER BY Nome", new { anoLetivo, ativas }).ToList());
            }
        }

        /// <summary>The active applications without a receipt for a year that charges the pre-registration.</summary>
        public static Result<List<CandidaturaResumo>> GetCandidaturasPorPagar()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Unpaid means an active application with no receipt number whose target year has
                // a positive pre-registration fee; the oldest come first.
                return Result<List<CandidaturaResumo>>.FromOk(db.Query<CandidaturaResumo>("SELECT " + CandidaturaService.Colunas + @" FROM Candidatura
                    WHERE Ativa = 1 AND NumeroRecibo IS NULL AND AnoLetivoDestino IN (SELECT Fk_AnoLetivo FROM CandidaturasConfigAno WHERE ValorPreInscricao > 0)
                    ORDER BY DataCriacao").ToList());
            }
        }
    }
}
