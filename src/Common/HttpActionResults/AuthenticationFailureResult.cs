/*
 * Builds a bodyless 401 response tied to the given request, for authentication code to return from
 * Web API.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace galnevex.API.Common.HttpActionResults
{
    /// <summary>
    /// 401 with the reason phrase given.
    /// </summary>
    public class AuthenticationFailureResult : IHttpActionResult
    {
        public string ReasonPhrase { get; }
        public HttpRequestMessage Request { get; }

        public AuthenticationFailureResult(string reasonPhrase, HttpRequestMessage request)
        {
            ReasonPhrase = reasonPhrase;
            Request = request;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            var response = new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = Request };
            // A null or empty phrase leaves the default reason phrase that HttpResponseMessage
            // already sets for a 401.
            if (!string.IsNullOrEmpty(ReasonPhrase))
            {
                response.ReasonPhrase = ReasonPhrase;
            }
            return Task.FromResult(response);
        }
    }
}
