using Nancy;
using Nancy.IO;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Common.Binding
{
    //delegar no binder para não ter de mexer em todos os apis qu tem post com parametro[multipart/form-data]
    public class MultipartJsonBinder : IModelBinder
    {
        /// <summary>
        /// The form field read is the first blackList entry when one is given, otherwise "json".
        /// Every uploaded file is returned, not just those matching a key, and Json is whatever
        /// that form field holds.
        /// </summary>
        public object Bind(NancyContext context, Type modelType, object instance, BindingConfig configuration, params string[] blackList)
        {
            //todas as informações llegadas Request.Form
            dynamic form = context.Request.Form;
            //validando se veio qualquer key do formuclario
            var json = blackList.Any() ? form[blackList.First()] : form["json"];

            //transforma informações llegadas em um dynamic
            dynamic jsonObj = json;

            return new MultipartRequest()
            {
                Files = context.Request.Files.ToList(),
                Json = jsonObj
            };
        }

        private HttpFile GetFileByKey(NancyContext context, string key)
        {
            var files = context.Request.Files;
            // Returns null both when there is no file collection and when no file has this key.
            return files != null ? files.FirstOrDefault(x => x.Key == key) : null;
        }

        public bool CanBind(Type modelType)
        {
            // Only MultipartRequest is claimed, so every other model type is left to the other
            // binders.
            return modelType == typeof(MultipartRequest);
        }
    }

    public class MultipartRequest
    {
        public List<HttpFile> Files { get; set; }
        public string Json { get; set; }
    }
}
