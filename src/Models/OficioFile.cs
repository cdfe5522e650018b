/*
 * Holds one file's raw bytes together with its file name.
 */
namespace galnevex.API.Models
{
    public class OficioFile
    {
        public byte[] File { get; set; }
        public string FileName { get; set; }
    }
}
