/*
 * Web API controller for the SIOE parish (freguesia) tables, with every route under
 * api/inovaralunos/pessoal/sioe. Each action hands its work to a static service and returns the
 * result with Ok. The lookup routes go down from districts to councils (concelhos) to parishes,
 * and each level is filtered by the id of the level above.
 */
using System.Collections.Generic;
using System.Web.Http;
using galnevex.API.InovarAlunos.Controllers;
using galnevex.API.Models.InovarPessoal.SIOE;
using galnevex.API.Services.InovarPessoal;
using galnevex.Services.Models;
using InovarServices;
using galnevex.Services.Responses;

namespace galnevex.API.InovarPessoal.Controllers
{
    [RoutePrefix("api/inovaralunos/pessoal/sioe")]
    public class SIOEController : BaseApiController
    {

        /// <summary>
        /// Obtem todos os registos da tabela de freguesias SIOE
        /// </summary>
        [HttpGet]
        [Route("freguesiassioe")]
        public IHttpActionResult GetFreguesiasSIOE()
        {
            return Ok(SIOEService.GetAll());
        }

        /// <summary>
        /// Obtem os distritos
        /// </summary>
        [HttpGet]
        [Route("distritos")]
        public IHttpActionResult GetDistritos()
        {
            return Ok(SIOEService.GetDistritos());
        }

        /// <summary>
        /// Obtem os concelhos
        /// </summary>
        [HttpGet]
        [Route("concelhos/{idDistrito:int}")]
        public IHttpActionResult GetConcelhos(int idDistrito)
        {
            // The :int route constraint means a non-numeric segment does not match this route at
            // all, so the action is never reached.
            return Ok(SIOEService.GetConcelhos(idDistrito));
        }

        /// <summary>
        /// Obtem as freguesias
        /// </summary>
        [HttpGet]
        [Route("freguesias/{idConcelho:int}")]
        public IHttpActionResult GetFreguesias(int idConcelho)
        {
            return Ok(SIOEService.GetFreguesias(idConcelho));
        }

        /// <summary>
        /// Grava as freguesias
        /// </summary>
        [HttpPost]
        [Route("save")]
        public IHttpActionResult Save(List<FreguesiasSIOE> model)
        {
            // Whatever Save returns is sent back as it is, so success or failure comes from the
            // service's own result.
            return Ok(SIOEService.Save(model));
        }

        /// <summary>
        /// Apaga uma freguesia SIOE
        /// </summary>
        [HttpPost]
        [Route("delete")]
        public IHttpActionResult Delete([FromBody] int id)
        {
            // Deletion goes through SIOEFreguesiasService, not SIOEService, and records the
            // current user's name; the id comes from a bare JSON number in the body.
            SIOEFreguesiasService.Delete(id, UserIdentity.UserName);

            // The response holds true, an empty message and the id, built here whatever the delete
            // call did, unless it threw.
            return Ok(new Result<int>(true, "", id));
        }


    }
}
