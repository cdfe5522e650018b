/*
 * Endpoints that create, delete, list and read registos diarios for a class, read a class's
 * configuration and export a record's grid to Excel. Each action forwards its arguments to
 * RegistoDiarioService and returns the service result with HTTP 200. The export is returned as an
 * XLSX file. Save passes the caller's user name and IP along with the bound model.
 */
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.RegistoDiario
{
    [RoutePrefix("api/inovaralunos/registodiario")]
    public class RegistoDiarioController : BaseApiController
    {
        [HttpPost, Route("save")]
        public IHttpActionResult SaveRegistoDiario(RegistoDiarioModel model)
        {
            // The model comes from the request body, while the user name and IP come from the
            // authenticated identity.
            var result = RegistoDiarioService.SaveRegistoDiario(model, UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        [HttpPost, Route("delete")]
        public IHttpActionResult DeleteRegistoDiario([FromBody] int idRegistoDiario)
        {
            var result = RegistoDiarioService.DeleteRegistoDiario(idRegistoDiario);

            return Ok(result);
        }

        [HttpGet, Route("registosdiariosturma/{idTurma:int}")]
        public IHttpActionResult GetRegistosDiariosDaTurma(int idTurma)
        {
            var result = RegistoDiarioService.GetRegistosDiariosDaTurma(idTurma);

            return Ok(result);
        }
        [HttpGet, Route("configuracaobyturma/{idTurma:int}")]
        public IHttpActionResult GetConfiguracaoByTurma(int idTurma)
        {
            var result = RegistoDiarioService.GetConfiguracaoByTurma(idTurma);

            return Ok(result);
        }

        /// <summary>
        /// The route with two numeric segments selects this overload. A single segment matches the
        /// one-argument GetRegistoDiario below.
        /// </summary>
        [HttpGet, Route("{idRegistoDiario:int}/{idTurma:int}")]
        public IHttpActionResult GetRegistoDiario(int idRegistoDiario, int idTurma)
        {
            var result = RegistoDiarioService.GetRegistoDiario(idRegistoDiario, idTurma);

            return Ok(result);
        }

        [HttpGet, Route("{idRegistoDiario:int}")]
        public IHttpActionResult GetRegistoDiario(int idRegistoDiario)
        {
            var result = RegistoDiarioService.GetRegistoDiario(idRegistoDiario);

            return Ok(result);
        }
        [HttpGet, Route("exportgrid/{idRegistoDiario:int}")]
        public IHttpActionResult ExportGrid(int idRegistoDiario)
        {
            var result = RegistoDiarioService.GetGridAsExcel(idRegistoDiario);

            // The service builds the spreadsheet, and XLSXOrNoContent sends it as a file or as no
            // content.
            return this.XLSXOrNoContent(result);
        }
    }
}
