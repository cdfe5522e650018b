/*
 * Holds a multipart request's uploaded files with its payload, either as raw JSON text or as a
 * bound model of type T.
 */
using System.Collections.Generic;

namespace galnevex.API.Common.Binding
{
    public class MultipartRequestWebApi
    {
        public List<MyHttpFile> Files { get; set; }
        public string Json { get; set; }
    }

    public class MultipartRequestWebApi<T>
    {
        public List<MyHttpFile> Files { get; set; }
        public T Model { get; set; }
    }
}
