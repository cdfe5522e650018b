using Dapper;
using InovarDal;

namespace InovarServices.EnsinoBasico
{
    public static class ImagensService
    {
        /// <summary>The school's logo as stored; null when it has none.</summary>
        public static byte[] GetLogoEscola(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<byte[]>("SELECT Logo FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola });
            }
        }
    }
}
