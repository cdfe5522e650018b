using galnevex.API.App_Start;
using System.Web;
using System.Web.Http;

namespace galnevex.API
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(Register);
        }

        /// <summary>
        /// Everything the application registers on its Web API configuration.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            WebApiConfig.Register(config);
            SwaggerConfig.Register(config);
        }
    }
}
