/*
 * Endpoints for distributing a class's students into turnos: listing subjects with turnos, reading
 * the maximum turno count for a curricular offer, listing students per offer within a class, and
 * saving the distribution along with the caller's user name and IP.
 */
using galnevex.API.Models;
using galnevex.API.Models.Turmas;
using galnevex.API.Services.InovarAlunos.Turmas;
using galnevex.Services.Responses;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Turmas
{
    [RoutePrefix("api/inovaralunos/turmas/turnos")]
    public class TurnosController : BaseApiController
    {
        [HttpGet]
        [Route("disciplinas/{idTurma:int}/{app:int}/{anoLetivo:int}")]
        public IHttpActionResult GetDisciplinasComTurnos(int idTurma, int app, int anoLetivo)
        {
            var disciplinas = TurnosService.GetDisciplinasComTurnos(idTurma, app, anoLetivo);
            return Ok(disciplinas);
        }

        [HttpGet]
        [Route("numMax/{idOfertaCurricular:int}")]
        public IHttpActionResult GetNumMaxTurnos(int idOfertaCurricular)
        {
            // The bare integer becomes the response body; the other actions return whatever object
            // TurnosService gives back.
            int numMaximo = TurnosService.GetNumMaxTurnos(idOfertaCurricular);
            return Ok(numMaximo);
        }

        /// <summary>
        /// Students are looked up by curricular offer within the class, so one class can yield a
        /// different list for each offer.
        /// </summary>
        [HttpGet]
        [Route("alunos/{idOfertaCurricular:int}/{idTurma:int}/{app:int}")]
        public IHttpActionResult GetAlunosPorDisciplinaTurnos(int idOfertaCurricular, int idTurma, int app)
        {
            var alunos = TurnosService.GetAlunosPorDisciplinaTurnos(idOfertaCurricular, idTurma, app);
            return Ok(alunos);
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult SaveDistribuicaoTurnos(TurnosToSave model)
        {
            var result = TurnosService.SaveDistribuicaoTurnos(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
    }
}
