/*
 * Answers whether a school year has any row in OPSEAnoLetivo in the InovarGlobal database; one or
 * more matching rows gives true.
 */
using Dapper;
using InovarDal;

namespace galnevex.OPSE
{
    /// <summary>The school years that use OPSE.</summary>
    public static class DataService
    {
        public static bool UsaOPSE(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM OPSEAnoLetivo WHERE AnoLetivo = @anoLetivo", new { anoLetivo }) > 0;
            }
        }
    }
}
