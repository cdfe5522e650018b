/*
 * Holds one resource attached to a summary, with a description, a link or file name, date, origin,
 * type, owner and a thumbnail stored as Base64 text.
 */
using System;

namespace InovarDal.IdentOrmModel
{
    /// <summary>A resource of a summary: a link, or a file kept in Ficheiro (IdFicheiro).</summary>
    public class SumarioRecursoLink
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
        /// <summary>
        /// Null when the resource is a link and not a stored file.
        /// </summary>
        public int? IdFicheiro { get; set; }
        public string EvtaViaId { get; set; }
        public string Utilizador { get; set; }
    }
}
