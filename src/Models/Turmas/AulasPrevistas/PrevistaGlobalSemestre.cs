using System.Collections.Generic;

namespace galnevex.API.Models.Turmas.AulasPrevistas
{
    /// <summary>
    /// Classe para utilizar na gestão de previstas por semestre para a turma
    /// </summary>
    public class PrevistaGlobalSemestre
    {
        public int IdTurma { get; set; }

        public string Descricao { get; set; }

        /// <summary>
        /// One entry per term or semester moment, each with its own count and lock.
        /// </summary>
        public List<PrevistasMomentoItem> Momentos { get; set; }
    }
}
