/*
 * Reads and saves a class's observations, one per assessment period. GetObservacoes lists the
 * configured periods and returns one observation per period: from per-period records when the
 * period configuration reports a config, otherwise from a positional list. Periods with no stored
 * text get an empty entry. Save picks its storage from the school year's semester setting. That is
 * a different check from the one GetObservacoes uses. It writes either three positional texts or
 * one record per observation, each stamped with user and IP.
 */
using galnevex.API.Models.Turmas;
using galnevex.Services.Responses;
using InovarDal.AlunosOrmModel;
using InovarDal.DALENSINOBASICO;
using InovarDal.DataAcessFactorys;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using InovarServices.Semestres;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.Turmas
{
    public class ObservacoesService
    {
        /// <summary>
        /// A zero year or class id returns an error result with no data access; otherwise the
        /// result is always Ok, even when the list is empty.
        /// </summary>
        public static Result<List<ObservacaoTurma>> GetObservacoes(int anoLetivo, int idTurma)
        {
            if (anoLetivo == 0 || idTurma == 0)  
            {
                return Result<List<ObservacaoTurma>>.FromError();
            }
            var configuracao = new MomentosDeAvaliacaoHelper(idTurma, AppItem.IDENSINO, true);
            // Both branches read this period list, so its Id and Designacao fill IdMomento and
            // Momento whichever storage holds the text.
            var listaPeriodos = configuracao.GetAllMomentosParaMenu().momentos;
            List<ObservacaoTurma> result = new List<ObservacaoTurma>();
            if (configuracao.HasConfig)
            {
                 // A stored observation whose period is not among the configured periods is
                 // listed without a period name.
                 result = ObsTurmaMomentoFactory.GetByTurma(idTurma).Select(x => new ObservacaoTurma {
                    IdObservacao = x.Id,
                    IdTurma = x.IdTurma,
                    IdMomento = x.IdMomento,
                    Momento = listaPeriodos.Find(p => p.Id == x.IdMomento)?.Designacao,
                    Observacao = x.Observacao
                }).ToList();
                // Adds a blank entry for each configured period that has no stored record, so the
                // caller gets at least one row per period; such entries keep IdObservacao at its
                // default.
                foreach (var item in listaPeriodos)
                {
                    if(!result.Any(x => x.IdMomento == item.Id))
                    {
                        var toAdd = new ObservacaoTurma();
                        toAdd.IdMomento = item.Id;
                        toAdd.IdTurma = idTurma;
                        toAdd.Momento = item.Designacao;
                        toAdd.Observacao = "";
                        result.Add(toAdd);
                    }
                }
            }
            else
            {
                TurmaServiceNovoLayout services = new TurmaServiceNovoLayout();
                var listaObs = services.DaListaObservacoesTurma(idTurma);
                // Without a config the stored observations are a positional list: period Id 1
                // reads listaObs[0], Id 3 reads listaObs[2], so period ids are assumed to start at
                // 1 and be contiguous.
                foreach (var item in listaPeriodos)
                {
                    var obs = new ObservacaoTurma();
                    obs.IdMomento = item.Id;
                    obs.IdTurma = idTurma;
                    obs.Momento = item.Designacao;
                    obs.Observacao = listaObs[item.Id - 1];
                    result.Add(obs);
                }
            }
            return Result<List<ObservacaoTurma>>.FromOk(result);
        }

        /// <summary>
        /// A null or empty list returns an error before any lookup; the school year and class id
        /// are taken only from the first item, so every item is expected to share them.
        /// </summary>
        public static Result Save(List<ObservacaoTurma> obs, string user, string ip)
        {
            if(obs == null || !obs.Any())
            {
                return Result.FromError();
            }
            // The combined user/IP string is built once and used only in the semester branch,
            // where every saved record carries it.
            string userAndIp = UtilService.BuildBySubSonic(user, ip, 250);

            var usaSemestres = MomentosAvaliacaoHelper.VerificaConfiguracaoUsaSemestres(obs.FirstOrDefault().AnoLetivo);
            var idTurma = obs.FirstOrDefault().IdTurma;
            try
            {
                if (!usaSemestres)
                {
                    TurmaServiceNovoLayout services = new TurmaServiceNovoLayout();
                    // Positional storage takes exactly the first three texts in list order, so the
                    // caller must send at least three items ordered by period; with fewer, the
                    // index throws and the catch below turns it into an error result.
                    services.GravaObservacoesTurma(idTurma, obs[0].Observacao, obs[1].Observacao, obs[2].Observacao);
                    return Result.FromOk("");
                }
                else
                {
                    var helper = new MomentosDeAvaliacaoHelper(idTurma);
                    MomentosDeAvaliacaoHelper.Momento momentos = helper.GetAllMomentosParaMenu();
                    ObsTurmaMomentoFactory.Save(obs.Select(x =>
                    {
                        var o = new ObsTurmaMomento();
                        o.Id = x.IdObservacao;
                        o.IdMomento = x.IdMomento;
                        o.IdTurma = x.IdTurma;
                        o.Observacao = x.Observacao;
                        // Momento is null for an observation whose IdMomento is not among the
                        // class's periods.
                        o.Momento = momentos.momentos.FirstOrDefault(f => f.Id == x.IdMomento);
                        o.User = userAndIp;
                        return o;
                    }).ToList());
                    return Result.FromOk("");
                }
            }
            catch
            {
                // Any exception from either storage path becomes this fixed error message, and the
                // exception itself is discarded.
                return Result.FromError("Não foi possível gravar os dados.");
            }

        }
    }
}
