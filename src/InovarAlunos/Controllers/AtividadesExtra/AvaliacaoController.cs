/*
 * Reads and saves one evaluation record through AvaliacaoService; the save also passes the
 * caller's user name and IP.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/avaliacao")]
    public class AvaliacaoController : BaseApiController
    {
        /// <summary>
        /// Answers 200 with the service result whatever it is, including null.
        /// </summary>
        [HttpGet, Route("{IdAtividadeAluno}")]
        public IHttpActionResult GetAvaliacaoPorMatricula(int IdAtividadeAluno)
        {
            var result = AvaliacaoService.GetAvaliacaoPorMatricula(IdAtividadeAluno);
            return Ok(result);
        }

        [HttpPost, Route("save")]
        public IHttpActionResult SaveAvaliacao(AtividadesExtraAvaliacaoModel model)
        {
            var result = AvaliacaoService.SaveAvaliacao(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
    }
}
