using SubSonic;

namespace InovarDal.DALENSINOBASICO
{
    /// <summary>
    /// A school's settings row.
    /// </summary>
    public class Configuracao
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table(nameof(Configuracao));

        public struct Columns
        {
            public const string Fk_Escola = nameof(Fk_Escola);
            public const string UrlManuais = nameof(UrlManuais);
        }
    }
}
