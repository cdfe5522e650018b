/*
 * One resource linked to a summary through IdSumario and TipoSumario. Its type, origin and app are
 * plain int codes, and its thumbnail is carried as a base64 string.
 */
using System;

namespace galnevex.API.Models.Sumarios
{
    public class SumarioRecurso
    {
        public int Id { get; set; }
        public int IdSumario { get; set; }
        public int TipoSumario { get; set; }
        public int App { get; set; }
        public string Descricao { get; set; }
        public string Link { get; set; }
        public DateTime Data { get; set; }
        public int Origem { get; set; }
        public string ThumbnailBase64 { get; set; }
        public int TipoRecurso { get; set; }
        public string NomeFicheiro { get; set; }
        public string IdAulasConjuntas { get; set; }
    }
}
