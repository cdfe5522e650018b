/*
 * Manages links between recruitment groups and subjects for a school year via
 * GrupoRecrutamentoDisciplinaService, with each action returning the service result unchanged in a
 * 200 response. The reads cover the links for a year, the group list (which takes no year) and the
 * classes for a year. The two POSTs change data and pass the caller's user name and IP.
 */
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Models;
using System.Collections.Generic;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AGSE
{
    [RoutePrefix("api/inovaralunos/agse/grupo-recrutamento-disciplina")]
    public class GrupoRecrutamentoDisciplinaController : BaseApiController
    {
        [HttpGet, Route("lista/{anoLetivo:int}")]
        public IHttpActionResult GetAll(int anoLetivo)
        {
            var response = GrupoRecrutamentoDisciplinaService.GetAll(anoLetivo);
            return Ok(response);
        }

        [HttpGet, Route("grupos")]
        public IHttpActionResult GetGruposRecrutamento()
        {
            var response = GrupoRecrutamentoDisciplinaService.GetGruposRecrutamento();
            return Ok(response);
        }

        [HttpGet, Route("turmas/{anoLetivo:int}")]
        public IHttpActionResult GetTurmas(int anoLetivo)
        {
            var response = GrupoRecrutamentoDisciplinaService.GetTurmas(anoLetivo);
            return Ok(response);
        }

        [HttpPost, Route("save/{anoLetivo:int}")]
        public IHttpActionResult Save(int anoLetivo, List<GrupoRecrutamentoDisciplina> model)
        {
            // The year comes from the route and the list from the body; the service takes the year
            // last, after user name and IP.
            var response = GrupoRecrutamentoDisciplinaService.Save(model, UserIdentity.UserName, UserIdentity.IP, anoLetivo);
            return Ok(response);
        }

        [HttpPost, Route("eliminar/{id:int}/{anoLetivo:int}")]
        public IHttpActionResult Eliminar(int id, int anoLetivo)
        {
            var response = GrupoRecrutamentoDisciplinaService.Eliminar(id, anoLetivo, UserIdentity.UserName, UserIdentity.IP);
            return Ok(response);
        }
    }
}
