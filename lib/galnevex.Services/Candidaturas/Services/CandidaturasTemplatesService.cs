/*
 * Keeps the e-mail templates for applicants, split by the Oficial flag. GetAll lists one kind by
 * name, and there are reads by id, saves and deletes. Save requires a name and a subject. It
 * treats an Id above 0 as an update and otherwise inserts and takes the new row's id, then writes
 * a log line.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>The e-mail templates for applicants: the official ones and the school's own.</summary>
    public static class CandidaturasTemplatesService
    {
        /// <summary>
        /// Shared column list, so every read maps the same fields onto the model.
        /// </summary>
        const string Colunas = "Id, Nome, Assunto, Corpo, Oficial";

        public static Result<List<CandidaturaTemplateEmailModel>> GetAll(bool oficiais)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<CandidaturaTemplateEmailModel>>.FromOk(db.Query<CandidaturaTemplateEmailModel>(
                    "SELECT " + Colunas + " FROM CandidaturaTemplateEmail WHERE Oficial = @oficiais ORDER BY Nome", new { oficiais }).ToList());
            }
        }

        public static Result<CandidaturaTemplateEmailModel> GetById(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var template = db.Query<CandidaturaTemplateEmailModel>("SELECT " + Colunas + " FROM CandidaturaTemplateEmail WHERE Id = @id", new { id }).FirstOrDefault();
                return template == null ? Result<CandidaturaTemplateEmailModel>.FromError("Template não encontrado.") : Result<CandidaturaTemplateEmailModel>.FromOk(template);
            }
        }

        public static Result<int> Save(CandidaturaTemplateEmailModel model, string user, string ip)
        {
            // The body may be empty; only name and subject are required. A null model also fails
            // here, through the null-conditional.
            if (string.IsNullOrWhiteSpace(model?.Nome) || string.IsNullOrWhiteSpace(model.Assunto))
                return Result<int>.FromError("Indique o nome e o assunto do template.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                if (model.Id > 0)
                {
                    // Zero rows updated means no template has that id; the error returns before
                    // anything is logged.
                    if (db.Execute("UPDATE CandidaturaTemplateEmail SET Nome = @Nome, Assunto = @Assunto, Corpo = @Corpo, Oficial = @Oficial WHERE Id = @Id", model) == 0)
                        return Result<int>.FromError("Template não encontrado.");
                }
                else
                    model.Id = db.ExecuteScalar<int>("INSERT INTO CandidaturaTemplateEmail (Nome, Assunto, Corpo, Oficial) VALUES (@Nome, @Assunto, @Corpo, @Oficial); SELECT last_insert_rowid()", model);
            }
            new LogService(user, ip).SetLog("Candidaturas", "Template de email gravado: " + model.Nome);
            return Result<int>.FromOk(model.Id);
        }

        public static Result DeleteById(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Exactly one deleted row counts as success; an unknown id gives the not-found
                // error.
                return db.Execute("DELETE FROM CandidaturaTemplateEmail WHERE Id = @id", new { id }) == 1 ? Result.FromOk() : Result.FromError("Template não encontrado.");
            }
        }
    }
}
