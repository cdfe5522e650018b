using Swashbuckle.Application;
using System;
using System.Web.Http;

namespace galnevex.API
{
    public class SwaggerConfig
    {
        public static void Register(HttpConfiguration config)
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;

            config.EnableSwagger(c =>
            {
                // Documents the Bearer and ApiKey header fields on non-anonymous operations.
                c.OperationFilter<AuthTokenHeaderParameter>();

                c.SingleApiVersion("v1", "galnevex.API");

                // The XML documentation file must be generated at bin\galnevex.API.XML under the
                // application base directory.
                c.IncludeXmlComments(string.Format(@"{0}\bin\galnevex.API.XML", AppDomain.CurrentDomain.BaseDirectory));
            })
                .EnableSwaggerUi(c =>
                {
                });
        }
    }
}
