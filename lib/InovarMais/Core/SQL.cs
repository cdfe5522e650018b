using System.Configuration;

namespace InovarMais.Core
{
    /// <summary>The databases, by the name of their connection string.</summary>
    public enum BdItem
    {
        InovarGlobal,
        Comunicacoes
    }

    public static class SQL
    {
        public static string GetConnectionString(BdItem bd)
        {
            return ConfigurationManager.ConnectionStrings[bd.ToString()].ConnectionString;
        }
    }
}
