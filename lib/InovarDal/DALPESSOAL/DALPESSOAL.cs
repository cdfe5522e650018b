using SubSonic;

namespace InovarDal.DALPESSOAL
{
    /// <summary>Queries on the staff reference data (connection InovarGlobal).</summary>
    public static class DB
    {
        public static SqlQuery Select(params string[] columns)
        {
            return new SqlQuery(() => Connections.Open("InovarGlobal"), columns);
        }
    }

    /// <summary>The Ministry's parishes.</summary>
    public class Me_Freguesia
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table(nameof(Me_Freguesia));
    }
}
