/*
 * Fetches the generated Swagger document with no session and checks one operation: the
 * refresh-token route must describe its token as a path parameter and the Bearer and ApiKey values
 * as header parameters. The document must also carry the API title.
 */
using System.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class SwaggerTests
    {
        [Fact]
        public void DocumentListsTheRoutesWithPathAndHeaderParameters()
        {
            using (var host = new TestHost())
            {
                var document = TestHost.Json(host.Client.GetAsync("swagger/docs/v1").Result);

                var operation = document["paths"]["/api/inovaralunos/negotiator/refreshtoken/{tk}"]["get"];
                var parameters = operation["parameters"].ToDictionary(p => (string)p["name"]);
                Assert.Equal("path", (string)parameters["tk"]["in"]);
                Assert.Equal("header", (string)parameters["Bearer"]["in"]);
                Assert.Equal("header", (string)parameters["ApiKey"]["in"]);
                Assert.Equal("galnevex.API", (string)document["info"]["title"]);
            }
        }
    }
}
