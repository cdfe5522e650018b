using Dapper;
using InovarDal;

namespace InovarServices.GLOBAL_
{
    public class MatriculaService
    {
        /// <summary>The shift offer of a curricular offer; 0 when there is none.</summary>
        public int DaIdOfertaTurno(int idOfertaCurricular, int turno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT Id FROM OfertaTurno WHERE IdOfertaCurricular = @idOfertaCurricular AND Turno = @turno",
                    new { idOfertaCurricular, turno }) ?? 0;
            }
        }
    }
}
