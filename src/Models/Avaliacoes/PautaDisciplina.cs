/*
 * Carries one student's data for one subject: identifiers linking the student, curricular offer,
 * matrix and grade line, a set of text-valued fields that default to "--", and several flags. It
 * holds data only, with no logic.
 */
using System.Collections.Generic;

namespace galnevex.API.Models.Avaliacoes
{
    public class PautaDisciplina
    {
        public int IdAluno { get; set; }
        public int IdSituacao { get; set; }
        public bool ExcluidaAvaliacao { get; set; }
        public int IdOfertaCurricular { get; set; }
        public int IdMatrizCurricular { get; set; }
        public int IdLinhaMatriculaNota { get; set; }
        public string NomeDisciplina { get; set; }
        /// <summary>
        /// These text fields start as "--", so a row that is never filled still shows a placeholder
        /// instead of null. CF has no default and stays null until set.
        /// </summary>
        public string FI { get; set; } = "--";
        public string FJ { get; set; } = "--";
        public string EX { get; set; } = "--";
        public string CIF { get; set; } = "--";
        public string AV { get; set; } = "--";
        public int IdGrupo { get; set; }
        public int IdTipo { get; set; }
        public string CF { get; set; }
        public string CFMomentoAnterior1 { get; set; } = "--";
        public string CFMomentoAnterior2 { get; set; } = "--";
        public string NotaExame1 { get; set; } = "--";
        public string NotaExame2 { get; set; } = "--";
        /// <summary>
        /// NF is an int, unlike the text fields above, so it defaults to 0 rather than "--".
        /// </summary>
        public int NF { get; set; }
        public int IdAval { get; set; }
        public bool ExameExterno { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add to it or enumerate it without a null check.
        /// </summary>
        public List<string> NotasPossiveis { get; set; } = new List<string>();
        public bool NotaPositiva { get; set; }
        public bool NotaBloqueada { get; set; }
        /// <summary>
        /// A plain flag. Nothing shown here sets or clears it; whoever changes the row must set it.
        /// </summary>
        public bool IsDirty { get; set; }
    }
}
