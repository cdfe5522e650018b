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
            var context = module.Context;
            var binder = context.ModelBinders.FirstOrDefault(b => b.CanBind(typeof(T)));
            if (binder != null)
            {
                return (T)binder.Bind(context, typeof(T), null, BindingConfig.Default, blackList);
            }

            var body = context.Request.Body.AsString();
            if (!string.IsNullOrWhiteSpace(body))
            {
                return JsonConvert.DeserializeObject<T>(body);
            }

            var form = (DynamicDictionary)context.Request.Form;
            var fields = new JObject();
            foreach (var key in form.Keys.Where(k => !blackList.Contains(k)))
            {
                fields[key] = (string)form[key];
            }
            return fields.ToObject<T>();
        }
    }
}
