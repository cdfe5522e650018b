/*
 * Sets up Web API with attribute routing and an extra XML media type, and hides exception details
 * by sending every unhandled exception to GlobalExceptionHandler.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Web.Http;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using galnevex.API.Common.ErrorHandling;


namespace galnevex.API.App_Start
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver());

            // Web API configuration and services
            config.MapHttpAttributeRoutes();

            // This lets the XML formatter accept multipart/form-data content.
            config.Formatters.XmlFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("multipart/form-data"));

            // Clients never get error details, even for local requests.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Never;

            config.Services.Replace(typeof(IExceptionHandler), new GlobalExceptionHandler());
        }
    }
}
