// Stand-in for Swashbuckle 5 (not served by any registry here): EnableSwagger / EnableSwaggerUi
// with the config calls the project makes, operation filters, and two routes: swagger/docs/{v}
// answers a Swagger 2.0 document built from Web API's ApiExplorer, swagger/ui/index a plain page
// that lists the operations.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Swashbuckle.Swagger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.Linq;

namespace Swashbuckle.Swagger
{
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    /// <summary>
    /// This stub's registry has no members, and each filter call gets a new empty instance.
    /// Swashbuckle's registry builds the model schemas that operations refer to.
    /// </summary>
    public class SchemaRegistry
    {
    }

    public class Parameter
    {
        public string name;
        public string @in;
        public string description;
        public bool? required;
        public string type;
        public string format;
        public JObject schema;
    }

    public class Operation
    {
        public List<string> tags;
        public string summary;
        public string operationId;
        public IList<Parameter> parameters;
        public Dictionary<string, JObject> responses;
    }
}

namespace Swashbuckle.Application
{
    public class SwaggerDocsConfig
    {
        internal readonly List<IOperationFilter> OperationFilters = new List<IOperationFilter>();
        internal readonly Dictionary<string, string> Summaries = new Dictionary<string, string>();
        internal string Version = "v1";
        internal string Title = "";

        public void OperationFilter<T>() where T : IOperationFilter, new()
        {
            OperationFilters.Add(new T());
        }

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        /// <summary>Reads the methods' summaries from the XML documentation file, when it exists.</summary>
        public void IncludeXmlComments(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var member in XDocument.Load(path).Descendants("member"))
            {
                var name = (string)member.Attribute("name");
                if (name != null && name.StartsWith("M:"))
                    Summaries[name.Substring(2).Split('(')[0]] = ((string)member.Element("summary"))?.Trim();
            }
        }

        internal JObject Document(HttpConfiguration config, HttpRequestMessage request)
        {
            var paths = new JObject();
            foreach (var api in config.Services.GetApiExplorer().ApiDescriptions)
            {
                var path = "/" + api.RelativePath.Split('?')[0];
                var action = api.ActionDescriptor;
                Summaries.TryGetValue(action.ControllerDescriptor.ControllerType.FullName + "." + action.ActionName, out var summary);
                // Every operation gets only a fixed 200 OK response here, where Swashbuckle
                // derives response schemas from the action's return type.
                var operation = new Operation
                {
                    tags = new List<string> { action.ControllerDescriptor.ControllerName },
                    summary = summary,
                    operationId = action.ControllerDescriptor.ControllerName + "_" + action.ActionName,
                    parameters = api.ParameterDescriptions.Select(p => ToParameter(p, path)).ToList(),
                    responses = new Dictionary<string, JObject> { ["200"] = new JObject { ["description"] = "OK" } }
                };
                foreach (var filter in OperationFilters)
                    filter.Apply(operation, new SchemaRegistry(), api);

                var item = paths[path] as JObject ?? (JObject)(paths[path] = new JObject());
                item[api.HttpMethod.Method.ToLowerInvariant()] = JObject.FromObject(operation,
                    JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            }

            return new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["version"] = Version, ["title"] = Title },
                ["host"] = request.RequestUri.Authority,
                ["basePath"] = "/",
                ["schemes"] = new JArray(request.RequestUri.Scheme),
                ["paths"] = paths
            };
        }

        static Parameter ToParameter(ApiParameterDescription description, string path)
        {
            var type = description.ParameterDescriptor?.ParameterType ?? typeof(string);
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (description.Source == ApiParameterSource.FromBody)
            {
                // Body parameters get only an object-type schema here, where Swashbuckle describes
                // the bound type's properties in the document's definitions.
                return new Parameter { name = description.Name, @in = "body", required = true, schema = new JObject { ["type"] = "object" } };
            }

            var inPath = path.IndexOf("{" + description.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0;
            var parameter = new Parameter { name = description.Name, @in = inPath ? "path" : "query", required = inPath || !description.ParameterDescriptor.IsOptional };
            if (type == typeof(int) || type == typeof(long) || type == typeof(short))
            {
                parameter.type = "integer";
                parameter.format = type == typeof(long) ? "int64" : "int32";
            }
            else if (type == typeof(bool)) parameter.type = "boolean";
            else if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) parameter.type = "number";
            else if (type == typeof(DateTime))
            {
                parameter.type = "string";
                parameter.format = "date-time";
            }
            else parameter.type = "string";
            return parameter;
        }
    }

    public class SwaggerUiConfig
    {
    }

    public class SwaggerEnabledConfiguration
    {
        readonly HttpConfiguration config;
        readonly SwaggerDocsConfig docs;

        internal SwaggerEnabledConfiguration(HttpConfiguration config, SwaggerDocsConfig docs)
        {
            this.config = config;
            this.docs = docs;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            configure(new SwaggerUiConfig());
            // In this stub, any path under swagger/ui, index or not, returns the same generated
            // list page. Swashbuckle serves the swagger-ui viewer and its script and style assets
            // on this route.
            config.Routes.MapHttpRoute("swagger_ui", "swagger/ui/{*assetPath}", null, null, new Handler(request =>
            {
                var page = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
                    .Append(WebUtility.HtmlEncode(docs.Title)).Append("</title></head><body><h1>")
                    .Append(WebUtility.HtmlEncode(docs.Title)).Append(" ").Append(WebUtility.HtmlEncode(docs.Version)).Append("</h1><ul>");
                foreach (var path in (JObject)docs.Document(config, request)["paths"])
                    foreach (var operation in (JObject)path.Value)
                        page.Append("<li><b>").Append(operation.Key.ToUpperInvariant()).Append("</b> ")
                            .Append(WebUtility.HtmlEncode(path.Key)).Append(" ")
                            .Append(WebUtility.HtmlEncode((string)operation.Value["summary"] ?? "")).Append("</li>");
                page.Append("</ul></body></html>");
                return new StringContent(page.ToString(), Encoding.UTF8, "text/html");
            }));
        }

        internal class Handler : HttpMessageHandler
        {
            readonly Func<HttpRequestMessage, HttpContent> content;

            public Handler(Func<HttpRequestMessage, HttpContent> content)
            {
                this.content = content;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content(request), RequestMessage = request });
            }
        }
    }

    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration config, Action<SwaggerDocsConfig> configure)
        {
            var docs = new SwaggerDocsConfig();
            configure(docs);
            // The apiVersion segment is never read, so any version answers the same document.
            // Swashbuckle answers 404 for a version that was not configured.
            config.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null,
                new SwaggerEnabledConfiguration.Handler(request =>
                    new StringContent(docs.Document(config, request).ToString(Formatting.None), Encoding.UTF8, "application/json")));
            return new SwaggerEnabledConfiguration(config, docs);
        }
    }
}

// Swashbuckle's annotations are imported by the project but none is used.
namespace Swashbuckle.Swagger.Annotations { }
