/*
 * Extension methods that give Web API controllers two helpers: reading multipart form posts, and
 * returning binary or empty responses. BindMultipart reads the classic System.Web request through
 * HttpContext.Current rather than the Web API request message, so it needs a request handled by
 * the ASP.NET pipeline. Its generic overload builds on it by deserializing the "json" form field
 * into the caller's type. The file-returning helpers fix a content type and pass it on to File or
 * FileOrNoContent, which both build a FileResult.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using galnevex.API.Common;
using galnevex.API.Common.Binding;
using galnevex.API.Common.HttpActionResults;
using Newtonsoft.Json;

namespace galnevex.API
{
    public static class ApiControllerExtensions
    {
        /// <summary>
        /// Bind Multipart as File[] and JSON as string (to convert it later)
        /// </summary>
        public static MultipartRequestWebApi BindMultipart(this ApiController m)
        {
            // Files keep the posted order because they are read by index; an upload without files
            // yields an empty list, not null.
            MultipartRequestWebApi model = new MultipartRequestWebApi();
            model.Files = new List<MyHttpFile>();
            for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
            {
                HttpPostedFile file = HttpContext.Current.Request.Files[i];
                // The posted file's InputStream is passed in as it stands, so the data should be
                // read while the request is still alive.
                model.Files.Add(new MyHttpFile(file.ContentType, file.FileName, file.InputStream, ""));
            }
            // Form.Get gives null when the form has no "json" field.
            model.Json = HttpContext.Current.Request.Form.Get("json");
            return model;
        }

        /// <summary>
        /// Bind Multipart with custom type
        /// </summary>
        public static MultipartRequestWebApi<T> BindMultipart<T>(this ApiController m)
        {
            // Runs the non-generic binder first, so the files are read the same way and only the
            // JSON handling differs.
            MultipartRequestWebApi model = m.BindMultipart();
            return new MultipartRequestWebApi<T>
            {
                Files = model.Files,
                Model = JsonConvert.DeserializeObject<T>(model.Json)
            };
        }

        public static IHttpActionResult NoContent(this ApiController m)
        {
            // Wraps the controller itself, not its Request, unlike the file results below.
            return new NoContentResult(m);
        }
        public static IHttpActionResult File(this ApiController m, byte[] content, string contentType = "application/octet-stream")
        {
            // The last FileResult argument is false here and true in FileOrNoContent; it is the
            // only difference between the two.
            return new FileResult(content, m.Request, contentType, false);
        }
        public static IHttpActionResult FileOrNoContent(this ApiController m, byte[] content, string contentType = "application/octet-stream")
        {
            return new FileResult(content, m.Request, contentType, true);
        }
        public static IHttpActionResult Image(this ApiController m, byte[] content, string contentType = "image/jpeg")
        {
            // Image and the typed helpers below only choose the content type and then delegate.
            return File(m, content, contentType);
        }
        public static IHttpActionResult ImageOrNoContent(this ApiController m, byte[] content, string contentType = "image/jpeg")
        {
            return FileOrNoContent(m, content, contentType);
        }
        public static IHttpActionResult PDF(this ApiController m, byte[] content)
        {
            return File(m, content, "application/pdf");
        }
        public static IHttpActionResult PDFOrNoContent(this ApiController m, byte[] content)
        {
            return FileOrNoContent(m, content, "application/pdf");
        }
        public static IHttpActionResult XLSOrNoContent(this ApiController m, byte[] content)
        {
            return FileOrNoContent(m, content, "application/vnd.ms-excel");
        }
        public static IHttpActionResult XLSXOrNoContent(this ApiController m, byte[] content)
        {
            return FileOrNoContent(m, content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }
        public static IHttpActionResult DOCXOrNoContent(this ApiController m, byte[] content)
        {
            return FileOrNoContent(m, content, "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
        }
    }
}
