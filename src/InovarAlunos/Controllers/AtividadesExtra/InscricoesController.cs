/*
 * Web API endpoints for activity enrolments (inscrições): listing those enrolled in an activity,
 * enrolling, removing an enrolment and updating its Observacoes. Each action passes its route or
 * body values straight to AlunosService and returns the service result with HTTP 200. The three
 * write actions also pass UserIdentity's UserName and IP along with the data.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/gestao/inscricoes")]
    public class InscricoesController : BaseApiController
    {
        [HttpGet]
        [Route("{idAtividade}")]
        public IHttpActionResult GetInscricoesByAtividade(int idAtividade)
        {
            var result = AlunosService.GetInscritos(idAtividade);
            return Ok(result);
        }

        [HttpPost]
        [Route("inscreveralunos")]
        public IHttpActionResult InscreverAlunos(AtividadeExtraInscreverAtividadeObj model)
        {
            var result = AlunosService.InscreverAlunosAtividade(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("remover")]
        public IHttpActionResult Remover([FromBody] int id)
        {
            var result = AlunosService.RemoverInscricao(id);
            return Ok(result);
        }

        [HttpPost]
        [Route("observacoes")]
        public IHttpActionResult AtualizarObservacoes(AtividadeExtraObsUpdate model)
        {
            // Only Id and Observacoes are taken from the model; any other fields it carries are
            // not used here.
            var result = AlunosService.AtualizarObservacoes(model.Id, model.Observacoes, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
    }
}
