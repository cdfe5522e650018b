/*
 * Exposes enrolment in extra activities over HTTP. Each action forwards its input to AlunosService
 * and returns the service result through Ok. Every changing action also passes the caller's
 * UserIdentity user name and IP.
 */
using System.Collections.Generic;
using System.Web.Http;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/gestao/matriculas")]
    public class MatriculasController : BaseApiController
    {
        [HttpGet]
        [Route("{idAtividade}")]
        public IHttpActionResult GetMatriculasByAtividade(int idAtividade)
        {
            var result = AlunosService.GetMatriculados(idAtividade);
            return Ok(result);
        }

        [HttpPost]
        [Route("matricular")]
        public IHttpActionResult Matricular(List<AtividadeExtraMatricularObj> model)
        {
            // Enrols everything in a list of request objects in a single service call.
            var result = AlunosService.Matricular(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("matricular/atividade")]
        public IHttpActionResult MatricularAtividade(AtividadeExtraMatricularAtividadeObj model)
        {
            // This is an overload of the same service call. It takes only the activity id and
            // start date from the body instead of a list.
            var result = AlunosService.Matricular(model.IdAtividade, model.DataInicio, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("remover")]
        public IHttpActionResult RemoverMatricula([FromBody] int id)
        {
            // Because [FromBody] is on a simple int, the request body must be a bare JSON number,
            // not an object.
            var result = AlunosService.RemoverMatricula(id, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("update/datatermo")]
        public IHttpActionResult UpdateDataTermo(AtividadeExtraMatriculaUpdateObj model)
        {
            var result = AlunosService.UpdateDataTermo(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
    }
}
