/*
 * Exposes the extra-activity summary endpoints under the route prefix. Each action hands its route
 * or body values straight to SumariosService and wraps whatever the service returns in a 200 OK
 * response. The two POST actions also pass the caller's user name and IP, taken from the base
 * controller's UserIdentity.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using System;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/sumarios")]
    public class SumariosController : BaseApiController
    {
        [HttpGet]
        [Route("atividade/{idAtividade}")]
        public IHttpActionResult GetByAtividade(int idAtividade)
        {
            return Ok(SumariosService.GetByAtividade(idAtividade));
        }

        [HttpGet]
        [Route("{idSumario}")]
        public IHttpActionResult GetById(int idSumario)
        {
            var result = SumariosService.GetById(idSumario);

            return Ok(result);
        }

        [HttpGet]
        [Route("new/{idAtividade}/{data}")]
        public IHttpActionResult GetNew(int idAtividade, DateTime data)
        {
            return Ok(SumariosService.GetNew(idAtividade, data));
        }

        [HttpGet]
        [Route("assinaturas/{idSumario}")]
        public IHttpActionResult GetProfessoresPresentes(int idSumario)
        {
            return Ok(SumariosService.GetProfessoresPresentes(idSumario));
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult Save(AtividadeExtraSumario model)
        {
            var result = SumariosService.Save(model, UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        [HttpPost]
        [Route("delete")]
        public IHttpActionResult Delete([FromBody]int id)
        {
            var result = SumariosService.Delete(id, UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }
    }
}
