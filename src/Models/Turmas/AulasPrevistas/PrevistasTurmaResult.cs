/*
 * Result for one class: a mode flag, a lock flag, the moments as PeriodoLetivoModel, a class-wide
 * set of counts and a per-subject list of counts.
 */
using System.Collections.Generic;

namespace galnevex.API.Models.Turmas.AulasPrevistas
{
    public class PrevistasTurmaResult
    {
        public bool IsPrevistasGlobais { get; set; }

        public bool PrevistasBloqueadas { get; set; }

        public List<PeriodoLetivoModel> Momentos { get; set; }

        public PrevistaGlobalSemestre GlobalSemestre { get; set; }

        public List<PrevistasDisciplinaSemestre> DisciplinasSemestre { get; set; }
    }
}
