/*
 * Save request shaped like the result: class id, mode flag, class-wide counts and per-subject
 * counts, but no moments list.
 */
using System.Collections.Generic;

namespace galnevex.API.Models.Turmas.AulasPrevistas
{
    public class PrevistasTurmaToSave
    {
        public int IdTurma { get; set; }

        public bool IsPrevistasGlobais { get; set; }

        public PrevistaGlobalSemestre GlobalSemestre { get; set; }

        public List<PrevistasDisciplinaSemestre> DisciplinasSemestre { get; set; }
    }
}
