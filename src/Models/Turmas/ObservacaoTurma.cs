/*
 * One text note for a class at a given moment, with the moment's id and name and the school year.
 */
namespace galnevex.API.Models.Turmas
{
    public class ObservacaoTurma
    {
        public int IdObservacao { get; set; }
        public int IdTurma { get; set; }
        public int IdMomento { get; set; }
        public string Momento { get; set; }
        public string Observacao { get; set; }
        public int AnoLetivo { get; set; }
    }
}
