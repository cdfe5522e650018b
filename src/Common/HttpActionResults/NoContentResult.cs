/*
 * Answers 204 No Content for the current request of the given controller.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace galnevex.API.Common.HttpActionResults
{
    /// <summary>
    /// 204 with no body.
    /// </summary>
    public class NoContentResult : IHttpActionResult
    {
        readonly ApiController controller;

        public NoContentResult(ApiController controller)
        {
            this.controller = controller;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // controller.Request is read here at execution, not in the constructor, so the
            // controller's request must be set by then.
            return Task.FromResult(controller.Request.CreateResponse(HttpStatusCode.NoContent));
        }
    }
}
