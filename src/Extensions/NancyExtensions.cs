/*
 * Adds helpers on NancyContext and Negotiator that read request headers without regard to case,
 * pick a caller IP from proxy headers, build a base URL and return JSON. The header helpers
 * upper-case every header name into an array whose positions line up with the array of header
 * values. They find a key by its position and take the first value of that header. An empty value
 * counts as missing.
 */
using galnevex.API.GalmelioAlunos.Security;
using Nancy;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace galnevex.API.Extensions
{
    public static class NancyExtensions
    {
        /// <summary>
        /// Only keys whose header has a non-blank value are returned, and each result key keeps the
        /// caller's spelling. For example, asking for "token" when the request sends "TOKEN: abc"
        /// gives {"token": "abc"}.
        /// </summary>
        public static Dictionary<string, string> GetValuesFromHeader(this NancyContext context, params string[] headerKeys)
        {
            var values = new Dictionary<string, string>();
            var headerkeys = context.Request.Headers.Keys.Select(x => x.ToUpper()).ToArray();
            var headervalues = context.Request.Headers.Values.ToArray();
            foreach (var headerKey in headerKeys)
            {
                var valor = GetValueFromHeader(headerKey, headerkeys, headervalues);
                if (!string.IsNullOrWhiteSpace(valor))
                    values[headerKey] = valor;
            }
            return values;
        }

        private static string GetValueFromHeader(string headerKey, string[] headerkeys, IEnumerable<string>[] headervalues)
        {
            var hkey = headerKey.ToUpper();

            if (!headerkeys.Contains(hkey)) return null;

            // The lookup relies on Keys and Values enumerating in the same order, so that a
            // position in headerkeys matches the same position in headervalues.
            var index = Array.IndexOf(headerkeys, hkey);
            var valor = headervalues[index].FirstOrDefault();
            if (valor == null || valor == "") return null;
            return valor;
        }

        public static string GetValueFromHeader(this NancyContext context, string headerKey)
        {
            var headerkeys = context.Request.Headers.Keys.Select(x => x.ToUpper()).ToArray();
            var headervalues = context.Request.Headers.Values.ToArray();
            return GetValueFromHeader(headerKey, headerkeys, headervalues);
        }

        public static string GetCallerIPFromHeaders(this NancyContext context)
        {
            if (context == null || context.Request == null)
                return "";

            var headerkeys = context.Request.Headers.Keys.Select(x => x.ToUpper()).ToArray();
            var headervalues = context.Request.Headers.Values.ToArray();
            // The headers are tried in this order, and the first one with a non-empty first value
            // wins; that value is returned as sent, without splitting. If none is present, or all
            // are empty, UserHostAddress is used.
            var cfinfokeys = new[] { "CF-Connecting-IP".ToUpper(), "True-Client-IP".ToUpper(), "X-Forwarded-For".ToUpper() };

            if (headerkeys == null || !headerkeys.Intersect(cfinfokeys).Any())
                return context.Request.UserHostAddress;

            else
            {
                foreach (var hkey in cfinfokeys)
                {
                    if (headerkeys.Contains(hkey))
                    {
                        var ipaddress = headervalues[Array.IndexOf(headerkeys, hkey)].FirstOrDefault();

                        if (!string.IsNullOrEmpty(ipaddress))
                        {
                            return ipaddress;
                        }
                    }
                }

                return context.Request.UserHostAddress;
            }
        }
        public static Negotiator SuccessWithModelAsJson(this Negotiator n, Object model)
        {
            return n.WithStatusCode(200)
                .WithContentType("application/json")
                .WithModel(model);
        }

        public static string GetBaseUrl(this NancyContext context)
        {
            if (context == null || context.Request == null)
                return "";

            var url = context.Request.Url.SiteBase.ToLower();

            if (url.Contains("api"))
                url = url.Split(new[] { "api" }, StringSplitOptions.None)[0];

            if (!string.IsNullOrWhiteSpace(context.Request.Url.BasePath))
                url += context.Request.Url.BasePath;

            return url;
        }
    }
}
