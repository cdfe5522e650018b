using System.IO;

namespace InovarMais.Core.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>The rest of the stream read into bytes, in blocks of the given size.</summary>
        public static byte[] ToByteArray(this Stream stream, int bufferSize = 81920)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory, bufferSize);
                return memory.ToArray();
            }
        }
    }
}
