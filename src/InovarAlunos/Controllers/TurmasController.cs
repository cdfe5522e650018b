/*
 * Class endpoints: classes of a school year, whether a class uses semesters, whether the session's
 * teacher is its class director, its active period and its lesson times for a date. Each forwards
 * route values to TurmasService, adding the user id or the session's teacher id where needed.
 */
using galnevex.API.Services.InovarAlunos;
using System;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/turmas")]
    public class TurmasController : BaseApiController
    {
        [HttpGet]
        [Route("all/{anoLetivo:int}")]
        public IHttpActionResult GetTurmas(int anoLetivo)
        {
            // The user id goes to the service with the year, so the list can depend on who is
            // asking.
            var result = TurmasService.GetTurmas(anoLetivo, UserIdentity.UserId);

            return Ok(result);
        }


        [HttpGet]
        [Route("usasemestres/{idTurma:int}/{app:int}")]
        public IHttpActionResult TurmaUsaSemestres(int idTurma, int app)
        {
            var result = TurmasService.TurmaUsaSemestres(idTurma, app);

            return Ok(result);
        }

        [HttpGet]
        [Route("isDT/{idTurma:int}")]
        public IHttpActionResult VerificaSeDT(int idTurma)
        {
            // The check uses the teacher id from the session, not a route value, so callers can
            // only ask about themselves.
            var result = TurmasService.VerificaSeDT(idTurma, UserIdentity.IDProfessorInicioSessao);

            return Ok(result);
        }

        [HttpGet]
        [Route("momento/ativo/{idTurma:int}/{app:int}")]
        public IHttpActionResult GetMomentoAtivoTurma(int idTurma, int app)
        {
            var result = TurmasService.MomentoAtivoTurma(idTurma, app);

            return Ok(result);
        }

        /// <summary>
        /// The datetime constraint makes Web API parse the segment into the DateTime parameter;
        /// text that is not a date does not match the route.
        /// </summary>
        [HttpGet]
        [Route("temposLetivos/byconfig/{idTurma:int}/{data:datetime}")]
        public IHttpActionResult GetTemposByConfigTurma(int idTurma, DateTime data)
        {
            var result = TurmasService.GetTemposByConfigTurma(idTurma, data);

            return Ok(result);
        }
    }
}
