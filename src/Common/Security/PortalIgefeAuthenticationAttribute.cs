/*
 * Authenticates IGEFE portal callers in Web API with a filter that checks two things. The request
 * must arrive over HTTPS, unless its host matches a configured exemption. Its "apikey" header must
 * then AES-decrypt to the stored portal API key. On success the request gets a fixed principal; on
 * failure it gets an error result. The helper's key and API key are looked up from the credential
 * service on every access, and Encrypt/Decrypt use the same cipher settings as the header check.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using galnevex.API.Common.HttpActionResults;
using galnevex.Services.CredentialManager;
using galnevex.Services.Encryption;
using galnevex.Services.Responses;

namespace galnevex.API.Common.Security
{
    public class PortalIgefeAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        private const string Header = "apikey";

        public bool AllowMultiple => false;

        public Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            Autenticar(context);
            return Task.FromResult(0);
        }

        private static void Autenticar(HttpAuthenticationContext context)
        {
            var request = context.Request;
            if (request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {
                var ignoreHttp = ConfigurationManager.AppSettings["IgnoreHttpsFromIP"];
                if (ignoreHttp == null || !request.RequestUri.Host.Contains(ignoreHttp))
                {
                    context.ErrorResult = new ForbiddenResult(request);
                    return;
                }
            }

            // Runs only after the transport check, so an HTTP request is answered as forbidden
            // without its key being examined.
            if (!PortalIgefeHelper.ValidateHeaderApiKey(request.GetValueFromHeader(Header)))
            {
                context.ErrorResult = new AuthenticationFailureResult("", request);
                return;
            }
            // No roles are given, so a role check on this principal fails; the identity name is
            // the only marker of a portal caller.
            context.Principal = new GenericPrincipal(new GenericIdentity("PortalIgefe"), new string[0]);
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            return Task.FromResult(0);
        }
    }

    public static class PortalIgefeHelper
    {
        /// <summary>
        /// Read again from the service on each access; a missing record yields null through the
        /// null-conditional.
        /// </summary>
        private static string ApiKey => Service.GetApiKey(ApiKeyKeys.PORTALIGEFE_API.Id)?.Key;

        private static string Chave => Service.GetApiKey(ApiKeyKeys.PORTALIGEFE_AES.Id)?.Key;

        public static bool ValidateHeaderApiKey(string headerApiKey)
        {
            try
            {
                // An empty or whitespace-only header is rejected before any key lookup or
                // decryption.
                if (string.IsNullOrWhiteSpace(headerApiKey))
                    return false;

                var aes = new AESEncryption(Chave, CipherMode.CBC, 256, 128, PaddingMode.PKCS7);
                var caller = aes.Decrypt(headerApiKey);

                // Ordinal comparison, so a difference in case or culture rejects the key; a null
                // ApiKey never equals a decrypted string.
                return string.Equals(caller, ApiKey, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                // Any failure in key lookup, cipher setup or decryption, such as malformed input,
                // counts as an invalid key and is not rethrown.
                return false;
            }
        }

        public static string Encrypt<T>(T d)
        {
            var aes = new AESEncryption(Chave, CipherMode.CBC, 256, 128, PaddingMode.PKCS7);
            return aes.Encrypt(d);
        }

        public static T Decrypt<T>(string d)
        {
            var aes = new AESEncryption(Chave, CipherMode.CBC, 256, 128, PaddingMode.PKCS7);
            return aes.Decrypt<T>(d);
        }

    }
}
