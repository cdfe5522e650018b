/*
 * Endpoints that list rooms: all active rooms, or the rooms free in a time window. Dates arrive as
 * route strings and are parsed before SalasService is called.
 */
using galnevex.API.Models;
using galnevex.API.Services.InovarAlunos;
using galnevex.Services.Extensions;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/salas")]
    public class SalasController : BaseApiController
    {
        [HttpGet]
        [Route("ativas")]
        public IHttpActionResult GetSalasAtivas()
        {
            var result = SalasService.GetSalasAtivas();

            return Ok(result);
        }

        [HttpGet]
        [Route("disponiveis/{inicio}/{fim}/{ativas:bool}")]
        public IHttpActionResult GetSalasDisponiveis(string inicio, string fim, bool ativas)
        {
            // Both times must match the pattern yyyy-MM-ddTHH-mm, with a hyphen between hours and
            // minutes instead of a colon; the route has no constraint, so any text reaches the
            // parser.
            var result = SalasService.GetSalasDisponiveis(inicio.ToDateAndTime("yyyy-MM-ddTHH-mm"), fim.ToDateAndTime("yyyy-MM-ddTHH-mm"), ativas);

            return Ok(result);
        }
    }
}
