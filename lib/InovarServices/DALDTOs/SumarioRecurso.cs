/*
 * Describes one resource attached to a summary: the summary's id and kind, the application, a
 * description, link or file name, a base64 thumbnail, a date and numeric origin and resource type
 * codes.
 */
using System;

namespace InovarServices.DALDTOs
{
    public enum TipoSumarioEnum
    {
        SumarioLectivo = 1,
        ApoioIndividualizado = 2,
        ActividadeNaoLectiva = 3
    }

    public class SumarioRecurso
    {
        public int Id { get; set; }
        public int IdSumario { get; set; }
        /// <summary>
        /// TipoSumarioEnum starts at 1, so a new SumarioRecurso has TipoSumario 0, which names no
        /// member until it is set.
        /// </summary>
        public TipoSumarioEnum TipoSumario { get; set; }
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
