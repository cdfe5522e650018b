using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public static class AnoLetivoService
    {
        /// <summary>The active school year of the application (of the school, when one is given).</summary>
        public static AnoLectivoService.AnoLectivoComLimites GetDatasAnoLectivoAtivo(int pkEscola, AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<AnoLectivoService.AnoLectivoComLimites>(
                    @"SELECT Ano AS AnoLectivo, Inicio, Termo FROM AnoLectivo WHERE App = @app AND Activo = 1 AND (@pkEscola = 0 OR Fk_Escola = @pkEscola)
                      ORDER BY Ano DESC LIMIT 1", new { pkEscola, app = (int)app }).FirstOrDefault() ?? new AnoLectivoService.AnoLectivoComLimites();
            }
        }

        /// <summary>
        /// The first and last day of a school year for a class: the limits that the class's
        /// school set for that year in the given application; an empty one when it set none.
        /// </summary>
        public static AnoLectivoService.AnoLectivoComLimites GetDatasAnoLectivo(int ano, int idTurma, AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<AnoLectivoService.AnoLectivoComLimites>(
                    @"SELECT a.Ano AS AnoLectivo, a.Inicio, a.Termo
                      FROM AnoLectivo a JOIN Turma t ON t.Fk_Escola = a.Fk_Escola
                      WHERE a.Ano = @ano AND t.Pk_Turma = @idTurma AND a.App = @app",
                    new { ano, idTurma, app = (int)app }).FirstOrDefault() ?? new AnoLectivoService.AnoLectivoComLimites();
            }
        }
    }
}
