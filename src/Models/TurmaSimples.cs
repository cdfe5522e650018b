/*
 * Minimal class reference: its id, name and level id.
 */
namespace galnevex.API.Models
{
    public class TurmaSimples
    {
        public int IdTurma { get; set; }
        public string NomeTurma { get; set; }
        public int IdNivelEnsino { get; set; }
    }
}
