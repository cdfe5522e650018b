/*
 * Web API authentication filter for the Kaizen endpoints. It first enforces HTTPS, allowing plain
 * HTTP only for hosts that match the IgnoreHttpsFromIP setting, and then compares the apikey
 * header with the key from KaizenPermissao. On success it sets a principal with no roles, and on
 * failure it sets an error result so the action never runs. ChallengeAsync then adds a Basic
 * challenge.
 */
using galnevex.API.Common;
using galnevex.API.Common.HttpActionResults;
using galnevex.API.Common.Security.BasicAuthentication;
using galnevex.Integrations.Kaizen;
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;

namespace galnevex.API.Kaizen.Security
{
    public class KaizenAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        /// <summary>
        /// Optional. When set, it is quoted into the challenge as realm="...".
        /// </summary>
        public string Realm { get; set; }

        /// <summary>
        /// False tells Web API that at most one instance of this filter applies to an action.
        /// </summary>
        public bool AllowMultiple
        {
            get { return false; }
        }

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            HttpRequestMessage request = context.Request;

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
                    // This is a substring test on the host: with a setting of localhost, plain
                    // HTTP is admitted for any host whose name contains that text.
                    if (!request.RequestUri.Host.Contains(allowHttp))
                    {
                        context.ErrorResult = new ForbiddenResult(request);
                        return;
                    }
                }
            }

            string apiK = KaizenPermissao.GetApiKeyIfAtivo("", "");

            if (CheckKey(request, apiK))
            {
                context.Principal = new GenericPrincipal(new GenericIdentity("Kayzen"), new string[] { });
            }
            else
            {
                context.ErrorResult = new AuthenticationFailureResult("", request);
            }
        }

        private bool CheckKey(HttpRequestMessage request, string apiK)
        {
            // The header name is matched without regard to case, and so is the value. A missing
            // header yields null and fails the comparison.
            return apiK.Equals(request.GetValueFromHeader("apikey"), StringComparison.OrdinalIgnoreCase);
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            Challenge(context);
            return Task.FromResult(0);
        }

        private void Challenge(HttpAuthenticationChallengeContext context)
        {
            string parameter;

            if (string.IsNullOrEmpty(Realm))
            {
                parameter = null;
            }
            else
            {
                parameter = "realm=\"" + Realm + "\"";
            }

            context.ChallengeWith("Basic", parameter);
        }
    }
}
