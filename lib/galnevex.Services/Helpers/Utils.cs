using System;
using System.Linq;

namespace galnevex.Services.Helpers
{
    public static class Utils
    {
        /// <summary>The address up to the first of the given path segments (the application's root), ending in "/".</summary>
        public static string GetBaseURL(string url, params string[] segmentos)
        {
            var uri = new Uri(url);
            var partes = uri.AbsolutePath.Split('/');
            var fim = Array.FindIndex(partes, p => segmentos.Any(s => s.Equals(p, StringComparison.OrdinalIgnoreCase)));
            var caminho = string.Join("/", fim < 0 ? partes : partes.Take(fim));
            return uri.GetLeftPart(UriPartial.Authority) + caminho.TrimEnd('/') + "/";
        }
    }
}
