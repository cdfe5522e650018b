using Dapper;
using InovarDal;

namespace InovarServices
{
    /// <summary>Where the school is: the mainland, Madeira or the Azores (flags of the admin school).</summary>
    public static class Culture
    {
        public enum Country
        {
            Portugal,
            Madeira,
            Acores
        }

        public static Country GetCountry()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<Country?>("SELECT CASE WHEN Acores = 1 THEN 2 WHEN Madeira = 1 THEN 1 ELSE 0 END FROM Escola WHERE Pk_Escola = 1") ?? Country.Portugal;
            }
        }
    }
}
