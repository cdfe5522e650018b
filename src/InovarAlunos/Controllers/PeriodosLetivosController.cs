/*
 * Endpoints that list evaluation periods of a school year, the available period organizations of a
 * year, and the periods of one organization. For a year, a configuration check first decides
 * whether semesters or periods apply, and that flag is copied onto every returned period.
 * GetMinMax adds the min and max activity counts from the AtividadeExtraPercursoPeriodo table,
 * falling back to fixed defaults. For an organization, the semester flag comes from the active
 * school year, not from the organization's year.
 */
using InovarDal;
using InovarDal.DALIDENT;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.PeriodosConfiguraveis;
using galnevex.API.Models;
using galnevex.Services.Responses;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using InovarServices.Semestres;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/periodosletivos")]
    public class PeriodosLetivosController : BaseApiController
    {
        /// <summary>
        /// The route segment has no int constraint. A non-numeric value reaches the action but
        /// fails to bind to the int parameter.
        /// </summary>
        [HttpGet, Route("{anoLetivo}")]
        public IHttpActionResult GetPeriodosLetivos(int anoletivo)
        {
            // This flag is computed once and reused both to choose what is loaded and to fill
            // IsSemestres on every item.
            var usaSemestres = MomentosAvaliacaoHelper.VerificaConfiguracaoUsaSemestres(anoletivo);

            // GetMinMax is called once for MinAtividades and again for MaxAtividades, so each
            // period triggers two lookups.
            var periodo = MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(anoletivo, usaSemestres).Select(x => new galnevex.API.Models.PeriodoLetivoModel()
                {
                    IdPeriodo = x.Id,
                    Ativo = x.Ativo,
                    Abreviatura = x.DesignacaoCurta,
                    Descricao = x.Designacao,
                    Inicio = x.Inicio,
                    Fim = x.Fim,
                    IsSemestres = usaSemestres,
                    MinAtividades = GetMinMax(x.Id).MinAtividades,
                    MaxAtividades = GetMinMax(x.Id).MaxAtividades
                }).ToList();

            return Ok(Result<List<galnevex.API.Models.PeriodoLetivoModel>>.FromOk(periodo));
        }

        /// <summary>
        /// Reads the first row for the period. When there is none, it returns an unsaved in-memory
        /// object with MinAtividades 1 and MaxAtividades 2, so callers always get a non-null value.
        /// </summary>
        public static AtividadeExtraPercursoPeriodo GetMinMax(int idPeriodo)
        {
            var value = IdentDataConnection.DBFactory.SelectParam<AtividadeExtraPercursoPeriodo>(x => x.IdPeriodo == idPeriodo).FirstOrDefault();

            if (value == null)
            {
                value = new AtividadeExtraPercursoPeriodo { Id = idPeriodo, MinAtividades = 1, MaxAtividades = 2};
            }
            return value;
        }
        [HttpGet, Route("organizacoes/{anoLetivo}")]
        public IHttpActionResult GetOrganizacoesByAnoLetivo(int anoLetivo)
        {
            // Organizations not marked Disponivel are filtered out before mapping.
            var periodo = PeriodosLetivosConfiguraveisService.GetByAnoLetivo(anoLetivo).Where(x => x.Disponivel).Select(x => new galnevex.API.Models.Organizacao()
            {
                Id = x.Id,
                Designacao = x.Designacao,
                AnoLetivo = x.AnoLetivo,
                Base = x.Base,
                Disponivel = x.Disponivel,
                PDAPorAno = x.PDAPorAno,
                Tipo = x.Tipo
            }).ToList();

            return Ok(Result<List<galnevex.API.Models.Organizacao>>.FromOk(periodo));
        }

        [HttpGet, Route("byOrganizacao/{idOrg:int}")]
        public IHttpActionResult GetPeriodosByOrganizacao(int idOrg)
        {
            // The semester flag here comes from the active school year obtained with argument 1,
            // whatever year the organization belongs to.
            var anoAtual = new AnoLectivoService().GetAnoLectivoActivo(1);
            var usaSemestres = MomentosAvaliacaoHelper.VerificaConfiguracaoUsaSemestres(anoAtual);
            var periodo = PeriodosLetivosConfiguraveisService.GetById(idOrg, true).Periodos.Select(x => new galnevex.API.Models.PeriodoLetivoModel()
            {
                IdPeriodo = x.Id,
                Ativo = x.Ativo,
                Intercalar = x.Intercalar,
                Abreviatura = !x.Intercalar ? x.DesignacaoCurta : x.DesignacaoExtensaIntercalarCurta,
                Descricao = !x.Intercalar ? x.Designacao : x.DesignacaoExtensaIntercalarCurta,
                Fim = x.Fim,
                Inicio = x.Inicio,
                PeriodoClassico = x.PeriodoClassico,
                IsSemestres = usaSemestres
            }).ToList();

            return Ok(Result<List<galnevex.API.Models.PeriodoLetivoModel>>.FromOk(periodo));
        }

    }
}
