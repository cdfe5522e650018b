/*
 * Swagger operation filter that gives each documented action two required string header
 * parameters, Bearer and ApiKey, so the generated UI asks for both. Swashbuckle runs it once per
 * operation while building the document, after SwaggerConfig registers it.
 */
using Swashbuckle.Swagger;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;

namespace galnevex.API
{
    public class AuthTokenHeaderParameter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            // The list can be null for an action with no parameters, and creating it lets the Add
            // calls below run.
            if (operation.parameters == null)
            {
                operation.parameters = new List<Parameter>();
            }

            // The headers are skipped only when an attribute in this list has exactly the type
            // AllowAnonymousAttribute, because the test compares types for equality and a derived
            // type does not match.
            if (!apiDescription.ActionDescriptor
                .GetCustomAttributes<AuthorizeAttribute>().ToList()
                .Any(attr => attr.GetType() == typeof(AllowAnonymousAttribute)))
            {
                operation.parameters.Add(new Parameter
                {
                    name = "Bearer",
                    @in = "header",
                    type = "string",
                    description = "Authorization Token.",
                    required = true
                });

                operation.parameters.Add(new Parameter
                {
                    name = "ApiKey",
                    @in = "header",
                    type = "string",
                    description = "ApiKey",
                    required = true
                });
            }
        }
    }
}
