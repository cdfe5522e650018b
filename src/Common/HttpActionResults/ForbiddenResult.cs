/*
 * Produces a 403 response with no content, built from the request stored at construction.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace galnevex.API.Common.HttpActionResults
{
    /// <summary>
    /// 403: the request is refused whoever sends it.
    /// </summary>
    public class ForbiddenResult : IHttpActionResult
    {
        public HttpRequestMessage Request { get; }

        public ForbiddenResult(HttpRequestMessage request)
        {
            Request = request;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The response is created only when Web API executes the result, not when the result
            // object is made.
            return Task.FromResult(Request.CreateResponse(HttpStatusCode.Forbidden));
        }
    }
}
