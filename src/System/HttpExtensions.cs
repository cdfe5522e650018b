/*
 * Header and request helpers for Web API: header reads that ignore case, the caller address taken
 * from proxy headers or from ASP.NET, and the part of the path before /api/. Each header reader
 * copies the names and values into two parallel arrays and then calls one shared private lookup.
 * That lookup returns the first value of the first matching header, or null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;

namespace System
{
    public static class HttpExtensions
    {
        public static string GetValueFromHeader(this HttpRequestMessage request, string headerKey)
        {
            // Both arrays come from the same enumeration order, so index i in each refers to the
            // same header.
            string[] keys = request.Headers.Select(x => x.Key.ToUpper()).ToArray();
            IEnumerable<string>[] values = request.Headers.Select(x => x.Value).ToArray();

            return GetValueFromHeader(headerKey, keys, values);
        }

        public static Dictionary<string, string> GetValuesFromHeader(this HttpActionContext context, params string[] headerKeys)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            string[] keys = context.Request.Headers.Select(x => x.Key.ToUpper()).ToArray();
            IEnumerable<string>[] values = context.Request.Headers.Select(x => x.Value).ToArray();

            // Only keys with a non-blank value appear in the result, under the casing the caller
            // passed, and a key requested twice is simply written again.
            foreach (string headerKey in headerKeys)
            {
                string headerValue = GetValueFromHeader(headerKey, keys, values);

                if (!string.IsNullOrWhiteSpace(headerValue))
                {
                    ret[headerKey] = headerValue;
                }
            }

            return ret;
        }

        private static string GetValueFromHeader(string headerKey, string[] headerkeys, IEnumerable<string>[] headervalues)
        {
            // Uppercasing both sides makes the match ignore case, so a request for apikey finds a
            // header named ApiKey.
            string k = headerKey.ToUpper();

            if (!headerkeys.Contains(k))
            {
                return null;
            }

            int posKey = Array.IndexOf(headerkeys, k);

            // When a header is repeated, only its first value is used.
            string ret = headervalues[posKey].FirstOrDefault();

            // An empty first value is turned into null, so callers only need to test for one kind
            // of absent value.
            return ret == null || ret == "" ? null : ret;
        }

        public static string GetValueFromHeader(this HttpActionContext context, string headerKey)
        {
            string[] keys = context.Request.Headers.Select(x => x.Key.ToUpper()).ToArray();
            IEnumerable<string>[] values = context.Request.Headers.Select(x => x.Value).ToArray();

            return GetValueFromHeader(headerKey, keys, values);
        }


        public static string GetCallerIPFromHeaders(this HttpActionContext context)
        {
            if (context == null || context.Request == null)
            {
                return "";
            }

            string[] keys = context.Request.Headers.Select(x => x.Key.ToUpper()).ToArray();
            IEnumerable<string>[] values = context.Request.Headers.Select(x => x.Value).ToArray();

            // The headers are checked in this order, and the first one present with a non-empty
            // first value wins. That value is returned exactly as sent, so X-Forwarded-For may
            // still hold a comma-separated list.
            string[] cloudflareKeys = new string[] {
            "CF-Connecting-IP".ToUpper(),
            "True-Client-IP".ToUpper(),
            "X-Forwarded-For".ToUpper()
        };
            // When none of the three headers is present, the address of the direct connection is
            // used.
            if (keys == null || !keys.Intersect(cloudflareKeys).Any())
            {
                return GetCallerAddress(context.Request);
            }

            foreach (string cloudflareKey in cloudflareKeys)
            {
                if (keys.Contains(cloudflareKey))
                {
                    var cloudflareValue = values[Array.IndexOf(keys, cloudflareKey)].FirstOrDefault();
                    if (!string.IsNullOrEmpty(cloudflareValue))
                    {
                        return cloudflareValue;
                    }
                }
            }
            return GetCallerAddress(context.Request);
        }

        /// <summary>
        /// The address of the caller as ASP.NET reads it; empty when the request carries no ASP.NET
        /// context.
        /// </summary>
        private static string GetCallerAddress(HttpRequestMessage request)
        {
            object httpContext;
            return request.Properties.TryGetValue("MS_HttpContext", out httpContext) ? ((System.Web.HttpContextBase)httpContext).Request.UserHostAddress : "";
        }

        /// <summary>
        /// Extrai o base url do request
        /// </summary>
        public static string GetBaseUrl(this HttpActionContext context)
        {
            if (context == null || context.Request == null)
            {
                return "";
            }

            // The path is lowercased before it is cut, so /Escola/API/Kaizen/5 becomes /escola/.
            // Only the text before the first /api/ is kept, and a path without /api/ comes back
            // whole and lowercased.
            string ret = context.Request.RequestUri.AbsolutePath.ToLower();

            if (ret.Contains("/api/"))
            {
                ret = ret.Split(new string[] { "/api/" }, StringSplitOptions.None)[0] + "/";
            }

            return ret;
        }
    }
}
