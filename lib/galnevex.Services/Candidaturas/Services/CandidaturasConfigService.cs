/*
 * Keeps the per-year application settings in CandidaturasConfigAno: opening date, closing date and
 * pre-registration fee. SaveConfig checks the whole list, replaces the table inside one
 * transaction and then logs a summary. The internal helpers reread the table through GetConfig on
 * every call.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>The school years open to applications: their dates and pre-registration fee.</summary>
    public static class CandidaturasConfigService
    {
        public static Result<CandidaturasConfig> GetConfig()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<CandidaturasConfig>.FromOk(new CandidaturasConfig
                {
                    AnosLetivos = db.Query<CandidaturaConfigAno>("SELECT Fk_AnoLetivo, DataInicio, DataFim, ValorPreInscricao FROM CandidaturasConfigAno ORDER BY Fk_AnoLetivo").ToList()
                });
            }
        }

        public static Result SaveConfig(CandidaturasConfig model, string user, string ip)
        {
            // A null model or list is refused before the table is touched.
            if (model?.AnosLetivos == null) return Result.FromError("Sem configuração.");
            // An end before its start or a negative fee rejects the whole list; equal dates give a
            // one-day period.
            if (model.AnosLetivos.Any(a => a.DataFim < a.DataInicio || a.ValorPreInscricao < 0))
                return Result.FromError("As datas ou o valor de um ano letivo não são válidos.");
            // Each school year may appear only once.
            if (model.AnosLetivos.GroupBy(a => a.Fk_AnoLetivo).Any(g => g.Count() > 1))
                return Result.FromError("Há anos letivos repetidos.");

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Deleting and inserting in one transaction means an empty list clears every
                // setting, and a failure before Commit keeps the old ones.
                db.Execute("DELETE FROM CandidaturasConfigAno", transaction: transaction);
                // Dapper runs the insert once for each element of the list.
                db.Execute("INSERT INTO CandidaturasConfigAno (Fk_AnoLetivo, DataInicio, DataFim, ValorPreInscricao) VALUES (@Fk_AnoLetivo, @DataInicio, @DataFim, @ValorPreInscricao)",
                    model.AnosLetivos, transaction);
                transaction.Commit();
            }
            // The log entry is written only after the commit.
            new LogService(user, ip).SetLog("Candidaturas", "Configuração das candidaturas: " + string.Join(", ", model.AnosLetivos.Select(a => $"{a.Fk_AnoLetivo} {a.DataInicio:d}-{a.DataFim:d}")));
            return Result.FromOk();
        }

        public static Result<List<NamedItem<int>>> GetAllAnos()
        {
            return Result<List<NamedItem<int>>>.FromOk(new AnoLectivoService().DaListaAnosLectivos(1).Select(a => new NamedItem<int>(a.Ano, a.AnoLectivoX)).ToList());
        }

        /// <summary>The years whose application period holds the day.</summary>
        internal static List<CandidaturaConfigAno> AnosAbertos(DateTime dia)
        {
            // Both ends are inclusive and use the date part of the stored bounds.
            return GetConfig().Value.AnosLetivos.Where(a => a.DataInicio.Date <= dia && dia <= a.DataFim.Date).ToList();
        }

        internal static decimal ValorPreInscricao(int anoLetivo)
        {
            // A year with no configuration row gives a fee of 0.
            return GetConfig().Value.AnosLetivos.FirstOrDefault(a => a.Fk_AnoLetivo == anoLetivo)?.ValorPreInscricao ?? 0;
        }
    }
}
