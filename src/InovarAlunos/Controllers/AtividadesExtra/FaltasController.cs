/*
 * Exposes one read endpoint that passes an academic year and a student id to
 * FaltasService.GetFaltasMenuInicial and returns its result with Ok.
 */
using galnevex.Services.AtividadesExtra.Services;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/faltas")]
    public class FaltasController : BaseApiController
    {
        [HttpGet, Route("get/{anoLetivo}/{idAluno}")]
        public IHttpActionResult GetFaltasMenuInicial(int anoLetivo, int idAluno)
        {
            var result = FaltasService.GetFaltasMenuInicial(anoLetivo, idAluno);
            return Ok(result);
        }
    }
}
