using System;
using System.Configuration;
using System.Linq;

namespace galnevex.Services.Blazor
{
    /// <summary>
    /// Builds the addresses of the Blazor front end (appSetting BlazorUrl).
    /// </summary>
    public static class BlazorUrlManager
    {
        public static string GetBlazorUrl()
        {
            return ConfigurationManager.AppSettings["BlazorUrl"];
        }

        /// <summary>
        /// The front-end address with the data's public properties as its query string.
        /// </summary>
        public static string BuildUrl<T>(string blazorUrl, T data)
        {
            var query = typeof(T).GetProperties()
                .Select(p => p.Name + "=" + Uri.EscapeDataString(Convert.ToString(p.GetValue(data)) ?? ""));
            return blazorUrl + "?" + string.Join("&", query);
        }
    }
}
