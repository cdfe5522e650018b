/*
 * Calculation requests. The first covers one class with its moment ids. The second covers many
 * classes that share one list of moment ids and one lock flag.
 */
using System.Collections.Generic;

namespace galnevex.API.Models.Turmas.AulasPrevistas
{
    public class PrevistasTurmaParaCalculo
    {
        public int IdTurma { get; set; }
        public List<int> IdsMomentos { get; set; }
        public bool BloquearTodos { get; set; }
    }

    public class PrevistasTurmaCalcularEmMassa
    {
        public List<int> IdsTurmas { get; set; }
        public List<int> IdsMomentos { get; set; }
        public bool BloquearMomentos { get; set; }
    }
}
