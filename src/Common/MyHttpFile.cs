/*
 * Immutable holder for an uploaded file's content type, name, key and data stream, filled only
 * through the four-argument constructor.
 */
using System.IO;

namespace galnevex.API.Common
{
    public class MyHttpFile
    {
        /// <summary>
        /// Leaves every property null, since all four are get-only.
        /// </summary>
        public MyHttpFile()
        {

        }

        public MyHttpFile(string contentType, string name, Stream value, string key)
        {
            this.ContentType = contentType;
            this.Name = name;
            this.Value = value;
            this.Key = key;
        }

        public string ContentType { get; }
        public string Key { get; }
        public string Name { get; }
        public Stream Value { get; }
    }
}
