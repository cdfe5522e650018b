/*
 * Two read-only analysis endpoints that hand a date to CandidaturasAnaliseService.GetGeral and
 * return its result unchanged. The general route passes no target school year, and the
 * distribution route passes one from the URL.
 */
using System;
using System.Web;
using System.Web.Http;
using galnevex.Services.Candidaturas.Entities;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Candidaturas.Services;
using galnevex.Services.Responses;

namespace galnevex.API.InovarAlunos.Controllers.Candidaturas
{
    [RoutePrefix("api/inovaralunos/candidaturas/analise")]
    public class CandidaturasAnaliseController : BaseApiController
    {
        [HttpGet]
        [Route("geral/{data:datetime}")]
        public IHttpActionResult GetGeral(DateTime data)
        {
            var result = CandidaturasAnaliseService.GetGeral(data, null);

            return Ok(result);
        }

        [HttpGet]
        [Route("distribuicao/{data:datetime}/{anoLetivoDestino:int}")]
        public IHttpActionResult GetDistribuicao(DateTime data, int anoLetivoDestino)
        {
            // The same service method serves both routes; here the target year from the route
            // replaces the null that GetGeral passes.
            var result = CandidaturasAnaliseService.GetGeral(data, anoLetivoDestino);

            return Ok(result);
        }
    }
}
