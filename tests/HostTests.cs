/*
 * Checks how the hosted API answers requests it cannot serve. An unknown route gets 404. An action
 * that throws gets 500, with one fixed Portuguese message both in the JSON body and in the X-Error
 * header.
 */
using System.Linq;
using System.Net;
using Xunit;

namespace galnevex.API.Tests
{
    public class HostTests
    {
        [Fact]
        public void UnknownApiRouteAnswers404()
        {
            using (var host = new TestHost())
            {
                var response = host.Client.GetAsync("api/inovaralunos/nada/por/aqui").Result;
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            }
        }

        [Fact]
        public void ActionThatThrowsAnswers500WithTheFixedMessage()
        {
            using (var host = new TestHost())
            {
                var session = host.AddSession("T1", "R1", "[]");
                // The stored payload 'not json' under token BAD makes the negotiator action throw
                // when it reads the request, so the generic error path is exercised.
                host.Execute("INSERT INTO BlazorRequest (ApiSessionId, JsonPayload, Token) VALUES (@session, 'not json', 'BAD')", new { session });

                var response = host.Get("api/inovaralunos/negotiator/BAD");

                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Equal("Não foi possível efetuar a operação", (string)TestHost.Json(response)["Message"]);
                // The header must hold exactly one value equal to the body message, which Single
                // enforces.
                Assert.Equal("Não foi possível efetuar a operação", response.Headers.GetValues("X-Error").Single());
            }
        }
    }
}
