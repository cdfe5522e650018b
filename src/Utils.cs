/*
 * Returns the base URL of the current request, built by the shared helper, or an empty string when
 * there is no HttpContext.
 */
using galnevex.Services.Helpers;
using System.Web;

namespace galnevex.API
{
    public class Utils
    {
        public static string GetBaseURL()
        {
            return HttpContext.Current == null ? "" : galnevex.Services.Helpers.Utils.GetBaseURL(HttpContext.Current.Request.Url.OriginalString, "route", "inicial.wgx", "api", "candidaturas.aspx");
        }
    }
}
