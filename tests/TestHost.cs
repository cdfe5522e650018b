/*
 * Gives each test its own copy of the web application: a SQLite file built from the repository
 * schema in a unique temp folder, the Web API configuration on an in-memory HttpServer, and a
 * Nancy engine built on first use. Tests seed rows with Execute, add a session with AddSession or
 * WithTeacher, then call routes through Send, Authenticated or Nancy, which set the apikey, bearer
 * and perfil headers. Dispose removes the folder.
 */
using Dapper;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json.Linq;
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
            // AppDomain data is shared by the whole process, which is why the assembly turns test
            // parallelization off: two hosts running at once would point each other at the wrong
            // folder.
            AppDomain.CurrentDomain.SetData("DataDirectory", dir);
            Directory.CreateDirectory(MailDirectory);
            // The schema runs as one multi-statement Execute before the server is built.
            Execute(File.ReadAllText(Path.Combine(RepoRoot(), "db", "schema.sql")));

            var config = new HttpConfiguration();
            WebApiApplication.Register(config);
            // Finishes the configuration, such as attribute routes, before the server takes
            // requests.
            config.EnsureInitialized();
            Server = new HttpServer(config);
            // Relative URLs resolve against plain http, so requests that need https must pass an
            // absolute URI.
            Client = new HttpClient(Server) { BaseAddress = new Uri("http://127.0.0.1/") };
        }

        /// <summary>
        /// Each call opens and closes its own connection, so seeded rows are written before any
        /// request reads them. It returns Dapper's affected-row count.
        /// </summary>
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

        public const string ApiKey = "test-api-key";

        /// <summary>Where Web.config's mail settings put outgoing email.</summary>
        public const string MailDirectory = "/var/tmp/galnevex-mail";

        /// <summary>
        /// Stores the API key and an API session as the login of the other program would, and
        /// returns the session's id.
        /// </summary>
        public int AddSession(string token, string refreshToken, string roles, int userId = 7, string scope = "InovarAlunos",
            DateTime? expiresAt = null, DateTime? start = null)
        {
            // INSERT OR REPLACE keeps the key in row 1, so a second AddSession on the same host
            // does not duplicate it.
            Execute("INSERT OR REPLACE INTO ApiKey (Id, Key) VALUES (1, @ApiKey)", new { ApiKey });
            Execute(@"INSERT INTO ApiUserSession (SessionId, UserId, UserName, IP, Scope, Token, RefreshToken, ExpiresAt, Start, Roles)
                      VALUES ('s', @userId, 'ana', '127.0.0.1', @scope, @token, @refreshToken, @expires, @start, @roles)",
                new { userId, scope, token, refreshToken, roles, expires = expiresAt ?? DateTime.Now.AddMinutes(30), start = start ?? DateTime.Now });
            // The newest row's Id is taken as this session's, which holds while sessions are added
            // one at a time.
            return Scalar<int>("SELECT max(Id) FROM ApiUserSession");
        }

        public HttpResponseMessage Send(HttpMethod method, string url, string bearer = null, string perfil = null,
            string apiKey = ApiKey, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            // Passing apiKey as null sends no key header; with the default, the test key is always
            // sent.
            if (apiKey != null) request.Headers.Add("apikey", apiKey);
            if (bearer != null) request.Headers.Add("bearer", bearer);
            if (perfil != null) request.Headers.Add("perfil", perfil);
            return Client.SendAsync(request).Result;
        }

        public HttpResponseMessage Get(string url, string bearer = null, string perfil = null, string apiKey = ApiKey)
        {
            return Send(HttpMethod.Get, url, bearer, perfil, apiKey);
        }

        /// <summary>
        /// A request through the Nancy engine as the ASP.NET handler runs it.
        /// </summary>
        public Nancy.Response Nancy(string method, string path, string bearer = null, string perfil = null, string apiKey = ApiKey, object body = null,
            string formJson = null, params Nancy.ModelBinding.HttpFile[] files)
        {
            var headers = new Dictionary<string, IEnumerable<string>>();
            if (apiKey != null) headers["apikey"] = new[] { apiKey };
            if (bearer != null) headers["bearer"] = new[] { bearer };
            if (perfil != null) headers["perfil"] = new[] { perfil };
            return nancy.Value.HandleRequest(new Nancy.Request
            {
                Method = method,
                Url = new Nancy.Url { Scheme = "http", HostName = "127.0.0.1", Path = path },
                Headers = new Nancy.RequestHeaders(headers),
                Body = new Nancy.IO.RequestStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body == null ? "" : Newtonsoft.Json.JsonConvert.SerializeObject(body)))),
                Form = new Nancy.DynamicDictionary { ["json"] = formJson },
                Files = files
            });
        }

        /// <summary>
        /// The engine is built on first use, so hosts that never call Nancy skip creating it, and
        /// each host keeps its own.
        /// </summary>
        readonly Lazy<Nancy.NancyEngine> nancy = new Lazy<Nancy.NancyEngine>(() => new Nancy.NancyEngine(new NancyBootstrapper()));

        /// <summary>A logged-in teacher: the session that the Authenticated calls use.</summary>
        public TestHost WithTeacher()
        {
            // Uses user 7 by default, with token T1 and the Docente role, which Authenticated and
            // the tests' Nancy calls rely on.
            AddSession("T1", "R1", "[\"Docente\"]");
            return this;
        }

        public HttpResponseMessage Authenticated(HttpMethod method, string url, object body = null)
        {
            var content = body == null ? null : new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
            return Send(method, url, "T1", "Docente", content: content);
        }

        public JToken GetJson(string url)
        {
            var response = Authenticated(HttpMethod.Get, url);
            // Fails the test on any status but 200 before parsing, so routes expected to answer
            // otherwise must be called through Authenticated instead.
            Xunit.Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
            return Json(response);
        }

        public static JToken Json(Nancy.Response response)
        {
            return JToken.Parse(System.Text.Encoding.UTF8.GetString(response.GetBody()));
        }

        public static JToken Json(HttpResponseMessage response)
        {
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries until it finds a folder holding db/schema.sql.
            while (!File.Exists(Path.Combine(dir.FullName, "db", "schema.sql")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
            // The Client is disposed before the Server. An IOException while deleting the folder,
            // such as a file still held open, is ignored so that it does not fail the test.
            try { Directory.Delete(Path.GetDirectoryName(DbPath), true); } catch (IOException) { }
        }
    }
}
