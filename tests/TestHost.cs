using Dapper;
using Mono.Data.Sqlite;
using System;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace galnevex.API.Tests
{
    /// <summary>
    /// The program as Global.asax joins it, on an in-memory HttpServer, over a fresh SQLite file
    /// made from db/schema.sql.
    /// </summary>
    public class TestHost : IDisposable
    {
        public HttpServer Server { get; }
        public HttpClient Client { get; }
        public string DbPath { get; }

        public TestHost()
        {
            var dir = Path.Combine(Path.GetTempPath(), "galnevex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            DbPath = Path.Combine(dir, "galnevex.db");
            AppDomain.CurrentDomain.SetData("DataDirectory", dir);
            Execute(File.ReadAllText(Path.Combine(RepoRoot(), "db", "schema.sql")));

            var config = new HttpConfiguration();
            WebApiApplication.Register(config);
            config.EnsureInitialized();
            Server = new HttpServer(config);
            Client = new HttpClient(Server) { BaseAddress = new Uri("http://127.0.0.1/") };
        }

        public int Execute(string sql, object param = null)
        {
            using (var db = new SqliteConnection("Data Source=" + DbPath))
            {
                db.Open();
                return db.Execute(sql, param);
            }
        }

        public T Scalar<T>(string sql, object param = null)
        {
            using (var db = new SqliteConnection("Data Source=" + DbPath))
            {
                db.Open();
                return db.ExecuteScalar<T>(sql, param);
            }
        }

        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "db", "schema.sql")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
            try { Directory.Delete(Path.GetDirectoryName(DbPath), true); } catch (IOException) { }
        }
    }
}
