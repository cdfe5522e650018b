/*
 * Web API authentication filter for the EvtaVia endpoints, run before the action. A plain HTTP
 * request is refused with Forbidden unless it comes from the one client address named in the
 * IgnoreHttpsFromIP app setting. A request that passes that check must send an x-api-key header
 * that matches the stored EVTAVIA_API key. It then gets a principal named "EvtaVia" with no roles;
 * otherwise it gets an authentication failure.
 */
using System;
using System.Configuration;
using System.Security.Principal;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Filters;

namespace galnevex.API.EvtaVia.Security
{
    public class EvtaViaAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        public bool AllowMultiple
        {
            get { return false; }
        }

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            HttpRequestMessage request = context.Request;

            if (request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {
                var ip = ConfigurationManager.AppSettings["IgnoreHttpsFromIP"];
                var clientAddress = GetClientAddress(request);
                // The whole trimmed setting is compared with the address, so a value with extra
                // spaces still matches, and it can hold only one address.
                if (String.IsNullOrEmpty(ip) || clientAddress == null || !String.Equals(ip.Trim(), clientAddress, StringComparison.OrdinalIgnoreCase))
                {
                    context.ErrorResult = new Common.HttpActionResults.ForbiddenResult(request);
                    return;
                }
            }

            var apiKey = galnevex.Services.CredentialManager.Service.GetApiKey(galnevex.Services.CredentialManager.ApiKeyKeys.EVTAVIA_API.Id)?.Key;
            var header = HttpExtensions.GetValueFromHeader(request, "x-api-key");

            // The key comparison ignores case, and an empty or missing stored key rejects every
            // request.
            if (!String.IsNullOrEmpty(apiKey) && apiKey.Equals(header, StringComparison.OrdinalIgnoreCase))
            {
                context.Principal = new GenericPrincipal(new GenericIdentity("EvtaVia"), new string[] { });
            }
            else
            {
                context.ErrorResult = new Common.HttpActionResults.AuthenticationFailureResult("", request);
            }
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            // Nothing is added to the challenge; failures rely on the ErrorResult set above.
            return Task.FromResult(0);
        }

        private static string GetClientAddress(HttpRequestMessage request)
        {
            object value;
            // The MS_HttpContext property exists only under System.Web hosting; when it is absent,
            // the result is null and the HTTPS exception cannot apply.
            if (request.Properties.TryGetValue("MS_HttpContext", out value))
            {
                var httpContext = value as HttpContextBase;
                if (httpContext != null)
                {
                    return httpContext.Request.UserHostAddress;
                }
            }
            return null;
        }
    }
}
