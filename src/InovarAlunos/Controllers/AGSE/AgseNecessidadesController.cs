/*
 * Reads and saves recruitment-group needs through AgseNecessidadesService and returns its result
 * unchanged in a 200 response; only the save passes the caller's user name and IP.
 */
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Models;
using System.Collections.Generic;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AGSE
{
    [RoutePrefix("api/inovaralunos/agse/necessidades")]
    public class AgseNecessidadesController : BaseApiController
    {
        [HttpGet, Route("totais/{anoLetivo:int}")]
        public IHttpActionResult GetTotaisPorGrupoRecrutamento(int anoLetivo)
        {
            var response = AgseNecessidadesService.GetTotaisPorGrupoRecrutamento(anoLetivo);
            return Ok(response);
        }

        /// <summary>
        /// idEscola and grupo have no route constraint, so they arrive as raw strings, unlike the
        /// integer year.
        /// </summary>
        [HttpGet, Route("lista/{anoLetivo:int}/{idEscola}/{grupo}")]
        public IHttpActionResult GetByPorGrupoRecrutamento(int anoLetivo, string idEscola, string grupo)
        {
            var response = AgseNecessidadesService.GetByPorGrupoRecrutamento(anoLetivo, idEscola, grupo);
            return Ok(response);
        }

        [HttpPost, Route("save")]
        public IHttpActionResult Save(List<ManchaHorariaNecessidade> model)
        {
            // The whole list comes from the request body and is passed on with no check here for
            // null or empty input.
            var response = AgseNecessidadesService.Save(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(response);
        }
    }
}
