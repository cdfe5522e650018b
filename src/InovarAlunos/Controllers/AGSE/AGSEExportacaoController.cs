/*
 * Starts and reads exports for a school year by passing route values to static
 * AGSEExportacaoService methods and returning the result in a 200 response. The three POST routes
 * pass the caller's user name and IP from UserIdentity. The GET routes only read: either the list
 * for a year or a single export by id. Nothing is validated here beyond the :int route
 * constraints, so a non-numeric segment never reaches an action.
 */
using galnevex.Integrations.AGSE;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AGSE
{
    [RoutePrefix("api/inovaralunos/agse/exportacao")]
    public class AGSEExportacaoController : BaseApiController
    {
        [HttpPost, Route("manchahoraria/{anoLetivo:int}")]
        public IHttpActionResult ExportarManchaHoraria(int anoLetivo)
        {
            // The service gets the year plus caller details, and its return value is passed
            // through unchanged, whatever its type.
            var value = AGSEExportacaoService.ExportarManchaHoraria(anoLetivo, UserIdentity.UserName, UserIdentity.IP);
            return Ok(value);
        }

        [HttpPost, Route("chaveaula/{anoLetivo:int}")]
        public IHttpActionResult ExportarChaveAula(int anoLetivo)
        {
            var value = AGSEExportacaoService.ExportarChaveAula(anoLetivo, UserIdentity.UserName, UserIdentity.IP);
            return Ok(value);
        }

        [HttpPost, Route("dummy/{anoLetivo:int}")]
        public IHttpActionResult CriarDadosDummy(int anoLetivo)
        {
            var value = AGSEExportacaoService.CriarDadosDummy(anoLetivo, UserIdentity.UserName, UserIdentity.IP);
            return Ok(value);
        }

        [HttpGet, Route("lista/{anoLetivo:int}")]
        public IHttpActionResult GetLista(int anoLetivo)
        {
            var value = AGSEExportacaoService.GetLista(anoLetivo);
            return Ok(value);
        }

        /// <summary>
        /// The report and JSON routes take an export id from the list route, not a school year.
        /// </summary>
        [HttpGet, Route("relatorio/{id:int}")]
        public IHttpActionResult GetRelatorio(int id)
        {
            var value = AGSEExportacaoService.GetRelatorio(id);
            return Ok(value);
        }

        [HttpGet, Route("json/{id:int}")]
        public IHttpActionResult GetJson(int id)
        {
            var value = AGSEExportacaoService.GetJson(id);
            return Ok(value);
        }
    }
}
