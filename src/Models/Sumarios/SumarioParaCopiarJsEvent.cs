/*
 * Identifies one summary by id and app, with a flag for including its resources.
 */
namespace galnevex.API.Models.Sumarios
{
    public class SumarioParaCopiarJsEvent
    {
        public int IdSumario { get; set; }
        public int IdAplicacao { get; set; }
        public bool IncluirRecursos { get; set; }
    }
}
