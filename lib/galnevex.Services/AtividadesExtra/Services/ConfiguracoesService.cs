/*
 * Keeps a school year's registration settings in AtividadeExtraConfig, each term's minimum and
 * maximum of activities, and the days of a term without activities. Periodos and GravaPeriodos
 * take the caller's connection and transaction, so GetConfig and SaveConfig read or write the
 * settings and the terms as one unit. SaveConfig commits only when every term passes its check.
 * SaveExcecao checks each day against the term's bounds before replacing the stored list in a
 * transaction. Both save methods write to the log only after committing.
 */
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentOrmModel;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>The year's settings of the extracurricular activities and the days without activities.</summary>
    public static class ConfiguracoesService
    {
        /// <summary>The terms of the year that have a minimum and maximum of activities.</summary>
        internal static List<AtividadeExtraPercursoPeriodo> Periodos(IDbConnection db, int anoLetivo)
        {
            // Terms are tied to a year through OrganizacaoPeriodo and Organizacao, and come back
            // in order of the term's start.
            return db.Query<AtividadeExtraPercursoPeriodo>(@"SELECT p.Id, p.IdPeriodo, p.MinAtividades, p.MaxAtividades FROM AtividadeExtraPercursoPeriodo p
                JOIN OrganizacaoPeriodo op ON op.Id = p.IdPeriodo JOIN Organizacao o ON o.Id = op.IdOrganizacao WHERE o.AnoLetivo = @anoLetivo ORDER BY op.Inicio", new { anoLetivo }).ToList();
        }

        /// <summary>Each term's minimum and maximum, kept once per term.</summary>
        internal static Result GravaPeriodos(IDbConnection db, IDbTransaction transaction, List<AtividadeExtraPercursoPeriodo> periodos)
        {
            // A null list writes nothing and succeeds.
            foreach (var periodo in periodos ?? new List<AtividadeExtraPercursoPeriodo>())
            {
                // Example: min 2 and max 1 fails, while min 0 and max 0 passes; a negative minimum
                // fails with the same message. Returning here leaves the terms already written in
                // the caller's uncommitted transaction.
                if (periodo.MinAtividades < 0 || periodo.MaxAtividades < periodo.MinAtividades)
                    return Result.FromError("O máximo de atividades não pode ser inferior ao mínimo.");
                // Deleting then inserting, keyed on IdPeriodo, keeps one row per term. The new row
                // gets a new Id, so any Id on the passed object is not kept.
                db.Execute(@"DELETE FROM AtividadeExtraPercursoPeriodo WHERE IdPeriodo = @IdPeriodo;
                    INSERT INTO AtividadeExtraPercursoPeriodo (IdPeriodo, MinAtividades, MaxAtividades) VALUES (@IdPeriodo, @MinAtividades, @MaxAtividades)", periodo, transaction);
            }
            return Result.FromOk();
        }

        public static Result<AtividadeExtraConfigGeralModel> GetConfig(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A year with no settings row still gets a model holding only AnoLetivo, with the
                // rest left at the model's defaults.
                var config = db.QueryFirstOrDefault<AtividadeExtraConfigGeralModel>(
                    "SELECT AnoLetivo, InscricoesInicio, InscricoesFim, MaxAtividadesPorAluno FROM AtividadeExtraConfig WHERE AnoLetivo = @anoLetivo", new { anoLetivo })
                    ?? new AtividadeExtraConfigGeralModel { AnoLetivo = anoLetivo };
                // Terms are read whether or not a settings row exists.
                config.Periodos = Periodos(db, anoLetivo);
                return Result<AtividadeExtraConfigGeralModel>.FromOk(config);
            }
        }

        public static Result SaveConfig(AtividadeExtraConfigGeralModel config, string userName, string ip)
        {
            if (config == null || config.AnoLetivo <= 0)
                return Result.FromError("");
            // With nullable dates, the comparison is false when either date is null, so an
            // open-ended range passes.
            if (config.InscricoesInicio > config.InscricoesFim)
                return Result.FromError("O fim das inscrições não pode ser anterior ao início.");

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // SQLite's INSERT OR REPLACE replaces a row that clashes on a unique key instead
                // of failing.
                db.Execute(@"INSERT OR REPLACE INTO AtividadeExtraConfig (AnoLetivo, InscricoesInicio, InscricoesFim, MaxAtividadesPorAluno)
                    VALUES (@AnoLetivo, @InscricoesInicio, @InscricoesFim, @MaxAtividadesPorAluno)", config, transaction);
                // A failing term returns before Commit, so the settings row written above is not
                // committed either.
                var periodos = GravaPeriodos(db, transaction, config.Periodos);
                if (!periodos.Ok)
                    return periodos;
                transaction.Commit();
            }
            // Logged only once the transaction has been committed.
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", "Configurações gravadas: " + config.AnoLetivo);
            return Result.FromOk();
        }

        /// <summary>Drops a term's minimum and maximum (the term then takes the defaults).</summary>
        public static Result RemoverPeriodo(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Deletes by the row's own Id, not by IdPeriodo; when no row is deleted it returns
                // an error with an empty message.
                return db.Execute("DELETE FROM AtividadeExtraPercursoPeriodo WHERE Id = @id", new { id }) > 0 ? Result.FromOk() : Result.FromError("");
            }
        }

        public static Result<AtividadeExtraPeriodoExcecaoModel> GetExcecao(int idPeriodo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Always Ok: a term with no days gives an empty list alongside the requested
                // IdPeriodo.
                return Result<AtividadeExtraPeriodoExcecaoModel>.FromOk(new AtividadeExtraPeriodoExcecaoModel
                {
                    IdPeriodo = idPeriodo,
                    Excecoes = db.Query<AtividadeExtraExcecao>("SELECT Data, Motivo FROM AtividadeExtraExcecao WHERE IdPeriodo = @idPeriodo ORDER BY Data", new { idPeriodo }).ToList()
                });
            }
        }

        /// <summary>Replaces the term's days without activities; each must lie inside the term.</summary>
        public static Result SaveExcecao(AtividadeExtraPeriodoExcecaoModel model, string userName, string ip)
        {
            if (model == null)
                return Result.FromError("");

            using (var db = Connections.Open("InovarGlobal"))
            {
                // The term's bounds are read as a dynamic row, before any transaction opens; an
                // unknown IdPeriodo fails before anything is written.
                var periodo = db.QueryFirstOrDefault("SELECT Inicio, Fim FROM OrganizacaoPeriodo WHERE Id = @IdPeriodo", model);
                if (periodo == null)
                    return Result.FromError("");
                var excecoes = model.Excecoes ?? new List<AtividadeExtraExcecao>();
                // Compared by date only and inclusive at both ends, so a day equal to the term's
                // first or last day is accepted. One day outside rejects the whole list.
                if (excecoes.Any(e => e.Data.Date < ((System.DateTime)periodo.Inicio).Date || e.Data.Date > ((System.DateTime)periodo.Fim).Date))
                    return Result.FromError("As exceções têm de estar dentro do período.");

                using (var transaction = db.BeginTransaction())
                {
                    // Replaces the whole list, so an empty or null Excecoes clears every day of
                    // the term. Dates are stored without their time part, matching the check
                    // above.
                    db.Execute("DELETE FROM AtividadeExtraExcecao WHERE IdPeriodo = @IdPeriodo", model, transaction);
                    db.Execute("INSERT INTO AtividadeExtraExcecao (IdPeriodo, Data, Motivo) VALUES (@IdPeriodo, @Data, @Motivo)",
                        excecoes.Select(e => new { model.IdPeriodo, Data = e.Data.Date, e.Motivo }), transaction);
                    transaction.Commit();
                }
            }
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", "Exceções do período gravadas: " + model.IdPeriodo);
            return Result.FromOk();
        }

        public static Result<int> ImportarAtividadesAnoAnterior(List<AtividadeToImport> atividades, string userName, string ip)
        {
            // Forwards to ImportacoesService and returns its result unchanged.
            return ImportacoesService.ImportarAtividadesAnoAnterior(atividades, userName, ip);
        }
    }
}
