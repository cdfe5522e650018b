/*
 * Exposes postal-code validation and the Portuguese administrative hierarchy over HTTP. Each
 * action passes its input to LocalidadesService and wraps the result in Ok.
 */
using galnevex.API.Services.InovarAlunos;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/localidades")]
    public class LocalidadesController : BaseApiController
    {
        [HttpPost]
        [Route("validacp")]
        public IHttpActionResult ValidaCodigoPostal(CodigoPostal model)
        {
            // The posted postal code goes straight to the service; the response is Ok with the
            // service's result, even if that result reports a failure.
            var result = LocalidadesService.ValidaCodigoPostal(model);
            return Ok(result);
        }

        [HttpGet]
        [Route("distritos")]
        public IHttpActionResult GetDistritos()
        {
            var result = LocalidadesService.GetDistritos();
            return Ok(result);
        }

        [HttpGet]
        [Route("concelhos/{codDistrito}")]
        public IHttpActionResult GetConcelhos(string codDistrito)
        {
            // Concelhos are listed for a single district, chosen by the district code from
            // GetDistritos.
            var result = LocalidadesService.GetConcelhos(codDistrito);
            return Ok(result);
        }

        [HttpGet]
        [Route("freguesias/{codConcelho}")]
        public IHttpActionResult GetFreguesias(string codConcelho)
        {
            // Freguesias are filtered by a concelho code, the last step down from district to
            // concelho to freguesia.
            var result = LocalidadesService.GetFreguesias(codConcelho);
            return Ok(result);
        }
    }
}
