/*
 * Runs requests through the Nancy modules of the API. The constructor stores session T1 (refresh
 * token R1) for the Docente profile, classes 12 and 13 in schools 1 and 2, and three school-year
 * rows. The tests check that year limits are picked by the class's school and the App value, and
 * how calls with no valid session, non-numeric segments and failed saves are answered. They also
 * check that a refresh replaces the stored token. HttpStatusCode is aliased to Nancy's enum, so
 * comparisons use Nancy's status codes.
 */
using System;
using Xunit;
using HttpStatusCode = Nancy.HttpStatusCode;

namespace galnevex.API.Tests
{
    public class NancyTests : IDisposable
    {
        readonly TestHost host = new TestHost();

        public NancyTests()
        {
            host.AddSession("T1", "R1", "[\"Docente\"]");
            host.Execute(@"INSERT INTO Turma (Pk_Turma, Fk_Escola) VALUES (12, 1), (13, 2);
                INSERT INTO AnoLectivo (Ano, Fk_Escola, App, Inicio, Termo) VALUES
                    (2024, 1, 2, '2024-09-12 00:00:00', '2025-06-30 00:00:00'),
                    (2024, 1, 1, '2024-09-01 00:00:00', '2025-07-31 00:00:00'),
                    (2024, 2, 2, '2024-09-16 00:00:00', '2025-06-20 00:00:00')");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void AnoLetivoLimitsComeFromTheClassSchoolAndApp()
        {
            // Class 13 belongs to school 2, so App 2 yields that school's year, 2024-09-16 to
            // 2025-06-20.
            var response = host.Nancy("GET", "/api/inovaralunos/anoletivo/limites/2024/13/2", "T1", "Docente");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var value = TestHost.Json(response)["Value"];
            Assert.Equal(2024, (int)value["AnoLectivo"]);
            Assert.Equal(new DateTime(2024, 9, 16), (DateTime)value["Inicio"]);
            Assert.Equal(new DateTime(2025, 6, 20), (DateTime)value["Termo"]);
        }

        [Fact]
        public void AppThatIsNoAppItemFallsBackToIdentUnicoNacional()
        {
            // Both calls use class 12, in school 1. App 999 matches no row and is expected to end
            // on 2025-06-30, the App 2 row, while App 1 gets its own 2025-07-31.
            var value = TestHost.Json(host.Nancy("GET", "/api/inovaralunos/anoletivo/limites/2024/12/999", "T1"))["Value"];
            var profissional = TestHost.Json(host.Nancy("GET", "/api/inovaralunos/anoletivo/limites/2024/12/1", "T1"))["Value"];

            Assert.Equal(new DateTime(2025, 6, 30), (DateTime)value["Termo"]);
            Assert.Equal(new DateTime(2025, 7, 31), (DateTime)profissional["Termo"]);
        }

        [Fact]
        public void AnonymousRequestToASecuredModuleIsForbidden()
        {
            Assert.Equal(HttpStatusCode.Forbidden, host.Nancy("GET", "/api/inovaralunos/anoletivo/limites/2024/12/2", apiKey: null).StatusCode);
            // An unknown token is treated like no key: 403, not 401.
            Assert.Equal(HttpStatusCode.Forbidden, host.Nancy("GET", "/api/inovaralunos/anoletivo/limites/2024/12/2", "expired-or-unknown").StatusCode);
        }

        [Fact]
        public void IntConstraintRejectsANonNumericSegment()
        {
            // The segment "doze" fails the route's int constraint, so no route matches and the
            // answer is 404.
            Assert.Equal(HttpStatusCode.NotFound, host.Nancy("GET", "/api/inovaralunos/anoletivo/limites/2024/doze/2", "T1").StatusCode);
        }

        [Fact]
        public void AFailedSaveAnswers500WithoutTheExceptionsDetails()
        {
            // Each save route gets a body that is not a model and must answer 500. The body is
            // only the fixed message as a JSON string.
            foreach (var rota in new[] { "configuracoes/saveConfig", "avaliacao/save", "horario/evento/save", "consulta/inscricoes/save" })
            {
                var response = host.Nancy("POST", "/api/inovaralunos/atividadesextra/" + rota, "T1", "Docente", body: "não é um modelo");
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Equal("Não foi possível efetuar a operação", (string)TestHost.Json(response));
            }
        }

        [Fact]
        public void ModuleRefreshReplacesTheTokens()
        {
            var token = TestHost.Json(host.Nancy("GET", "/api/inovaralunos/negotiator/refreshtoken/R1", "T1"));

            // The new access token, returned under the field name AcessToken, replaces the token
            // stored for the session.
            Assert.Equal((string)token["AcessToken"], host.Scalar<string>("SELECT Token FROM ApiUserSession"));
        }
    }
}
