/*
 * Request and result shapes for student behaviour records. ComportamentosAlunosFilter and
 * PesquisaAlunosRequest carry the query inputs. ComportamentoAlunoModel is one recorded entry, and
 * GrauComportamentoModel is one grade option. An entry holds its grade as separate Grau,
 * GrauDescricao and GrauPositivo fields rather than as a nested GrauComportamentoModel.
 */
using System;

namespace galnevex.API.Models.ComportamentosAlunos
{
    public class ComportamentosAlunosFilter
    {
        public int App { get; set; }
        public int AnoLetivo { get; set; }
        /// <summary>
        /// Both dates are strings, not DateTime, so they must be parsed before they can be used as
        /// dates.
        /// </summary>
        public string DataInicio { get; set; }
        public string DataFim { get; set; }
    }

    public class ComportamentoAlunoModel
    {
        public int Id { get; set; }
        public int IdMatricula { get; set; }
        public int IdAluno { get; set; }
        public int IdTurma { get; set; }
        public int IdDisciplina { get; set; }
        public int IdProfessor { get; set; }
        public int App { get; set; }
        public int AnoLetivo { get; set; }

        public string AlunoNome { get; set; }
        public int AlunoProcesso { get; set; }
        public string Turma { get; set; }
        public string Ano { get; set; }

        public DateTime Data { get; set; }
        /// <summary>
        /// The time is a separate string while Data is a DateTime, so a full timestamp needs the
        /// two combined.
        /// </summary>
        public string Hora { get; set; }
        public string Local { get; set; }
        /// <summary>
        /// Nullable, so an entry can have no user id at all, and null is distinct from zero.
        /// </summary>
        public int? IdUtilizador { get; set; }
        public int Grau { get; set; }
        public string GrauDescricao { get; set; }
        public bool GrauPositivo { get; set; }

        public string Comportamento { get; set; }


        public string Utilizador { get; set; }
        public string Professor { get; set; }
        public bool CcDirecao { get; set; }
        public bool DisponivelEE { get; set; }
        /// <summary>
        /// These permission flags are set per entry, so rows in the same result can carry different
        /// edit and delete rights.
        /// </summary>
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
    }

    public class GrauComportamentoModel
    {
        public int Id { get; set; }
        public int Grau { get; set; }
        public string Descricao { get; set; }
        public bool Positivo { get; set; }
        public bool Ativo { get; set; }
        public bool IsDefault { get; set; }
    }

    public class PesquisaAlunosRequest
    {
        public int App { get; set; }
        public int AnoLetivo { get; set; }
        public string Texto { get; set; }
    }
}
