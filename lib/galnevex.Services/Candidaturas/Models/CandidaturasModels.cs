/*
 * Holds the data that moves around for school applications: forms and their answers, application
 * summaries, the yearly application settings, requests that change one field of an application,
 * staff notes and history, answer scoring, statistics and messages to applicants. The classes
 * carry only properties, with no behaviour. Most lists start empty so they can be filled without a
 * null check, but those of DadosResponder and CandidaturasAnalise start null.
 */
using InovarDal.QuestionariosCommonObjects;
using System;
using System.Collections.Generic;

namespace galnevex.Services.Candidaturas.Models
{
    /// <summary>
    /// With no explicit values, the members number 0 to 5 in this order, so inserting or moving a
    /// member renumbers the ones after it.
    /// </summary>
    public enum EstadoCandidatura
    {
        Submetida,
        EmAnalise,
        Admitida,
        NaoAdmitida,
        Matriculada,
        Desistiu
    }

    /// <summary>A form: the pre-registration one or a sub-form sent later to applicants.</summary>
    public class Questionario
    {
        public int Id { get; set; }
        public string Titulo { get; set; }
        public string Descricao { get; set; }
        public bool PreInscricao { get; set; }
        /// <summary>
        /// Questions use the QPergunta type from the shared questionnaire library.
        /// </summary>
        public List<QPergunta> Perguntas { get; set; } = new List<QPergunta>();
    }

    /// <summary>The answers to a form: a new application, an edit or a sub-form's answers.</summary>
    public class RespostasCandidatura
    {
        public int IdCandidatura { get; set; }
        public int IdFormulario { get; set; }
        public int IdComunicacao { get; set; }
        public int AnoLetivoDestino { get; set; }
        public List<RespostaPergunta> Respostas { get; set; } = new List<RespostaPergunta>();
        public List<RespostaFicheiro> Ficheiros { get; set; } = new List<RespostaFicheiro>();
    }

    public class RespostaPergunta
    {
        public int Id { get; set; }
        /// <summary>
        /// Question ids are strings, unlike the numeric answer id.
        /// </summary>
        public string IdPergunta { get; set; }
        public string Valor { get; set; }
    }

    /// <summary>A file answer; IdFicheiro names the uploaded part that carries its content.</summary>
    public class RespostaFicheiro
    {
        public string IdPergunta { get; set; }
        public string IdFicheiro { get; set; }
        public string NomeFicheiro { get; set; }
        public byte[] FileContent { get; set; }
    }

    /// <summary>An application as lists show it.</summary>
    public class CandidaturaResumo
    {
        public int Id { get; set; }
        /// <summary>
        /// The tax number is held as an int.
        /// </summary>
        public int NIF { get; set; }
        public string Nome { get; set; }
        public string Email { get; set; }
        public int AnoLetivoDestino { get; set; }
        public EstadoCandidatura Estado { get; set; }
        public bool Validada { get; set; }
        /// <summary>
        /// Nullable, so an application with no grade or points keeps null rather than 0.
        /// </summary>
        public decimal? Nota { get; set; }
        public decimal? Pontuacao { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime? DataPreInscricao { get; set; }
        public int? NumeroRecibo { get; set; }
        /// <summary>
        /// The linked student record; null while there is none.
        /// </summary>
        public int? Fk_Aluno { get; set; }
        public bool Ativa { get; set; }
    }

    /// <summary>What the public form needs: the form and the years open to applications.</summary>
    public class DadosResponder
    {
        public Questionario Questionario { get; set; }
        /// <summary>
        /// Not initialised, so it stays null until it is set.
        /// </summary>
        public List<CandidaturaConfigAno> AnosLetivos { get; set; }
        public int IdCandidatura { get; set; }
        public int? IdFormulario { get; set; }
        public string Nome { get; set; }
        public bool Respondido { get; set; }
    }

    /// <summary>A form with an application's answers.</summary>
    public class QuestionarioComRespostas
    {
        public Questionario Questionario { get; set; }
        public List<RespostaPergunta> Respostas { get; set; } = new List<RespostaPergunta>();
        /// <summary>
        /// Stored files carry only an id and a name, with no content, unlike RespostaFicheiro.
        /// </summary>
        public List<RespostaFicheiroGuardado> Ficheiros { get; set; } = new List<RespostaFicheiroGuardado>();
    }

    public class RespostaFicheiroGuardado
    {
        public int Id { get; set; }
        public string IdPergunta { get; set; }
        public string NomeFicheiro { get; set; }
    }

    public class RespostaSimples
    {
        /// <summary>
        /// A flat answer, with the form, the question and the value all as text.
        /// </summary>
        public string Formulario { get; set; }
        public string Pergunta { get; set; }
        public string Valor { get; set; }
    }

    /// <summary>The settings: the school years open to applications, with their dates and fee.</summary>
    public class CandidaturasConfig
    {
        public List<CandidaturaConfigAno> AnosLetivos { get; set; } = new List<CandidaturaConfigAno>();
    }

    public class CandidaturaConfigAno
    {
        public int Fk_AnoLetivo { get; set; }
        public DateTime DataInicio { get; set; }
        public DateTime DataFim { get; set; }
        public decimal ValorPreInscricao { get; set; }
    }

    /// <summary>
    /// A request that changes the state of one application, named by IdCandidatura.
    /// </summary>
    public class AlterarEstadoModel
    {
        public int IdCandidatura { get; set; }
        public EstadoCandidatura Estado { get; set; }
        /// <summary>
        /// Free text that goes with the state change.
        /// </summary>
        public string Motivo { get; set; }
    }

    public class AlterarDataPreInscricaoModel
    {
        public int IdCandidatura { get; set; }
        /// <summary>
        /// Nullable, so the request can carry no date.
        /// </summary>
        public DateTime? Data { get; set; }
    }

    public class AlterarValidacaoModel
    {
        public int IdCandidatura { get; set; }
        public bool Validada { get; set; }
    }

    public class CandidaturaNotaModel
    {
        public int IdCandidatura { get; set; }
        /// <summary>
        /// Nullable, so the request can carry no grade.
        /// </summary>
        public decimal? Nota { get; set; }
    }

    /// <summary>A staff note on an application; Propria when the reader wrote it.</summary>
    public class CandidaturaObsModel
    {
        public int Id { get; set; }
        public int IdCandidatura { get; set; }
        public string Texto { get; set; }
        public string Utilizador { get; set; }
        public DateTime Data { get; set; }
        public bool Propria { get; set; }
    }

    public class CriarIdentModel
    {
        public int IdCandidatura { get; set; }
    }

    /// <summary>
    /// One entry in an application's history: when it happened, who did it and what was done.
    /// </summary>
    public class CandidaturaHistorico
    {
        public DateTime Data { get; set; }
        public string Utilizador { get; set; }
        public string Descricao { get; set; }
    }

    /// <summary>The points given to an application's answers; a missing one takes its option's points.</summary>
    public class QPontuacaoCandidatura
    {
        public int IdCandidatura { get; set; }
        public List<QPontuacaoPergunta> Pontuacoes { get; set; } = new List<QPontuacaoPergunta>();
    }

    public class QPontuacaoPergunta
    {
        /// <summary>
        /// Names the stored answer that the points are given to.
        /// </summary>
        public int IdResposta { get; set; }
        public string Formulario { get; set; }
        public string Pergunta { get; set; }
        public string Resposta { get; set; }
        public decimal? Pontuacao { get; set; }
    }

    /// <summary>The figures of the applications made up to a date.</summary>
    public class CandidaturasAnalise
    {
        /// <summary>
        /// Totals for the whole set; the three lists below break the same applications down by
        /// state, target year and day, and they start null.
        /// </summary>
        public int Total { get; set; }
        public int Validadas { get; set; }
        public int Pagas { get; set; }
        public int Convertidas { get; set; }
        public List<Contagem> PorEstado { get; set; }
        public List<Contagem> PorAnoLetivo { get; set; }
        public List<Contagem> PorDia { get; set; }
    }

    public class Contagem
    {
        /// <summary>
        /// A label with its count, used by every breakdown list.
        /// </summary>
        public string Nome { get; set; }
        public int Total { get; set; }
    }

    public class CandidaturaTemplateEmailModel
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public string Assunto { get; set; }
        public string Corpo { get; set; }
        public bool Oficial { get; set; }
    }

    /// <summary>A message to applicants; {Nome} and {Link} (to answer the form, if any) fill in per applicant.</summary>
    public class CandidaturaComunicarModel
    {
        public List<int> IdsCandidaturas { get; set; } = new List<int>();
        public string Assunto { get; set; }
        public string Corpo { get; set; }
        public int? IdFormulario { get; set; }
    }

    public class CandidaturaValidarEmailModel
    {
        public List<int> IdsCandidaturas { get; set; } = new List<int>();
    }

    /// <summary>
    /// Every filter is optional: the dates and the id are nullable, and Texto may be null.
    /// </summary>
    public class ComunicacaoPesquisa
    {
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
        public string Texto { get; set; }
        public int? IdCandidatura { get; set; }
    }

    public class ComunicacaoResumo
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public string Assunto { get; set; }
        public string Utilizador { get; set; }
        /// <summary>
        /// Counts for one message: its recipients, sends, failures and form replies.
        /// </summary>
        public int Destinatarios { get; set; }
        public int Enviados { get; set; }
        public int Erros { get; set; }
        public int Respondidos { get; set; }
    }

    public class FormularioSemResposta
    {
        /// <summary>
        /// A form sent in a message and not yet answered by one application.
        /// </summary>
        public int IdComunicacao { get; set; }
        public int IdCandidatura { get; set; }
        public string Nome { get; set; }
        public string Formulario { get; set; }
    }
}
