/*
 * Gives a query entry point on InovarGlobal, plus table and column names for the district,
 * municipality and parish reference tables. Each table name and column constant comes from nameof,
 * so its text equals the member's own name.
 */
using SubSonic;

namespace InovarDal.DALMISI
{
    /// <summary>Queries on the national school-network reference data (connection InovarGlobal).</summary>
    public static class DB
    {
        public static SqlQuery Select(params string[] columns)
        {
            // SqlQuery gets a delegate instead of an open connection, so the connection is opened
            // only when the query invokes it.
            return new SqlQuery(() => Connections.Open("InovarGlobal"), columns);
        }
    }

    public class Distritos_Misi
    {
        /// <summary>
        /// The table name is the class name itself, so renaming the class changes the table that is
        /// queried.
        /// </summary>
        public static readonly TableSchema.Table Schema = new TableSchema.Table(nameof(Distritos_Misi));

        public struct Columns
        {
            /// <summary>
            /// Renaming a constant also changes the column name it yields.
            /// </summary>
            public const string Pk_DistritosMISI = nameof(Pk_DistritosMISI);
            public const string CodDist = nameof(CodDist);
            public const string Distrito = nameof(Distrito);
        }
    }

    public class Concelhos_Misi
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table(nameof(Concelhos_Misi));

        public struct Columns
        {
            public const string Pk_ConcelhosMISI = nameof(Pk_ConcelhosMISI);
            public const string CodConc = nameof(CodConc);
            public const string Concelho = nameof(Concelho);
        }
    }

    public class Freguesias_Misi
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table(nameof(Freguesias_Misi));

        public struct Columns
        {
            public const string Pk_FreguesiasMISI = nameof(Pk_FreguesiasMISI);
            public const string CodFreg = nameof(CodFreg);
            public const string Freguesia = nameof(Freguesia);
            public const string Observacoes = nameof(Observacoes);
        }
    }
}
