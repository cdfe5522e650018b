// Stand-in for Nancy 1.x hosting: the bootstrapper base, the engine that matches a request to a
// module route ({name} and {name:int|bool|datetime} segments) and runs it, and the ASP.NET
// handler that feeds it requests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;

namespace Nancy
{
    /// <summary>
    /// Abstract here and built with Activator, so modules are taken only from the bootstrapper's
    /// own assembly and only with a parameterless constructor; Nancy's DefaultNancyBootstrapper can
    /// be used as it is, scans the loaded assemblies and builds modules through its container, so
    /// constructor arguments work there.
    /// </summary>
    public abstract class DefaultNancyBootstrapper
    {
        public IList<IModelBinder> ModelBinders { get; } = new List<IModelBinder>();

        /// <summary>Runs for every request before its route is chosen.</summary>
        public virtual void RequestStartup(NancyContext context)
        {
        }

        /// <summary>The modules: every concrete NancyModule of the bootstrapper's assembly.</summary>
        public virtual IEnumerable<Type> Modules => GetType().Assembly.GetTypes()
            .Where(t => typeof(NancyModule).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
    }

    public class NancyEngine
    {
        readonly DefaultNancyBootstrapper bootstrapper;
        readonly List<KeyValuePair<Type, Route>> routes;

        public NancyEngine(DefaultNancyBootstrapper bootstrapper)
        {
            this.bootstrapper = bootstrapper;
            routes = bootstrapper.Modules
                .SelectMany(type => ((NancyModule)Activator.CreateInstance(type)).Routes.Select(route => new KeyValuePair<Type, Route>(type, route)))
                .ToList();
        }

        public static string Combine(string modulePath, string path)
        {
            var combined = "/" + modulePath.Trim('/') + "/" + path.Trim('/');
            while (combined.Contains("//")) combined = combined.Replace("//", "/");
            return combined.Length > 1 ? combined.TrimEnd('/') : combined;
        }

        public Response HandleRequest(Request request)
        {
            var context = new NancyContext { Request = request, ModelBinders = bootstrapper.ModelBinders };
            bootstrapper.RequestStartup(context);

            var path = Combine("", request.Url.Path);
            var match = routes
                .Where(r => r.Value.Method.Equals(request.Method, StringComparison.OrdinalIgnoreCase))
                .Select(r => new { r.Key, r.Value, Captures = Match(r.Value.Path, path, out var score), Score = score })
                .Where(m => m.Captures != null)
                .OrderByDescending(m => m.Score)
                .FirstOrDefault();
            // A path that exists only under other verbs also ends here with 404, where Nancy
            // answers 405 Method Not Allowed.
            if (match == null)
            {
                return new Response { StatusCode = HttpStatusCode.NotFound };
            }

            var module = (NancyModule)Activator.CreateInstance(match.Key);
            module.Context = context;
            var route = module.Routes.First(r => r.Method == match.Value.Method && r.Path == match.Value.Path);
            try
            {
                return module.Before.Invoke(context) ?? ToResponse(route.Action(match.Captures));
            }
            catch (Exception ex)
            {
                return new Response
                {
                    StatusCode = HttpStatusCode.InternalServerError,
                    ContentType = "text/plain",
                    Contents = s => Write(s, ex.Message)
                };
            }
        }

        /// <summary>
        /// The captures of the route for the path, or null when it does not match. Literal
        /// segments score above constrained captures, and those above free ones.
        /// </summary>
        static DynamicDictionary Match(string pattern, string path, out int score)
        {
            score = 0;
            var patternSegments = pattern.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var pathSegments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (patternSegments.Length != pathSegments.Length) return null;

            var captures = new DynamicDictionary();
            for (var i = 0; i < patternSegments.Length; i++)
            {
                var segment = patternSegments[i];
                var value = Uri.UnescapeDataString(pathSegments[i]);
                if (!(segment.StartsWith("{") && segment.EndsWith("}")))
                {
                    if (!segment.Equals(value, StringComparison.OrdinalIgnoreCase)) return null;
                    score += 3;
                    continue;
                }

                var parts = segment.Substring(1, segment.Length - 2).Split(':');
                var constraint = parts.Length > 1 ? parts[1].ToLowerInvariant() : null;
                object typed;
                switch (constraint)
                {
                    case null:
                        typed = value;
                        break;
                    case "int":
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return null;
                        typed = number;
                        break;
                    case "bool":
                        if (!bool.TryParse(value, out var flag)) return null;
                        typed = flag;
                        break;
                    case "datetime":
                        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return null;
                        typed = date;
                        break;
                    // Any constraint other than int, bool or datetime makes the route fail to
                    // match here, while Nancy also accepts others such as guid, decimal and alpha.
                    default:
                        return null;
                }
                captures[parts[0]] = typed;
                score += constraint == null ? 1 : 2;
            }
            return captures;
        }

        static Response ToResponse(object result)
        {
            switch (result)
            {
                case Response response:
                    return response;
                case Negotiator negotiator:
                    // The model always goes out as JSON under the negotiator's content type, while
                    // Nancy picks a serializer or view from the Accept header.
                    return Json(negotiator.Model, negotiator.StatusCode, negotiator.ContentType);
                case HttpStatusCode status:
                    return new Response { StatusCode = status };
                case int status:
                    return new Response { StatusCode = (HttpStatusCode)status };
                case string text:
                    return new Response { Contents = s => Write(s, text) };
                default:
                    return Json(result, HttpStatusCode.OK, "application/json");
            }
        }

        static Response Json(object model, HttpStatusCode status, string contentType)
        {
            var json = JsonConvert.SerializeObject(model);
            return new Response { StatusCode = status, ContentType = contentType, Contents = s => Write(s, json) };
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Nancy.Hosting.Aspnet
{
    /// <summary>
    /// Runs an ASP.NET request through the Nancy engine of the application's bootstrapper.
    /// Asynchronous like Web API's own handler: under mod_mono a synchronous handler now and then
    /// ends in Apache's own 500 ("failed to get client block").
    /// </summary>
    public class NancyHttpRequestHandler : HttpTaskAsyncHandler
    {
        static readonly Lazy<NancyEngine> Engine = new Lazy<NancyEngine>(() =>
        {
            // With no concrete bootstrapper subclass loaded, First throws here, where Nancy falls
            // back to its default bootstrapper.
            var bootstrapper = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException) { return new Type[0]; } })
                .First(t => typeof(DefaultNancyBootstrapper).IsAssignableFrom(t) && !t.IsAbstract);
            return new NancyEngine((DefaultNancyBootstrapper)Activator.CreateInstance(bootstrapper));
        });

        public override bool IsReusable => true;

        public override System.Threading.Tasks.Task ProcessRequestAsync(HttpContext context)
        {
            ProcessRequest(context);
            return System.Threading.Tasks.Task.FromResult(0);
        }

        public override void ProcessRequest(HttpContext context)
        {
            var http = context.Request;
            // The body is read only when there is one.
            var body = new MemoryStream();
            if (http.ContentLength > 0)
                http.InputStream.CopyTo(body);
            body.Position = 0;

            var form = new DynamicDictionary();
            foreach (string key in http.Form.AllKeys.Where(k => k != null)) form[key] = http.Form[key];
            var query = new DynamicDictionary();
            foreach (string key in http.QueryString.AllKeys.Where(k => k != null)) query[key] = http.QueryString[key];
            var files = http.Files.AllKeys.Select((key, i) => new HttpFile
            {
                Key = key,
                Name = http.Files[i].FileName,
                ContentType = http.Files[i].ContentType,
                Value = http.Files[i].InputStream
            }).ToList();

            var basePath = http.ApplicationPath == "/" ? "" : http.ApplicationPath;
            var request = new Request
            {
                Method = http.HttpMethod,
                Url = new Url
                {
                    Scheme = http.Url.Scheme,
                    HostName = http.Url.Host,
                    Port = http.Url.Port,
                    BasePath = basePath,
                    Path = http.Path.Substring(basePath.Length),
                    Query = http.Url.Query
                },
                Headers = new RequestHeaders(http.Headers.AllKeys.Select(k => new KeyValuePair<string, IEnumerable<string>>(k, http.Headers.GetValues(k)))),
                Body = new IO.RequestStream(body),
                Form = form,
                Query = query,
                Files = files,
                UserHostAddress = http.UserHostAddress
            };

            var response = Engine.Value.HandleRequest(request);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = response.ContentType;
            foreach (var header in response.Headers) context.Response.AppendHeader(header.Key, header.Value);
            var bytes = response.GetBody();
            if (bytes.Length > 0) context.Response.OutputStream.Write(bytes, 0, bytes.Length);

        }
    }
}
