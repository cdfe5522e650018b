/*
 * Data shapes of the daily record, filled from the database by Dapper and sent to clients as JSON.
 * A questionnaire lists the descriptors a set of classes answers. A record is one class's day,
 * with the answers grouped by student. Notices hang off a record and hold student enrolment ids
 * and files. The other types are the reduced views used by the class list, the guardians' pages
 * and the monthly chart.
 */
using InovarDal.QuestionariosCommonObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace galnevex.Services.RegistoDiario.Models
{
    /// <summary>The questions (descriptors) of the daily record of a year's classes.</summary>
    public class RegistoDiarioQuestionario
    {
        public string Id { get; set; }
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Ids of the classes linked to the questionnaire; the services refuse to link a class that
        /// another questionnaire already holds.
        /// </summary>
        public List<int> Turmas { get; set; } = new List<int>();
        /// <summary>
        /// Stored as one JSON column; each descriptor's Id is what
        /// RegistoDiarioResposta.IdDescritor points at.
        /// </summary>
        public List<QPergunta> Perguntas { get; set; } = new List<QPergunta>();
    }

    /// <summary>A class's record of a day: each student's answers; guardians see it once published.</summary>
    public class RegistoDiarioModel
    {
        public int Id { get; set; }
        public int IdTurma { get; set; }
        public DateTime Data { get; set; }
        /// <summary>
        /// The questionnaire in force when the record was first saved; later updates of the record
        /// keep it.
        /// </summary>
        public string IdQuestionario { get; set; }
        /// <summary>
        /// Guardians' queries only return records where this is true.
        /// </summary>
        public bool Publicado { get; set; }
        public string Resumo { get; set; }
        /// <summary>
        /// Depending on the loader, either only the students with answers or every active student
        /// of the class.
        /// </summary>
        public List<RegistoDiarioAluno> Alunos { get; set; } = new List<RegistoDiarioAluno>();
    }

    public class RegistoDiarioAluno
    {
        public int IdMatricula { get; set; }
        public string Nome { get; set; }
        public List<RegistoDiarioResposta> Respostas { get; set; } = new List<RegistoDiarioResposta>();
    }

    public class RegistoDiarioResposta
    {
        public int IdMatricula { get; set; }
        public string IdDescritor { get; set; }
        public string Valor { get; set; }
    }

    public class RegistoDiarioTurmaModel
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public bool Publicado { get; set; }
        public string Resumo { get; set; }
        /// <summary>
        /// Number of answer rows, one per student and descriptor, so 3 students answering 4
        /// descriptors give 12.
        /// </summary>
        public int Respostas { get; set; }
    }

    /// <summary>A notice of a daily record, for some of its students, with files.</summary>
    public class Cartaz
    {
        public int Id { get; set; }
        public int IdRegistoDiario { get; set; }
        public int IdProfessor { get; set; }
        public string Titulo { get; set; }
        public string Texto { get; set; }
        /// <summary>
        /// Enrolment ids (IdMatricula) of the students the notice is for.
        /// </summary>
        public List<int> Alunos { get; set; } = new List<int>();
        public List<CartazFicheiro> Ficheiros { get; set; } = new List<CartazFicheiro>();
    }

    /// <summary>A notice's file; FileUniqueId names the uploaded part that carries a new one.</summary>
    public class CartazFicheiro
    {
        public int Id { get; set; }
        public string FileUniqueId { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// The bytes are left out of JSON, so files travel apart from the notice and are read one
        /// at a time by id.
        /// </summary>
        [JsonIgnore]
        public byte[] Ficheiro { get; set; }
    }

    public class CartazSimples
    {
        public int Id { get; set; }
        public int IdRegistoDiario { get; set; }
        public DateTime Data { get; set; }
        public string Titulo { get; set; }
        /// <summary>
        /// Null when no teacher row matches the notice's teacher id, because the query uses a left
        /// join.
        /// </summary>
        public string Professor { get; set; }
    }

    public class AlunoCartaz
    {
        public int IdMatricula { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// True when the notice's student list contains this enrolment.
        /// </summary>
        public bool NoCartaz { get; set; }
    }

    /// <summary>A guardian's reaction to a published record.</summary>
    public class RegistoDiarioReacaoConsulta
    {
        public int IdRegistoDiario { get; set; }
        public int IdMatricula { get; set; }
        public int IdReacao { get; set; }
        public string Comentario { get; set; }
    }

    public class RegistoDiarioPublicado
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public string Resumo { get; set; }
        /// <summary>
        /// Null when this student's guardian has not reacted yet.
        /// </summary>
        public int? IdReacao { get; set; }
    }

    /// <summary>A published record as a student's guardian reads it.</summary>
    public class RegistoDiarioConsulta
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public string Resumo { get; set; }
        public string Aluno { get; set; }
        /// <summary>
        /// Each descriptor's text comes from the questionnaire, or falls back to the raw descriptor
        /// id when the text cannot be found.
        /// </summary>
        public List<RespostaConsulta> Respostas { get; set; } = new List<RespostaConsulta>();
        /// <summary>
        /// Only the notices of this record that include the student.
        /// </summary>
        public List<CartazSimples> Cartazes { get; set; } = new List<CartazSimples>();
        public int? IdReacao { get; set; }
        public string Comentario { get; set; }
    }

    public class RespostaConsulta
    {
        public string Descritor { get; set; }
        public string Valor { get; set; }
    }

    /// <summary>How often each answer of a descriptor was given.</summary>
    public class GraficoDescritor
    {
        public string Descritor { get; set; }
        /// <summary>
        /// Answer value mapped to how many times it was given; for example, answers "A", "A", "B"
        /// give A=2 and B=1.
        /// </summary>
        public Dictionary<string, int> Valores { get; set; }
    }
}
