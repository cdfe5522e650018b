using InovarMais.Core.Shared;
using System.Configuration;

namespace galnevex.endpoint.api
{
    /// <summary>The addresses of the other applications (appSetting EndPoint:{app}).</summary>
    public class ApiEndPoint
    {
        /// <summary>The application's address; empty when none is set.</summary>
        public string Get(AppItem app)
        {
            return ConfigurationManager.AppSettings["EndPoint:" + app] ?? "";
        }
    }
}
