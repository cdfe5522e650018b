/*
 * Exposes two read endpoints keyed by academic year, the billing plans and the link check, both
 * answered by FaturacaoService and returned with Ok.
 */
using galnevex.Services.AtividadesExtra.Services;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/faturacao")]
    public class FaturacaoController : BaseApiController
    {
        [HttpGet, Route("planos/{anoLetivo}")]
        public IHttpActionResult GetPlanosFaturacao(int anoLetivo)
        {
            var result = FaturacaoService.GetPlanosFaturacao(anoLetivo);
            return Ok(result);
        }

        /// <summary>
        /// The action name TemLigacaoFaturacao differs from the service method it calls,
        /// EstaLigadoFaturacao.
        /// </summary>
        [HttpGet, Route("ligado/{anoLetivo}")]
        public IHttpActionResult TemLigacaoFaturacao(int anoLetivo)
        {
            var result = FaturacaoService.EstaLigadoFaturacao(anoLetivo);
            return Ok(result);
        }
    }
}
