/*
 * Lists the named lesson-time grids of a school year, and copies one grid's times onto a school
 * level's year, replacing its existing times in a single transaction.
 */
using Dapper;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Grelha
{
    /// <summary>A named grid of lesson times of a school year.</summary>
    public class GrelhaAnoLectivo
    {
        public int AnoLectivo { get; set; }
        public string Grelha { get; set; }
        public bool AutomatismoActivado { get; set; }
        public int MinutosPorTempo { get; set; }
    }

    public class Service
    {
        public List<GrelhaAnoLectivo> GetGrids(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Returns the year's grids ordered by name; none gives an empty list.
                return db.Query<GrelhaAnoLectivo>(
                    "SELECT AnoLectivo, Grelha, AutomatismoActivado, MinutosPorTempo FROM Grelha WHERE AnoLectivo = @anoLetivo ORDER BY Grelha",
                    new { anoLetivo }).ToList();
            }
        }

        /// <summary>
        /// The grid's lesson times become the times of the school level in that year, in place of
        /// the ones it had.
        /// </summary>
        public void CopiaGrelhaParaEscolaAgrupamentoNivelEnsino(int pkEscolaAgrupamentoNivel, string grelha, int pkAnoLectivo, string utilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                var parameters = new { pkEscolaAgrupamentoNivel, grelha, pkAnoLectivo };
                // Deletes first, then inserts, both inside the transaction. If either throws,
                // disposing the uncommitted transaction rolls it back, so the level keeps its old
                // times.
                db.Execute("DELETE FROM AnoLectivoTempoLectivo WHERE FK_AnoLectivo = @pkAnoLectivo AND FK_EscolaAgrupamentoNivelEnsino = @pkEscolaAgrupamentoNivel",
                    parameters, transaction);
                // The AnoLectivo join takes the grid only when its year equals the year of
                // pkAnoLectivo. With no matching grid nothing is inserted, and after the commit
                // the level has no times for that year.
                db.Execute(@"INSERT INTO AnoLectivoTempoLectivo (FK_AnoLectivo, Tempo, HoraInicio, HoraTermo, FK_EscolaAgrupamentoNivelEnsino)
                             SELECT @pkAnoLectivo, t.Tempo, t.HoraInicio, t.HoraTermo, @pkEscolaAgrupamentoNivel
                             FROM GrelhaTempo t JOIN Grelha g ON g.Id = t.IdGrelha
                             JOIN AnoLectivo a ON a.Pk_AnoLectivo = @pkAnoLectivo AND a.Ano = g.AnoLectivo
                             WHERE g.Grelha = @grelha", parameters, transaction);
                transaction.Commit();
            }
        }
    }
}
