/*
 * Serves HTTP endpoints under the dashboard prefix; each takes an integer year from the URL, calls
 * a static service and returns its result with 200 OK.
 */
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Models;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AGSE
{
    [RoutePrefix("api/inovaralunos/agse/dashboard")]
    public class AgseDashboardController : BaseApiController
    {
        /// <summary>
        /// The int constraint means a non-numeric year segment matches none of these routes.
        /// </summary>
        [HttpGet]
        [Route("{anoLetivo:int}")]
        public IHttpActionResult GetDashboard(int anoLetivo)
        {
            var result = AgseDashboardService.GetDashboard(anoLetivo);
            return Ok(result);
        }

        [HttpGet]
        [Route("{anoLetivo:int}/turmas-disciplinas-sem-correspondencia")]
        public IHttpActionResult GetTurmasComDisciplinasSemCorrespondencia(int anoLetivo)
        {
            var result = AgseDashboardService.GetTurmasComDisciplinasSemCorrespondencia(anoLetivo);
            return Ok(result);
        }

        [HttpPost]
        [Route("{anoLetivo:int}/recriar-semana")]
        public IHttpActionResult RecriarSemana(int anoLetivo, RecriarManchaHorariaSemanaRequest model)
        {
            // Besides the body's date and flag, the import receives the current user's name and IP
            // from UserIdentity.
            var result = HorariosImportacaoService.ImportSemana(anoLetivo, model.Data, model.IncluirSemDocenteAtribuido, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
    }
}
