/*
 * Authentication filter for the middleware AI endpoints, using the same two steps as the Kaizen
 * filter. A request must use HTTPS unless its host matches IgnoreHttpsFromIP, and its apikey
 * header must match the MiddlewareAI key held by the credential manager service. ChallengeAsync
 * adds nothing.
 */
using galnevex.API.Common.HttpActionResults;
using galnevex.Services.CredentialManager;
using System;
using System.Configuration;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;

namespace galnevex.API.MiddlewareAI.Security
{
    public class MiddlewareAIAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        public bool AllowMultiple
        {
            get { return false; }
        }

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            HttpRequestMessage request = context.Request;

            // A non-HTTPS request gets a ForbiddenResult unless the setting exists and the request
            // host contains its value.
            if (request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {
                var allowHttp = ConfigurationManager.AppSettings["IgnoreHttpsFromIP"];

                if (allowHttp == null)
                {
                    context.ErrorResult = new ForbiddenResult(request);
                    return;
                }
                else
                {
                    if (!request.RequestUri.Host.Contains(allowHttp))
                    {
                        context.ErrorResult = new ForbiddenResult(request);
                        return;
                    }
                }
            }

            if (CheckKey(request))
            {
                context.Principal = new GenericPrincipal(new GenericIdentity("MiddlewareAI"), new string[] { });
            }
            else
            {
                context.ErrorResult = new AuthenticationFailureResult("", request);
            }
        }

        private bool CheckKey(HttpRequestMessage request)
        {
            // A missing record or an empty stored key rejects the request, so an unset key can
            // never be matched by an empty header.
            galnevex.Services.CredentialManager.ApiKey apiK = Service.GetApiKey(ApiKeyKeys.MiddlewareAIApiKey.Id);

            if (apiK == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(apiK.Key))
            {
                return false;
            }

            // Both the header name and the value are compared without regard to case.
            return apiK.Key.Equals(request.GetValueFromHeader("apikey"), StringComparison.OrdinalIgnoreCase);
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            return Task.FromResult(0);
        }
    }
}
