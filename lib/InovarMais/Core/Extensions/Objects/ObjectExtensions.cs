using Newtonsoft.Json;

namespace InovarMais.Core.Extensions.Objects
{
    public static class ObjectExtensions
    {
        /// <summary>A copy that shares nothing with the original (through JSON).</summary>
        public static T DeepClone<T>(this T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }
    }
}

namespace InovarMais.Core.Extensions.Streams { }

namespace InovarMais.Core.Extensions.Images
{
    public static class ImageExtensions
    {
        /// <summary>The image, or null when there is none.</summary>
        public static byte[] ToImage(this byte[] bytes)
        {
            return bytes == null || bytes.Length == 0 ? null : bytes;
        }

        /// <summary>The image, or a blank (white) one when there is none.</summary>
        public static byte[] ToWhiteImageIfEmpty(this byte[] bytes)
        {
            return bytes.ToImage() ?? System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");
        }
    }
}
