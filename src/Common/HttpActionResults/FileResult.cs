/*
 * Turns a byte array into a Web API response with a given media type, and can answer 204 instead
 * when there is nothing to send.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace galnevex.API.Common.HttpActionResults
{
    /// <summary>
    /// 200 with the bytes as the body; with orNoContent, 204 when there are no bytes.
    /// </summary>
    public class FileResult : IHttpActionResult
    {
        readonly byte[] content;
        readonly HttpRequestMessage request;
        readonly string contentType;
        readonly bool orNoContent;

        public FileResult(byte[] content, HttpRequestMessage request, string contentType, bool orNoContent)
        {
            this.content = content;
            this.request = request;
            this.contentType = contentType;
            this.orNoContent = orNoContent;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // With orNoContent true, null or zero-length content gives 204; with it false, the
            // same input falls through to a 200.
            if (orNoContent && (content == null || content.Length == 0))
            {
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NoContent));
            }

            var response = request.CreateResponse(HttpStatusCode.OK);
            // A null array becomes an empty body, so orNoContent false with null content sends 200
            // with zero bytes.
            response.Content = new ByteArrayContent(content ?? new byte[0]);
            // contentType must parse as a media type, or the MediaTypeHeaderValue constructor
            // throws while the result executes.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            return Task.FromResult(response);
        }
    }
}
