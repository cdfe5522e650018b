/*
 * Says whether any class is of the professional teaching mode, by counting Turma rows with that
 * mode.
 */
using Dapper;
using InovarDal;

namespace InovarServices.EnsinoBasico
{
    public static class SubSistema
    {
        /// <summary>True when the school has professional courses' classes.</summary>
        public static bool TemProfissional()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A count above zero gives true; with no such class the result is false.
                return db.ExecuteScalar<int>("SELECT count(*) FROM Turma WHERE ModalidadeEnsino = @profissional",
                    new { profissional = (int)ModalidadeDeEnsino.Profissional }) > 0;
            }
        }
    }
}
