/*
 * Exercises the request authentication of the InovarAlunos API through a TestHost that each test
 * gets fresh. Each test seeds one user session with a bearer, a refresh token and a JSON array of
 * roles. It then calls the refresh-token and negotiator routes and checks status codes, response
 * bodies and the stored session row. The refresh test chains its calls, using each returned token
 * pair as the credentials for the next call. One test skips HTTP and calls
 * InovarAlunosIdentityManager.ValidateUser directly.
 */
using galnevex.API.InovarAlunos.Security;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http.Controllers;
using Xunit;

namespace galnevex.API.Tests
{
    public class AuthenticationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own host, released in
        /// Dispose.
        /// </summary>
        readonly TestHost host = new TestHost();

        public void Dispose() => host.Dispose();

        [Fact]
        public void RefreshReplacesBothTokensAndTheOldBearerIsRefused()
        {
            host.AddSession("T1", "R1", "[\"Docente\"]");

            // Passes the seeded bearer T1 together with Docente as the profile, which is one of
            // the session's roles.
            var response = host.Get("api/inovaralunos/negotiator/refreshtoken/R1", "T1", "Docente");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var token = TestHost.Json(response);
            var bearer = (string)token["AcessToken"];
            var refresh = (string)token["RefreshToken"];
            Assert.NotEqual("T1", bearer);
            Assert.NotEqual("R1", refresh);
            // Only one session row exists, so the scalar reads that row and shows the new bearer
            // was written back.
            Assert.Equal(bearer, host.Scalar<string>("SELECT Token FROM ApiUserSession"));

            // The old bearer T1 is refused even with the new refresh token, so the refresh
            // succeeds only with the newest pair.
            Assert.Equal(HttpStatusCode.Unauthorized, host.Get("api/inovaralunos/negotiator/refreshtoken/" + refresh, "T1", "Docente").StatusCode);
            var again = host.Get("api/inovaralunos/negotiator/refreshtoken/" + refresh, bearer, "Docente");
            Assert.Equal(HttpStatusCode.OK, again.StatusCode);
            var newest = (string)TestHost.Json(again)["AcessToken"];
            // The first refresh token R1 is stale by now. This call passes no profile and gets the
            // literal body null, not an error status.
            Assert.Equal("null", host.Get("api/inovaralunos/negotiator/refreshtoken/R1", newest).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void RefreshIsRefusedOnceTheSessionIs24HoursOld()
        {
            // Starting the session 24 hours and one minute ago puts it just past the age limit the
            // test names.
            host.AddSession("T1", "R1", "[\"Docente\"]", start: DateTime.Now.AddHours(-24).AddMinutes(-1));

            var response = host.Get("api/inovaralunos/negotiator/refreshtoken/R1", "T1");

            // An over-age session still answers 200 with a JSON null body and leaves the stored
            // bearer T1 as it was.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("null", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("T1", host.Scalar<string>("SELECT Token FROM ApiUserSession"));
        }

        /// <summary>
        /// Covers four cases: no api key, a wrong api key, a bearer matching no session, and no
        /// bearer. Each must be refused with 401 while the stored refresh token stays R1.
        /// </summary>
        [Theory]
        [InlineData(null, "T1")]
        [InlineData("wrong-key", "T1")]
        [InlineData(TestHost.ApiKey, "unknown")]
        [InlineData(TestHost.ApiKey, null)]
        public void MissingOrWrongCredentialsAnswer401(string apiKey, string bearer)
        {
            host.AddSession("T1", "R1", "[\"Docente\"]");

            var response = host.Get("api/inovaralunos/negotiator/refreshtoken/R1", bearer, "Docente", apiKey);

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("R1", host.Scalar<string>("SELECT RefreshToken FROM ApiUserSession"));
        }

        [Fact]
        public void BackOfficeProfileMustBeAmongTheSessionRoles()
        {
            host.AddSession("T1", "R1", "[\"Docente\"]");

            Assert.Equal(HttpStatusCode.Forbidden, host.Get("api/inovaralunos/negotiator/refreshtoken/R1", "T1", "Executivo").StatusCode);
            // The profile header is also accepted when Base64-encoded: the UTF-8 bytes of Docente
            // in this form pass, while the role-less Executivo got 403.
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Docente"));
            Assert.Equal(HttpStatusCode.OK, host.Get("api/inovaralunos/negotiator/refreshtoken/R1", "T1", base64).StatusCode);
        }

        [Fact]
        public void PlainHttpFromAHostOutsideIgnoreHttpsFromIPIsForbidden()
        {
            host.AddSession("T1", "R1", "[\"Docente\"]");

            // An absolute plain-http URL on localhost is answered 403 even with a valid session,
            // bearer and profile.
            var response = host.Get("http://localhost/api/inovaralunos/negotiator/refreshtoken/R1", "T1", "Docente");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }

        [Fact]
        public void ExpiredTokenIsRefusedOutsideRefresh()
        {
            // The bearer expired one minute before the test runs.
            host.AddSession("T1", "R1", "[\"Docente\"]", expiresAt: DateTime.Now.AddMinutes(-1));

            Func<string, InovarAlunosIdentityManager.UserAndPerfis> validate = path =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/" + path);
                request.Headers.Add("apikey", TestHost.ApiKey);
                request.Headers.Add("bearer", "T1");
                return InovarAlunosIdentityManager.ValidateUser(new HttpActionContext { ControllerContext = new HttpControllerContext { Request = request } });
            };

            Assert.Null(validate("api/inovaralunos/turmas"));
            // The same expired bearer is still accepted on the refresh-token route, which lets a
            // client renew it; 7 is the user id the seeded session carries.
            Assert.Equal(7, validate("api/inovaralunos/negotiator/refreshtoken/R1").User.UserId);
        }

        [Fact]
        public void NegotiatorTokenIsSingleUse()
        {
            // The session has two roles, and the negotiator returns them in Perfis in the order of
            // this JSON array.
            var session = host.AddSession("T1", "R1", "[\"Docente\",\"Executivo\"]");
            // Links the one-time negotiator token ONE to the session, with a payload that carries
            // the target path and profile.
            host.Execute("INSERT INTO BlazorRequest (ApiSessionId, JsonPayload, Token) VALUES (@session, '{\"Path\":\"turmas/3\",\"Perfil\":\"Docente\"}', 'ONE')", new { session });

            // The negotiator route is called with no credentials. The token alone resolves the
            // path, the session's current bearer and the user.
            var first = TestHost.Json(host.Get("api/inovaralunos/negotiator/ONE"));
            Assert.True((bool)first["Ok"]);
            Assert.Equal("turmas/3", (string)first["Value"]["Path"]);
            Assert.Equal("T1", (string)first["Value"]["Token"]["AcessToken"]);
            Assert.Equal("Executivo", (string)first["Value"]["User"]["Perfis"][1]);

            var second = TestHost.Json(host.Get("api/inovaralunos/negotiator/ONE"));
            Assert.False((bool)second["Ok"]);
            // The first read used up the token: the second read returns Ok false and no
            // BlazorRequest row remains.
            Assert.Equal(0, host.Scalar<int>("SELECT count(*) FROM BlazorRequest"));
        }
    }
}
