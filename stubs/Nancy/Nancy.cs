// Stand-in for Nancy 1.x (not served by any registry here): the module, request, response and
// dynamic-value members that the project calls. Routes are matched and run by NancyEngine
// (Hosting.cs); JSON goes through Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;

namespace Nancy
{
    /// <summary>
    /// Only these ten names exist here, where Nancy's enum names the standard codes; other numbers
    /// still cast to this type and pass through unchanged.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        Created = 201,
        NoContent = 204,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        Conflict = 409,
        InternalServerError = 500
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html";
        public Action<Stream> Contents { get; set; } = stream => { };
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        /// <summary>The body as the Contents action writes it.</summary>
        public byte[] GetBody()
        {
            using (var stream = new MemoryStream())
            {
                Contents(stream);
                return stream.ToArray();
            }
        }
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public IIdentity CurrentUser { get; set; }
        public IList<IModelBinder> ModelBinders { get; set; } = new List<IModelBinder>();
    }

    public class Url
    {
        public string Scheme { get; set; } = "http";
        public string HostName { get; set; } = "localhost";
        public int? Port { get; set; }
        public string BasePath { get; set; } = "";
        public string Path { get; set; } = "/";
        public string Query { get; set; } = "";

        public string SiteBase => Scheme + "://" + HostName + (Port.HasValue ? ":" + Port : "");

        public override string ToString() => SiteBase + BasePath + Path + Query;
    }

    public class RequestHeaders : IEnumerable<KeyValuePair<string, IEnumerable<string>>>
    {
        readonly List<KeyValuePair<string, IEnumerable<string>>> headers;

        public RequestHeaders(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        {
            this.headers = headers.ToList();
        }

        public IEnumerable<string> Keys => headers.Select(h => h.Key);
        public IEnumerable<IEnumerable<string>> Values => headers.Select(h => h.Value);

        public IEnumerator<KeyValuePair<string, IEnumerable<string>>> GetEnumerator() => headers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Request
    {
        public string Method { get; set; } = "GET";
        public Url Url { get; set; } = new Url();
        public RequestHeaders Headers { get; set; } = new RequestHeaders(new KeyValuePair<string, IEnumerable<string>>[0]);
        public IO.RequestStream Body { get; set; } = new IO.RequestStream(new MemoryStream());
        public dynamic Form { get; set; } = new DynamicDictionary();
        public dynamic Query { get; set; } = new DynamicDictionary();
        public IEnumerable<HttpFile> Files { get; set; } = new List<HttpFile>();
        public string UserHostAddress { get; set; }
    }

    /// <summary>
    /// Named values (route captures, form fields, query string) read as dynamic members or by
    /// index, case-insensitively.
    /// </summary>
    public class DynamicDictionary : DynamicObject, IEnumerable<string>
    {
        readonly Dictionary<string, DynamicDictionaryValue> values =
            new Dictionary<string, DynamicDictionaryValue>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get => values.TryGetValue(name, out var value) ? value : new DynamicDictionaryValue(null);
            set => values[name] = value as DynamicDictionaryValue ?? new DynamicDictionaryValue((object)value);
        }

        public IEnumerable<string> Keys => values.Keys;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames() => values.Keys;

        public IEnumerator<string> GetEnumerator() => values.Keys.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DynamicDictionaryValue : DynamicObject
    {
        public object Value { get; }
        public bool HasValue => Value != null;

        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        public object ConvertTo(Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (Value == null || (Value is string blank && blank.Length == 0 && target != typeof(string)))
            {
                if (!type.IsValueType || Nullable.GetUnderlyingType(type) != null) return null;
                throw new InvalidCastException("No value to convert to " + type.Name);
            }
            if (target.IsInstanceOfType(Value)) return Value;
            var text = Convert.ToString(Value, CultureInfo.InvariantCulture);
            if (target == typeof(string)) return text;
            if (target == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
            if (target == typeof(Guid)) return Guid.Parse(text);
            if (target.IsEnum) return Enum.Parse(target, text, true);
            return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = ConvertTo(binder.Type);
            return true;
        }

        public override string ToString() => Value == null ? null : Convert.ToString(Value, CultureInfo.InvariantCulture);

        public static implicit operator string(DynamicDictionaryValue v) => (string)v.ConvertTo(typeof(string));
        public static implicit operator int(DynamicDictionaryValue v) => (int)v.ConvertTo(typeof(int));
        public static implicit operator int?(DynamicDictionaryValue v) => (int?)v.ConvertTo(typeof(int?));
        public static implicit operator long(DynamicDictionaryValue v) => (long)v.ConvertTo(typeof(long));
        public static implicit operator bool(DynamicDictionaryValue v) => (bool)v.ConvertTo(typeof(bool));
        public static implicit operator bool?(DynamicDictionaryValue v) => (bool?)v.ConvertTo(typeof(bool?));
        public static implicit operator decimal(DynamicDictionaryValue v) => (decimal)v.ConvertTo(typeof(decimal));
        public static implicit operator double(DynamicDictionaryValue v) => (double)v.ConvertTo(typeof(double));
        public static implicit operator DateTime(DynamicDictionaryValue v) => (DateTime)v.ConvertTo(typeof(DateTime));
        public static implicit operator DateTime?(DynamicDictionaryValue v) => (DateTime?)v.ConvertTo(typeof(DateTime?));
        public static implicit operator Guid(DynamicDictionaryValue v) => (Guid)v.ConvertTo(typeof(Guid));
    }

    /// <summary>
    /// The routes of one verb: module.Get["path"] = parameters => result.
    /// </summary>
    public class RouteBuilder
    {
        readonly NancyModule module;
        readonly string method;

        public RouteBuilder(NancyModule module, string method)
        {
            this.module = module;
            this.method = method;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set => module.Routes.Add(new Route(method, NancyEngine.Combine(module.ModulePath, path), value));
        }
    }

    public class Route
    {
        public string Method { get; }
        public string Path { get; }
        public Func<dynamic, dynamic> Action { get; }

        public Route(string method, string path, Func<dynamic, dynamic> action)
        {
            Method = method;
            Path = path;
            Action = action;
        }
    }

    /// <summary>
    /// Hooks run before a route; the first that answers a response ends the request with it.
    /// </summary>
    public class BeforePipeline
    {
        public List<Func<NancyContext, Response>> Items { get; } = new List<Func<NancyContext, Response>>();

        public static BeforePipeline operator +(BeforePipeline pipeline, Func<NancyContext, Response> hook)
        {
            pipeline.Items.Add(hook);
            return pipeline;
        }

        public Response Invoke(NancyContext context)
        {
            return Items.Select(hook => hook(context)).FirstOrDefault(response => response != null);
        }
    }

    public abstract class NancyModule
    {
        public string ModulePath { get; }
        public List<Route> Routes { get; } = new List<Route>();
        public BeforePipeline Before { get; set; } = new BeforePipeline();
        public NancyContext Context { get; set; }
        public Request Request => Context?.Request;
        public Negotiator Negotiate => new Negotiator(Context);

        /// <summary>
        /// Routes are kept only under the verb given, so a HEAD request finds no route and gets
        /// 404, while Nancy answers HEAD from the GET routes.
        /// </summary>
        public RouteBuilder Get => new RouteBuilder(this, "GET");
        public RouteBuilder Post => new RouteBuilder(this, "POST");
        public RouteBuilder Put => new RouteBuilder(this, "PUT");
        public RouteBuilder Delete => new RouteBuilder(this, "DELETE");

        protected NancyModule() : this("")
        {
        }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath ?? "";
        }
    }
}

namespace Nancy.IO
{
    /// <summary>The request body.</summary>
    public class RequestStream : Stream
    {
        readonly Stream inner;

        public RequestStream(Stream inner)
        {
            this.inner = inner;
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>The whole stream read from its start as UTF-8 text.</summary>
        public static string AsString(this Stream stream)
        {
            if (stream.CanSeek) stream.Position = 0;
            return new StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd();
        }
    }
}

namespace Nancy.Responses
{
    public class HtmlResponse : Response
    {
        public HtmlResponse(HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            StatusCode = statusCode;
            ContentType = "text/html";
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    /// <summary>
    /// The answer a route builds: status, content type and a model sent as JSON.
    /// </summary>
    public class Negotiator
    {
        public NancyContext Context { get; }
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;
        public string ContentType { get; private set; } = "application/json";
        public object Model { get; private set; }

        public Negotiator(NancyContext context)
        {
            Context = context;
        }

        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Negotiator WithStatusCode(int statusCode)
        {
            return WithStatusCode((HttpStatusCode)statusCode);
        }

        public Negotiator WithContentType(string contentType)
        {
            ContentType = contentType;
            return this;
        }

        public Negotiator WithModel(object model)
        {
            Model = model;
            return this;
        }
    }
}

namespace Nancy.Security
{
    public static class ModuleSecurity
    {
        /// <summary>Answers 401 to a request with no authenticated user.</summary>
        public static void RequiresAuthentication(this NancyModule module)
        {
            module.Before += context =>
                context.CurrentUser == null || !context.CurrentUser.IsAuthenticated
                    ? new Response { StatusCode = HttpStatusCode.Unauthorized }
                    : null;
        }
    }
}
