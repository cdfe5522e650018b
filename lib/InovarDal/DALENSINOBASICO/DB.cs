using SubSonic;

namespace InovarDal.DALENSINOBASICO
{
    /// <summary>
    /// Queries on the school database (connection string InovarGlobal).
    /// </summary>
    public static class DB
    {
        public static SqlQuery Select(params string[] columns)
        {
            return new SqlQuery(() => Connections.Open("InovarGlobal"), columns);
        }
    }
}
