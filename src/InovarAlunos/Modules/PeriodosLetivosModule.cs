/*
 * Lists the evaluation periods of a school year, choosing semesters or periods according to that
 * year's configuration. Each entry is enriched with minimum and maximum activity counts read from
 * AtividadeExtraPercursoPeriodo, falling back to 1 and 2 when a period has no stored row. The
 * handler returns the Result object itself rather than going through Negotiate as the other
 * modules do.
 */
using InovarDal;
using InovarDal.IdentOrmModel;
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.Models;
using galnevex.Services.Responses;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.Semestres;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.InovarAlunos.Modules
{
    public class PeriodosLetivosModule : SecuredModule
    {
        public PeriodosLetivosModule() : base(EndPointsManager.PeriodosLetivos)
        {
            Get["{anoLetivo:int}"] = r =>
            {
                return GetPeriodosLetivos(r.anoLetivo);
            };

        }

        private Result<List<PeriodoLetivoModel>> GetPeriodosLetivos(int anoletivo)
        {
            // Read once and reused both to choose what to fetch and to set IsSemestres on every
            // entry.
            bool usaSemestres = MomentosAvaliacaoHelper.VerificaConfiguracaoUsaSemestres(anoletivo);

            var periodos = MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(anoletivo, usaSemestres);

            List<PeriodoLetivoModel> lstPeriodos = periodos.Select(x => new PeriodoLetivoModel()
            {
                IdPeriodo         = x.Id,
                Ativo             = x.Ativo,
                Abreviatura       = x.DesignacaoCurta,
                Descricao         = x.Designacao,
                Inicio            = x.Inicio,
                Fim               = x.Fim,
                IsSemestres       = usaSemestres,
                MinAtividades     = GetMinMax(x.Id).MinAtividades,
                MaxAtividades     = GetMinMax(x.Id).MaxAtividades
            }).ToList();

            return Result<List<PeriodoLetivoModel>>.FromOk(lstPeriodos);

        }

        /// <summary>
        /// Returns the first stored row whose IdPeriodo matches; with none, it builds an unsaved
        /// default. Example: period 7 with no row yields Id 7, MinAtividades 1, MaxAtividades 2, so
        /// Id holds the period id rather than a row id.
        /// </summary>
        public static AtividadeExtraPercursoPeriodo GetMinMax(int idPeriodo)
        {
            AtividadeExtraPercursoPeriodo periodo = IdentDataConnection.DBFactory.SelectParam<AtividadeExtraPercursoPeriodo>(p => p.IdPeriodo == idPeriodo).FirstOrDefault();

            if (periodo == null)
            {
                periodo = new AtividadeExtraPercursoPeriodo()
                {
                    Id                  = idPeriodo,
                    MinAtividades       = 1,
                    MaxAtividades       = 2
                };
            }
            return periodo;
        }
    }
}
