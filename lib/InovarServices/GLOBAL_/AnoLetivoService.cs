using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public static class AnoLetivoService
    {
        /// <summary>
        /// The first and last day of a school year for a class: the limits that the class's
        /// school set for that year in the given application; null when it set none.
        /// </summary>
        public static AnoLectivoService.AnoLectivoComLimites GetDatasAnoLectivo(int ano, int idTurma, AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<AnoLectivoService.AnoLectivoComLimites>(
                    @"SELECT a.Ano AS AnoLectivo, a.Inicio, a.Termo
                      FROM AnoLectivo a JOIN Turma t ON t.Fk_Escola = a.Fk_Escola
                      WHERE a.Ano = @ano AND t.Pk_Turma = @idTurma AND a.App = @app",
                    new { ano, idTurma, app = (int)app }).FirstOrDefault();
            }
        }
    }
}
