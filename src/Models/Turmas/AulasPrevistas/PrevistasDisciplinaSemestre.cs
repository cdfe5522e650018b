/*
 * For one subject turn, holds the counts as a list of PrevistasMomentoItem instead of fixed
 * per-period fields.
 */
using System.Collections.Generic;

namespace galnevex.API.Models.Turmas.AulasPrevistas
{
    public class PrevistasDisciplinaSemestre
    {
        public int IdOfertaTurno { get; set; }

        public string NomeDisciplina { get; set; }

        public int NumTurno { get; set; }

        public List<PrevistasMomentoItem> Momentos { get; set; }
    }
}
