/*
 * Opens the connection string named AlunosDataConnection, and the caller must dispose the open
 * connection.
 */
using System.Data;

namespace InovarDal.AlunosDataConnection
{
    /// <summary>The students' application database.</summary>
    public static class DBFactory
    {
        public static IDbConnection OpenDbConnection()
        {
            return Connections.Open("AlunosDataConnection");
        }
    }
}
