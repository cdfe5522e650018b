/*
 * Stores the application forms, each as a row whose questions are a JSON list. Ler reads and
 * deserialises one row, and LerPreInscricao finds the live pre-registration form. The public
 * readers add the system questions whose answers become the application's fields. TrySave gives
 * new questions ids, refuses duplicates and writes the JSON, sending a pre-registration save to
 * the existing form; TryDelete only flags a sub-form as deleted.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.QuestionariosCommonObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>The application forms: the pre-registration form and the sub-forms, their questions as JSON.</summary>
    public static class FormulariosService
    {
        /// <summary>The questions whose answers fill the application's own fields.</summary>
        public static List<QPergunta> PerguntasSistema => new List<QPergunta>
        {
            new QPergunta { Id = "nome", Texto = "Nome do aluno", Tipo = "Texto", Obrigatoria = true, Sistema = true },
            new QPergunta { Id = "nif", Texto = "NIF do aluno", Tipo = "Numero", Obrigatoria = true, Sistema = true },
            new QPergunta { Id = "datanascimento", Texto = "Data de nascimento", Tipo = "Data", Obrigatoria = true, Sistema = true },
            new QPergunta { Id = "email", Texto = "Email do encarregado de educação", Tipo = "Texto", Obrigatoria = true, Sistema = true },
            new QPergunta { Id = "nifencarregado", Texto = "NIF do encarregado de educação", Tipo = "Numero", Obrigatoria = false, Sistema = true }
        };

        /// <summary>The form's questions after the system questions it lacks.</summary>
        internal static List<QPergunta> ComPerguntasSistema(Questionario questionario)
        {
            // A form question with a system id takes that system question's place. For a form with
            // "nif" and "q1", the result is nome, datanascimento, email, nifencarregado, then nif
            // and q1.
            return PerguntasSistema.Where(s => questionario.Perguntas.All(p => p.Id != s.Id)).Concat(questionario.Perguntas).ToList();
        }

        /// <summary>
        /// One table row, with Perguntas holding the questions as JSON text.
        /// </summary>
        class LinhaFormulario
        {
            public int Id { get; set; }
            public string Titulo { get; set; }
            public string Descricao { get; set; }
            public bool PreInscricao { get; set; }
            public string Perguntas { get; set; }

            public Questionario ToQuestionario() => new Questionario
            {
                Id = Id, Titulo = Titulo, Descricao = Descricao, PreInscricao = PreInscricao,
                Perguntas = JsonConvert.DeserializeObject<List<QPergunta>>(Perguntas ?? "[]")
            };
        }

        internal static Questionario Ler(IDbConnection db, int id, bool comApagados = false)
        {
            // Deleted forms are read only when comApagados is true; an unknown id gives null.
            return db.Query<LinhaFormulario>("SELECT Id, Titulo, Descricao, PreInscricao, Perguntas FROM CandidaturaFormulario WHERE Id = @id AND (Apagado = 0 OR @comApagados)",
                new { id, comApagados }).FirstOrDefault()?.ToQuestionario();
        }

        internal static Questionario LerPreInscricao(IDbConnection db)
        {
            // Null when no live pre-registration form exists, which callers report as an error.
            var id = db.ExecuteScalar<int?>("SELECT Id FROM CandidaturaFormulario WHERE PreInscricao = 1 AND Apagado = 0");
            return id == null ? null : Ler(db, id.Value);
        }

        /// <summary>The pre-registration form, with the system questions it lacks first; only its required questions when asked.</summary>
        public static Result<Questionario> GetPreInscricao(bool comPerguntasSistema, bool apenasObrigatorias)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var questionario = LerPreInscricao(db);
                if (questionario == null) return Result<Questionario>.FromError("Não existe formulário de pré-inscrição.");
                if (comPerguntasSistema)
                    questionario.Perguntas = ComPerguntasSistema(questionario);
                if (apenasObrigatorias)
                    questionario.Perguntas.RemoveAll(p => !p.Obrigatoria);
                return Result<Questionario>.FromOk(questionario);
            }
        }

        public static Result<Questionario> GetById(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var questionario = Ler(db, id);
                return questionario == null ? Result<Questionario>.FromError("Formulário não encontrado.") : Result<Questionario>.FromOk(questionario);
            }
        }

        public static Result<DadosResponder> GetDadosParaResponderPreInscricao()
        {
            var questionario = GetPreInscricao(true, false);
            if (!questionario.Ok) return Result<DadosResponder>.FromError(questionario.Message);
            var anos = CandidaturasConfigService.AnosAbertos(DateTime.Today);
            // With no year open, the form is not offered.
            if (!anos.Any()) return Result<DadosResponder>.FromError("As candidaturas não estão abertas.");
            return Result<DadosResponder>.FromOk(new DadosResponder { Questionario = questionario.Value, AnosLetivos = anos });
        }

        /// <summary>The sub-form a communication asked an applicant to answer (the id is the applicant's copy of it).</summary>
        public static Result<DadosResponder> GetDadosParaResponderByComunicacao(int idComunicacao)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only a recipient on an active application yields a row; IdFormulario is null
                // when the communication sent no form.
                var dados = db.Query<DadosResponder>(@"SELECT d.Fk_Candidatura AS IdCandidatura, c.Nome, d.Respondido, m.Fk_Formulario AS IdFormulario
                    FROM CandidaturaComunicacaoDestinatario d JOIN CandidaturaComunicacao m ON m.Id = d.Fk_Comunicacao
                    JOIN Candidatura c ON c.Id = d.Fk_Candidatura WHERE d.Id = @idComunicacao AND c.Ativa = 1", new { idComunicacao }).FirstOrDefault();
                // Ler skips deleted forms, so a sub-form deleted after sending can no longer be
                // answered.
                if (dados?.IdFormulario != null) dados.Questionario = Ler(db, dados.IdFormulario.Value);
                // No row, no form on the communication and a deleted form all end in this same
                // error.
                if (dados?.Questionario == null) return Result<DadosResponder>.FromError("Não há formulário a responder.");
                return Result<DadosResponder>.FromOk(dados);
            }
        }

        public static Result<List<QPergunta>> GetPerguntasSistema()
        {
            // The property builds a fresh list on each call.
            return Result<List<QPergunta>>.FromOk(PerguntasSistema);
        }

        public static Result<List<QPergunta>> GetPerguntasByFormulario(int idFormulario)
        {
            var questionario = GetById(idFormulario);
            return questionario.Ok ? Result<List<QPergunta>>.FromOk(questionario.Value.Perguntas) : Result<List<QPergunta>>.FromError(questionario.Message);
        }

        /// <summary>Saves a form; there is one pre-registration form, so saving one replaces it.</summary>
        public static Result<Questionario> TrySave(Questionario questionario)
        {
            if (string.IsNullOrWhiteSpace(questionario?.Titulo)) return Result<Questionario>.FromError("Indique o título do formulário.");
            // Questions without an id get a new GUID as 32 hex digits, so in practice only ids
            // supplied by the caller can clash.
            foreach (var pergunta in questionario.Perguntas.Where(p => string.IsNullOrWhiteSpace(p.Id)))
                pergunta.Id = Guid.NewGuid().ToString("N");
            // Runs after ids are assigned, so two questions given the same id fail here.
            if (questionario.Perguntas.GroupBy(p => p.Id).Any(g => g.Count() > 1))
                return Result<Questionario>.FromError("Há perguntas repetidas no formulário.");

            using (var db = Connections.Open("InovarGlobal"))
            {
                if (questionario.PreInscricao)
                    questionario.Id = db.ExecuteScalar<int?>("SELECT Id FROM CandidaturaFormulario WHERE PreInscricao = 1 AND Apagado = 0") ?? questionario.Id;
                var linha = new { questionario.Id, questionario.Titulo, questionario.Descricao, questionario.PreInscricao, Perguntas = JsonConvert.SerializeObject(questionario.Perguntas) };
                // An id above 0 updates that row; otherwise a new row is inserted and its id is
                // set on the model.
                if (questionario.Id > 0)
                    db.Execute("UPDATE CandidaturaFormulario SET Titulo = @Titulo, Descricao = @Descricao, PreInscricao = @PreInscricao, Perguntas = @Perguntas WHERE Id = @Id", linha);
                else
                    questionario.Id = db.ExecuteScalar<int>(@"INSERT INTO CandidaturaFormulario (Titulo, Descricao, PreInscricao, Perguntas)
                        VALUES (@Titulo, @Descricao, @PreInscricao, @Perguntas); SELECT last_insert_rowid()", linha);
                return Result<Questionario>.FromOk(questionario);
            }
        }

        public static List<QuestionarioSimples> GetAllSubFormulariosSimples()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<QuestionarioSimples>("SELECT Id, Titulo FROM CandidaturaFormulario WHERE PreInscricao = 0 AND Apagado = 0 ORDER BY Titulo").ToList();
            }
        }

        /// <summary>Deletes a sub-form; its answers stay with the applications.</summary>
        public static Result TryDelete(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only a live sub-form matches; a pre-registration or already deleted form updates
                // 0 rows and gives the error. Only a flag changes, so answers stay.
                return db.Execute("UPDATE CandidaturaFormulario SET Apagado = 1 WHERE Id = @id AND PreInscricao = 0 AND Apagado = 0", new { id }) == 1
                    ? Result.FromOk() : Result.FromError("O formulário não existe ou é o de pré-inscrição.");
            }
        }

        public static Result<bool> PerguntaTemRespostas(int idFormulario, string idPergunta)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // True when any stored answer exists for that question on that form, file answers
                // included.
                return Result<bool>.FromOk(db.ExecuteScalar<int>("SELECT COUNT(*) FROM CandidaturaResposta WHERE Fk_Formulario = @idFormulario AND IdPergunta = @idPergunta",
                    new { idFormulario, idPergunta }) > 0);
            }
        }
    }
}
