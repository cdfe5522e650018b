/*
 * Exposes the scoring of applications over HTTP: destination school years, applications to score
 * for a year, an application's questionnaires, and saving a score. Each action delegates to
 * CandidaturasPontuacaoService and wraps its result in 200 OK.
 */
using System.Web.Http;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Candidaturas.Services;

namespace galnevex.API.InovarAlunos.Controllers.Candidaturas
{
    [RoutePrefix("api/inovaralunos/candidaturas/gestao/pontuacao")]
    public class CandidaturasPontuacaoController : BaseApiController
    {
        [HttpGet]
        [Route("anosLetivosDestino")]
        public IHttpActionResult GetAnosLetivosDestino()
        {
            var result = CandidaturasPontuacaoService.GetAnosLetivosDestino();

            return Ok(result);
        }

        /// <summary>
        /// The int constraint keeps non-numeric segments from matching this route.
        /// </summary>
        [HttpGet]
        [Route("candidaturas/{anoLetivo:int}")]
        public IHttpActionResult GetCandidaturasAvaliar(int anoLetivo)
        {
            var result = CandidaturasPontuacaoService.GetCandidaturasAvaliar(anoLetivo);

            return Ok(result);
        }

        [HttpGet]
        [Route("questionarios/{idCandidatura:int}")]
        public IHttpActionResult GetQuestionarios(int idCandidatura)
        {
            var result = CandidaturasPontuacaoService.GetQuestionarios(idCandidatura);

            return Ok(result);
        }

        [HttpPost]
        [Route("pontuar")]
        public IHttpActionResult SavePontuacao(QPontuacaoCandidatura model)
        {
            // The caller's user name and IP come from the authenticated identity and are never
            // taken from the posted model.
            var result = CandidaturasPontuacaoService.SavePontuacao(model, UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }
    }
}
