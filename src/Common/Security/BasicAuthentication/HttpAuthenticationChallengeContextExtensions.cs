/*
 * Lets an authentication filter attach a WWW-Authenticate challenge by wrapping whatever result
 * the challenge context already holds. The wrapper runs the inner result first and decides from
 * its status code whether to add the header.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;

namespace galnevex.API.Common.Security.BasicAuthentication
{
    public static class HttpAuthenticationChallengeContextExtensions
    {
        /// <summary>
        /// Adds a WWW-Authenticate challenge to the answer when it is a 401.
        /// </summary>
        public static void ChallengeWith(this HttpAuthenticationChallengeContext context, string scheme, string parameter)
        {
            // The current result becomes the inner one; calling this again wraps again, and each
            // layer checks the schemes already present before adding its own.
            context.Result = new AddChallengeOnUnauthorizedResult(new AuthenticationHeaderValue(scheme, parameter), context.Result);
        }

        class AddChallengeOnUnauthorizedResult : IHttpActionResult
        {
            readonly AuthenticationHeaderValue challenge;
            readonly IHttpActionResult inner;

            public AddChallengeOnUnauthorizedResult(AuthenticationHeaderValue challenge, IHttpActionResult inner)
            {
                this.challenge = challenge;
                this.inner = inner;
            }

            public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            {
                var response = await inner.ExecuteAsync(cancellationToken);
                // Answers other than 401 pass through unchanged, and a challenge whose scheme
                // already appears, compared case-sensitively, is not added twice.
                if (response.StatusCode == HttpStatusCode.Unauthorized
                    && !response.Headers.WwwAuthenticate.Any(h => h.Scheme == challenge.Scheme))
                {
                    response.Headers.WwwAuthenticate.Add(challenge);
                }
                return response;
            }
        }
    }
}
