/*
 * Endpoints for lesson grids: listing the grids of a school year and copying a grid. Both delegate
 * to GrelhaLetivaService; the copy also receives the caller's user name.
 */
using galnevex.API.Models;
using galnevex.API.Services.InovarAlunos;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/grelhaletiva")]
    public class GrelhaLetivaController : BaseApiController
    {
        [HttpGet]
        [Route("all/{anoLetivo:int}")]
        public IHttpActionResult GetGrelhas(int anoLetivo)
        {
            var result = GrelhaLetivaService.GetGrelhas(anoLetivo);

            return Ok(result);
        }

        [HttpPost]
        [Route("copy")]
        public IHttpActionResult CopiaGrelha(GrelhaToCopy dados)
        {
            var result = GrelhaLetivaService.CopiaGrelha(dados, UserIdentity.UserName);

            return Ok(result);
        }
    }
}
