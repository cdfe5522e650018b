/*
 * Manages the per-year general configuration for extra activities, its periods and per-period
 * exceptions, forwarding each request to ConfiguracoesService. Reads take ids from the route.
 * SaveConfig and SaveExcecao take models from the body together with the caller's user name and
 * IP, while RemoverPeriodo takes only the period id.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/configuracoes")]
    public class ConfiguracoesController : BaseApiController
    {
        [HttpGet, Route("config/{anoLetivo}")]
        public IHttpActionResult GetConfig(int anoLetivo)
        {
            var result = ConfiguracoesService.GetConfig(anoLetivo);
            return Ok(result);
        }

        [HttpPost, Route("saveConfig")]
        public IHttpActionResult SaveConfig(AtividadeExtraConfigGeralModel model)
        {
            var result = ConfiguracoesService.SaveConfig(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        /// <summary>
        /// The period id arrives as a bare JSON number in the body, and unlike the saves no caller
        /// identity goes with it.
        /// </summary>
        [HttpPost, Route("periodo/remover")]
        public IHttpActionResult RemoverPeriodo([FromBody] int id)
        {
            var result = ConfiguracoesService.RemoverPeriodo(id);
            return Ok(result);
        }

        [HttpGet, Route("excecao/{periodo}")]
        public IHttpActionResult GetExcecao(int periodo)
        {
            var result = ConfiguracoesService.GetExcecao(periodo);
            return Ok(result);
        }

        [HttpPost, Route("saveExcecao")]
        public IHttpActionResult SaveExcecao(AtividadeExtraPeriodoExcecaoModel model)
        {
            var result = ConfiguracoesService.SaveExcecao(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
    }
}
