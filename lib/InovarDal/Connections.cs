using Mono.Data.Sqlite;
using System.Configuration;
using System.Data;

namespace InovarDal
{
    /// <summary>
    /// Opens the database that a connection string of the configuration names.
    /// </summary>
    public static class Connections
    {
        public static IDbConnection Open(string name)
        {
            var connection = new SqliteConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
