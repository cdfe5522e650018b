/*
 * Reads and writes the daily-record questionnaires in the global database. Each questionnaire
 * keeps its descriptors as a JSON column and its classes in a separate link table. Ler is the
 * shared reader that the other services also call with their own filter. Creation or renaming must
 * happen before SavePerguntas, because SavePerguntas only updates an existing row. Deleting a
 * questionnaire is refused while any daily record points at it.
 */
using Dapper;
using galnevex.Services.Models;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.QuestionariosCommonObjects;
using InovarServices.EnsinoBasico;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.RegistoDiario.Services
{
    /// <summary>The daily record's questionnaires: one per class and year, its descriptors as JSON.</summary>
    public static class QuestionarioService
    {
        /// <summary>
        /// Raw row shape: Perguntas is still the JSON text here, before it is deserialized.
        /// </summary>
        class Linha
        {
            public string Id { get; set; }
            public int AnoLetivo { get; set; }
            public string Nome { get; set; }
            public string Perguntas { get; set; }
        }

        /// <summary>
        /// The where fragment and its parameters come from the callers in these services. Rows come
        /// back ordered by name. Each one then runs a second query for its class ids, so n
        /// questionnaires cost n+1 queries on the same connection.
        /// </summary>
        internal static List<RegistoDiarioQuestionario> Ler(IDbConnection db, string where, object param)
        {
            return db.Query<Linha>("SELECT Id, AnoLetivo, Nome, Perguntas FROM RegistoDiarioQuestionario q WHERE " + where + " ORDER BY Nome", param)
                .Select(l => new RegistoDiarioQuestionario
                {
                    Id = l.Id, AnoLetivo = l.AnoLetivo, Nome = l.Nome,
                    Perguntas = JsonConvert.DeserializeObject<List<QPergunta>>(l.Perguntas),
                    Turmas = db.Query<int>("SELECT IdTurma FROM RegistoDiarioQuestionarioTurma WHERE IdQuestionario = @Id ORDER BY IdTurma", new { l.Id }).ToList()
                }).ToList();
        }

        public static Result<List<RegistoDiarioQuestionario>> GetAllQuestionarios(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<RegistoDiarioQuestionario>>.FromOk(Ler(db, "AnoLetivo = @anoLetivo", new { anoLetivo }));
            }
        }

        /// <summary>
        /// Looks a questionnaire up by its string id. A missing id yields an error Result instead
        /// of null.
        /// </summary>
        public static Result<RegistoDiarioQuestionario> GetQuestionarioById(string idConfiguracao)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var questionario = Ler(db, "Id = @idConfiguracao", new { idConfiguracao }).FirstOrDefault();
                return questionario == null ? Result<RegistoDiarioQuestionario>.FromError("Questionário não encontrado.") : Result<RegistoDiarioQuestionario>.FromOk(questionario);
            }
        }

        /// <summary>
        /// Lists school years from AnoLectivoService, pairing each year number with its display
        /// text.
        /// </summary>
        public static Result<List<NamedItem<int>>> GetAnos()
        {
            return Result<List<NamedItem<int>>>.FromOk(new AnoLectivoService().DaListaAnosLectivos(1).Select(a => new NamedItem<int>(a.Ano, a.AnoLectivoX)).ToList());
        }

        /// <summary>Deletes a questionnaire no record uses.</summary>
        public static Result Delete(string idConfiguracao)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Answers hang off records, so a questionnaire that any record uses cannot be
                // removed.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM RegistoDiario WHERE IdQuestionario = @idConfiguracao", new { idConfiguracao }) > 0)
                    return Result.FromError("O questionário tem registos diários.");
                // Class links are cleared before the questionnaire row. When the id is unknown,
                // this deletes nothing and the next statement reports not found.
                db.Execute("DELETE FROM RegistoDiarioQuestionarioTurma WHERE IdQuestionario = @idConfiguracao", new { idConfiguracao });
                return db.Execute("DELETE FROM RegistoDiarioQuestionario WHERE Id = @idConfiguracao", new { idConfiguracao }) == 1
                    ? Result.FromOk() : Result.FromError("Questionário não encontrado.");
            }
        }

        /// <summary>
        /// True when some record of this questionnaire holds an answer to the descriptor. Callers
        /// can use it before removing or changing that descriptor.
        /// </summary>
        public static bool PerguntaTemRespostas(string idConfiguracao, string idDescritor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>(@"SELECT COUNT(*) FROM RegistoDiarioResposta r JOIN RegistoDiario d ON d.Id = r.IdRegistoDiario
                    WHERE d.IdQuestionario = @idConfiguracao AND r.IdDescritor = @idDescritor", new { idConfiguracao, idDescritor }) > 0;
            }
        }

        /// <summary>Creates or renames a questionnaire and sets its classes; a class has one questionnaire.</summary>
        public static Result<string> CreateOrEdit(RegistoDiarioQuestionario model, int anoLetivo, string user, string ip)
        {
            if (string.IsNullOrWhiteSpace(model?.Nome)) return Result<string>.FromError("Indique o nome do questionário.");
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // An empty Id means creation. New ids are 32 hex characters with no dashes (GUID
                // format "N").
                var novo = string.IsNullOrEmpty(model.Id);
                var id = novo ? Guid.NewGuid().ToString("N") : model.Id;
                // Excludes the questionnaire's own links so that re-saving it does not clash with
                // itself. For a new one, any existing link to these classes counts. For example,
                // Turmas [5, 7] with class 7 already linked elsewhere gives the error. Returning
                // here without Commit leaves the transaction to be rolled back on dispose.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM RegistoDiarioQuestionarioTurma WHERE IdTurma IN @Turmas AND IdQuestionario <> @id", new { model.Turmas, id }, transaction) > 0)
                    return Result<string>.FromError("Uma das turmas já tem questionário.");
                if (novo)
                    db.Execute("INSERT INTO RegistoDiarioQuestionario (Id, AnoLetivo, Nome) VALUES (@id, @anoLetivo, @Nome)", new { id, anoLetivo, model.Nome }, transaction);
                else if (db.Execute("UPDATE RegistoDiarioQuestionario SET Nome = @Nome, AnoLetivo = @anoLetivo WHERE Id = @id", new { id, anoLetivo, model.Nome }, transaction) == 0)
                    return Result<string>.FromError("Questionário não encontrado.");
                // The class set is replaced wholesale: old links are removed, then one insert runs
                // per class in Turmas. With no classes, Dapper runs no insert and the
                // questionnaire ends up unlinked.
                db.Execute("DELETE FROM RegistoDiarioQuestionarioTurma WHERE IdQuestionario = @id", new { id }, transaction);
                db.Execute("INSERT INTO RegistoDiarioQuestionarioTurma (IdQuestionario, IdTurma) VALUES (@id, @idTurma)", model.Turmas.Select(idTurma => new { id, idTurma }), transaction);
                transaction.Commit();
                // The log is written only after the commit succeeds.
                new LogService(user, ip).SetLog("RegistoDiario", "Questionário " + model.Nome + (novo ? " criado." : " alterado."));
                return Result<string>.FromOk(id);
            }
        }

        /// <summary>Saves the questionnaire's descriptors (new ones get an id).</summary>
        public static Result SavePerguntas(RegistoDiarioQuestionario model, string user, string ip)
        {
            // Descriptors without an id get a fresh one here. This changes the caller's objects,
            // so the caller sees the new ids after the call.
            foreach (var pergunta in model.Perguntas.Where(p => string.IsNullOrWhiteSpace(p.Id)))
                pergunta.Id = Guid.NewGuid().ToString("N");
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The whole list replaces the stored JSON, so descriptors left out of
                // model.Perguntas are dropped. Zero rows updated means the questionnaire does not
                // exist.
                if (db.Execute("UPDATE RegistoDiarioQuestionario SET Perguntas = @perguntas WHERE Id = @Id", new { model.Id, perguntas = JsonConvert.SerializeObject(model.Perguntas) }) == 0)
                    return Result.FromError("Questionário não encontrado.");
            }
            new LogService(user, ip).SetLog("RegistoDiario", "Perguntas do questionário " + model.Id + " gravadas.");
            return Result.FromOk();
        }
    }
}
