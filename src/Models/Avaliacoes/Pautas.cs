/*
 * Data shapes for a grade sheet and for saving it. PautaDinamica wraps a list of
 * PautaAlunoAvaliacao rows, and each row nests its own list of PautaDisciplina items. NotasToSave
 * and NotaParaAverbamento send those same row objects back, together with the class or subject,
 * the period and the secondary flag. No class here has behavior and no member has a default, so
 * every list and dictionary stays null until a caller assigns it.
 */
using System.Collections.Generic;

namespace galnevex.API.Models.Avaliacoes
{
    public class PautaDinamica
    {
        public int IdProfessor { get; set; }

        public bool NotasBloqueadas { get; set; }

        public List<PautaAlunoAvaliacao> Alunos { get; set; }

        /// <summary>
        /// Keyed by int, unlike the string-keyed map on each student row, so the two maps cannot be
        /// swapped.
        /// </summary>
        public Dictionary<int, string> AverbamentosSecundario { get; set; }
    }

    public class PautaAlunoAvaliacao
    {
        public int AnoLetivo { get; set; }
        public int IdAluno { get; set; }
        public int IdMatricula { get; set; }
        public int IdNivel { get; set; }
        public int IdTurma { get; set; }

        public int Numero { get; set; }
        public int NumOrdemTurma { get; set; }
        public string NomeAluno { get; set; }
        /// <summary>
        /// Held as a string, not a number, so a caller must parse it before doing any arithmetic.
        /// </summary>
        public string NumRetencoes { get; set; }

        public bool CEI { get; set; }
        public bool NEE { get; set; }
        public bool PIEF { get; set; }
        public bool UNECA { get; set; }
        public bool CurriculoAlternativo { get; set; }
        public bool AdmitidoExameCasosEspeciais { get; set; }

        public bool Transita { get; set; }
        public string Averbamento { get; set; }
        public int IdAverbamento { get; set; }
        public bool AverbamentoComSituacaoIncorreta { get; set; }
        public bool AverbamentoBloqueado { get; set; }

        public Dictionary<string, string> AverbamentosBasico { get; set; }
        public bool MostraNotas { get; set; }

        public List<PautaDisciplina> Avaliacoes { get; set; }
    }

    public class NotasToSave
    {
        public int IdTurma { get; set; }
        public bool IsSecundario { get; set; }
        public List<PautaAlunoAvaliacao> Notas { get; set; }

        public int IdPeriodo { get; set; }

        public bool UsaSemestres { get; set; }
    }

    public class NotaParaAverbamento
    {
        /// <summary>
        /// Carries the whole row rather than just its ids, so the receiver also gets that row's
        /// nested Avaliacoes.
        /// </summary>
        public PautaAlunoAvaliacao Aluno { get; set; }
        public bool IsSecundario { get; set; }
        public int IdDisciplina { get; set; }
        public int IdPeriodo { get; set; }
    }
}
