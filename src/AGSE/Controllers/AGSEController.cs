/*
 * Exposes AGSE schedule lookups and one save operation as HTTP endpoints under
 * api/inovaralunos/agse. Each action passes its route values, or the posted body, straight to the
 * matching static method of HorarioBaseService and returns its result as a 200 response. Later
 * lookups take the keys of earlier ones: schools, then a school's groups, then teachers, then
 * schedules and events. The controller keeps no state between calls.
 */
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Models;
using System.Web.Http;

namespace galnevex.API.AGSE.Controllers
{
    [RoutePrefix("api/inovaralunos/agse")]
    public class AGSEController : InovarAlunos.Controllers.BaseApiController
    {
        [HttpGet]
        [Route("eventos/{idEscola}/{idGrupo}/{idDocente:int}/{idHorario}/{app:int}")]
        public IHttpActionResult GetEventos(string idEscola, string idGrupo, int idDocente, string idHorario, int app)
        {
            var result = HorarioBaseService.GetEventos(idEscola, idGrupo, idDocente, idHorario, app);

            return Ok(result);
        }

        [HttpGet]
        [Route("escolas/{app:int}")]
        public IHttpActionResult GetEscolas(int app)
        {
            var result = HorarioBaseService.GetEscolas(app);

            return Ok(result);
        }

        [HttpGet]
        [Route("grupos/{idEscola}/{app:int}")]
        public IHttpActionResult GetGrupos(string idEscola, int app)
        {
            var result = HorarioBaseService.GetGrupos(idEscola, app);

            return Ok(result);
        }

        [HttpGet]
        [Route("docentes/{idEscola}/{idGrupo}/{app:int}")]
        public IHttpActionResult GetDocentes(string idEscola, string idGrupo, int app)
        {
            var result = HorarioBaseService.GetDocentes(idEscola, idGrupo, app);

            return Ok(result);
        }

        [HttpGet]
        [Route("horarios/{idDocente:int}/{idEscola}/{idGrupo}/{app:int}")]
        public IHttpActionResult GetHorarios(int idDocente, string idEscola, string idGrupo, int app)
        {
            var result = HorarioBaseService.GetHorarios(idDocente, idEscola, idGrupo, app);

            return Ok(result);
        }

        [HttpGet]
        [Route("mancha/{id:int}/{app:int}")]
        public IHttpActionResult GetManchaHoraria(int id, int app)
        {
            var result = HorarioBaseService.GetManchaHoraria(id, app);

            return Ok(result);
        }

        [HttpPost]
        [Route("mancha/guardarhoraextra")]
        public IHttpActionResult GuardarHoraExtra(GuardarHoraExtraRequest model)
        {            
            var result = HorarioBaseService.GuardarHoraExtra(model);

            return Ok(result);
        }
    }
}
