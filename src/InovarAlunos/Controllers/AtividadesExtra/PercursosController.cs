/*
 * Maps the percurso endpoints of extra activities onto PercursosService. Reads take their values
 * from the route, writes take a JSON body, and results return through Ok. Save and
 * SavePercursoInscricao also receive the caller's user name and IP from UserIdentity.
 */
using galnevex.Services.AtividadesExtra.Enums;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using System.Collections.Generic;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/percurso")]
    public class PercursosController : BaseApiController
    {
        /// <summary>
        /// The route token is spelled anoletivo and the parameter anoLetivo. Web API matches route
        /// values case-insensitively, so the value still binds.
        /// </summary>
        [HttpGet]
        [Route("all/{anoletivo}")]
        public IHttpActionResult GetPercursos(int anoLetivo)
        {
            var result = PercursosService.GetPercursos(anoLetivo);
            return Ok(result);
        }

        /// <summary>
        /// With the int constraint, a non-numeric segment fails to match this route rather than
        /// failing to bind.
        /// </summary>
        [HttpGet]
        [Route("{id:int}")]
        public IHttpActionResult GetById(int id)
        {
            var result = PercursosService.GetById(id);
            return Ok(result);
        }

        [HttpGet]
        [Route("inscricoes/{idAtividadePercurso}")]
        public IHttpActionResult GetInscricoes(int idAtividadePercurso)
        {
            var result = PercursosService.GetInscricoes(idAtividadePercurso);
            return Ok(result);
        }

        [HttpPost]
        [Route("saveInscricao")]
        public IHttpActionResult SaveInscricao(List<AtividadeExtraPercursoInscricao> model)
        {
            var result = PercursosService.SavePercursoInscricao(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("deleteInscricao")]
        public IHttpActionResult DeleteInscricao(AtividadeExtraPercursoInscricao model)
        {
            var result = PercursosService.DeleteInscricao(model);
            return Ok(result);
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult Save(AtividadeExtraPercurso model)
        {
            var result = PercursosService.Save(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        /// <summary>
        /// The body must be a bare JSON number because [FromBody] is applied to a simple type.
        /// </summary>
        [HttpPost]
        [Route("delete")]
        public IHttpActionResult Delete([FromBody] int id)
        {
            var result = PercursosService.Delete(id);
            return Ok(result);
        }

        [HttpGet]
        [Route("verificarAluno/{idAluno}/{idPercurso}")]
        public IHttpActionResult VerificarAluno(int idAluno, int idPercurso)
        {
            var result = PercursosService.VerificarAlunoPercurso(idAluno, idPercurso);
            // The service returns a plain bool here, so it is wrapped with Result<bool>.FromOk
            // before Ok serializes it.
            return Ok(galnevex.Services.Responses.Result<bool>.FromOk(result));
        }
    }
}
