// Stand-in for Nancy 1.x model binding: registered binders first, else the JSON body, else the
// form fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nancy.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nancy.ModelBinding
{
    public interface IModelBinder
    {
        object Bind(NancyContext context, Type modelType, object instance, BindingConfig configuration, params string[] blackList);
        bool CanBind(Type modelType);
    }

    public class BindingConfig
    {
        public static BindingConfig Default => new BindingConfig();
    }

    public class HttpFile
    {
        public string ContentType { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public Stream Value { get; set; }
    }

    public static class ModuleExtensions
    {
        public static T Bind<T>(this NancyModule module, params string[] blackList)
        {
            return (T)Bind(module, typeof(T), blackList);
        }

        /// <summary>The body bound to the type that the result is assigned to.</summary>
        public static dynamic Bind(this NancyModule module, params string[] blackList)
        {
            return new DynamicModelBinderAdapter(module, blackList);
        }

        static object Bind(NancyModule module, Type type, string[] blackList)
        {
            var context = module.Context;
            var binder = context.ModelBinders.FirstOrDefault(b => b.CanBind(type));
            if (binder != null)
            {
                return binder.Bind(context, type, null, BindingConfig.Default, blackList);
            }

            // Any non-blank body is read as JSON whatever its content type and without the
            // blacklist, and the form path ignores the query string and route captures; Nancy's
            // binder picks a deserializer by content type, applies the blacklist and also binds
            // from query and captures.
            var body = context.Request.Body.AsString();
            if (!string.IsNullOrWhiteSpace(body))
            {
                return JsonConvert.DeserializeObject(body, type);
            }

            var form = (DynamicDictionary)context.Request.Form;
            var fields = new JObject();
            foreach (var key in form.Keys.Where(k => !blackList.Contains(k)))
            {
                fields[key] = (string)form[key];
            }
            return fields.ToObject(type);
        }

        class DynamicModelBinderAdapter : System.Dynamic.DynamicObject
        {
            readonly NancyModule module;
            readonly string[] blackList;

            public DynamicModelBinderAdapter(NancyModule module, string[] blackList)
            {
                this.module = module;
                this.blackList = blackList;
            }

            public override bool TryConvert(System.Dynamic.ConvertBinder binder, out object result)
            {
                result = Bind(module, binder.Type, blackList);
                return true;
            }
        }
    }
}
