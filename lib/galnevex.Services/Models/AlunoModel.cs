/*
 * Carries the ids of a student, their class, enrolment, enrolment line and assessment type, with
 * their name, process number and number on the class list.
 */
namespace galnevex.Services.Models
{
    /// <summary>A student as a class list shows them.</summary>
    public class AlunoModel
    {
        public int IdAluno { get; set; }
        public int IdTurma { get; set; }
        public string Nome { get; set; }
        public int Processo { get; set; }
        public int IdMatricula { get; set; }
        public int IdLinhaMatricula { get; set; }
        public int NumeroAlunoPauta { get; set; }
        public int IdTipoAvaliacao { get; set; }
    }
}
