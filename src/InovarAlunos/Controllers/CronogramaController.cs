/*
 * Read-only timetable endpoints that bind integer route segments and pass them unchanged to the
 * static CronogramaService, returning its result as 200 OK. The Excel endpoint instead hands the
 * result's Value to FileOrNoContent as a generic binary download.
 */
using galnevex.API.Services.InovarAlunos;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    /// <summary>
    /// Every route uses int constraints, so a segment that is not an integer does not match and the
    /// action is never reached.
    /// </summary>
    [RoutePrefix("api/inovaralunos/cronograma")]
    public class CronogramaController : BaseApiController
    {
        [HttpGet]
        [Route("disciplinas/{turmaId:int}/{anoLetivo:int}/{app:int}")]
        public IHttpActionResult GetDisciplinas(int turmaId, int anoLetivo, int app)
        {
            var resp = CronogramaService.GetDisciplinas(turmaId, anoLetivo, app);

            return Ok(resp);
        }

        [HttpGet]
        [Route("modulos/{turmaId:int}/{disciplinaId:int}/{grupoOpcaoDisciplinarId:int}/{turno:int}")]
        public IHttpActionResult GetModulos(int turmaId, int disciplinaId, int grupoOpcaoDisciplinarId, int turno)
        {
            // The route carries no year or app, unlike the other endpoints, and the service call
            // is the basic module variant.
            var resp = CronogramaService.GetModulosBasico(turmaId, disciplinaId, grupoOpcaoDisciplinarId, turno);

            return Ok(resp);
        }

        [HttpGet]
        [Route("sumarios/modulos/{turmaId:int}/{disciplinaId:int}/{grupoOpcaoDisciplinarId:int}/{turno:int}/{ofertaTurnoId:int}/{professorId:int}/{anoLetivo:int}/{app:int}")]
        public IHttpActionResult GetSumariosModulos(int turmaId, int disciplinaId, int grupoOpcaoDisciplinarId, int turno, int ofertaTurnoId, int professorId, int anoLetivo, int app)
        {
            // Eight route segments map by name to the parameters, so the service receives them in
            // its own positional order regardless of segment order.
            var resp = CronogramaService.GetSumariosModulos(turmaId, disciplinaId, grupoOpcaoDisciplinarId, turno, ofertaTurnoId, professorId, anoLetivo, app);

            return Ok(resp);
        }

        [HttpGet]
        [Route("excel/{idTurma:int}/{anoLetivo:int}")]
        public IHttpActionResult GetExcel(int idTurma, int anoLetivo)
        {
            var resp = CronogramaService.GetExcelDisciplinas(idTurma, anoLetivo);

            // Only resp.Value is passed on, with the content type application/octet-stream rather
            // than a spreadsheet type.
            return this.FileOrNoContent(resp.Value, "application/octet-stream");
        }
    }
}
