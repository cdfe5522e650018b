/*
 * Serves the summaries recorded for an extra activity. It lists them by activity, reads one,
 * builds a new one for a given activity and day, lists the professors attached as signatures, and
 * saves or deletes. Every action delegates to SumariosService and returns its result with Ok. Save
 * and Delete both pass the caller's user name and IP from UserIdentity.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using System;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/sumarios")]
    public class AtividadesExtraSumariosController : BaseApiController
    {
        [HttpGet, Route("atividade/{idAtividade}")]
        public IHttpActionResult GetByAtividade(int idAtividade)
        {
            var result = SumariosService.GetByAtividade(idAtividade);
            return Ok(result);
        }

        [HttpGet, Route("{idSumario}")]
        public IHttpActionResult GetById(int idSumario)
        {
            var result = SumariosService.GetById(idSumario);
            return Ok(result);
        }

        /// <summary>
        /// The day is bound from its URL segment by DateTime model binding and passed with the
        /// activity id unchanged.
        /// </summary>
        [HttpGet, Route("new/{idAtividade}/{data}")]
        public IHttpActionResult GetNew(int idAtividade, DateTime data)
        {
            var result = SumariosService.GetNew(idAtividade, data);
            return Ok(result);
        }

        [HttpGet, Route("assinaturas/{idSumario}")]
        public IHttpActionResult GetProfessoresPresentes(int idSumario)
        {
            var result = SumariosService.GetProfessoresPresentes(idSumario);
            return Ok(result);
        }

        [HttpPost, Route("save")]
        public IHttpActionResult Save(AtividadeExtraSumario model)
        {
            var result = SumariosService.Save(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        /// <summary>
        /// The id is read from the body as a bare JSON number because of [FromBody].
        /// </summary>
        [HttpPost, Route("delete")]
        public IHttpActionResult Delete([FromBody]int id)
        {
            var result = SumariosService.Delete(id, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
    }
}
