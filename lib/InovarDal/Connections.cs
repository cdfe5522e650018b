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
            return OpenConnectionString(ConfigurationManager.ConnectionStrings[name].ConnectionString);
        }

        public static IDbConnection OpenConnectionString(string connectionString)
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
