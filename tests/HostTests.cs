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
    }
}
