using Dapper;
using InovarDal;

namespace InovarServices.EnsinoBasico
{
    public partial class ProfessorServiceNovoLayout
    {
        /// <summary>
        /// The teacher whose login is the given user; 0 when the user is no teacher.
        /// </summary>
        public int DaPKProfessorPeloPKUtilizador(int pkUtilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT Pk_Professor FROM Professor WHERE Fk_Utilizador = @pkUtilizador", new { pkUtilizador }) ?? 0;
            }
        }
    }
}
