/*
 * Thin endpoints for daily-record questionnaires that forward straight to the static
 * QuestionarioService and return its result. They list questionnaires by school year, fetch one by
 * string id, list years, delete one, check whether a question has answers, create or edit a
 * questionnaire, and save its questions. The writing operations also pass the caller's user name
 * and IP.
 */
using galnevex.Services.RegistoDiario.Models;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.RegistoDiario
{
    [RoutePrefix("api/inovaralunos/registodiario")]
    public class RegistoDiarioGestaoController : BaseApiController
    {
        [HttpGet]
        [Route("questionario/all/{anoLetivo:int}")]
        public IHttpActionResult GetQuestionarios(int anoLetivo)
        {
            var result = galnevex.Services.RegistoDiario.Services.QuestionarioService.GetAllQuestionarios(anoLetivo);
            return Ok(result);
        }

        /// <summary>
        /// The id is a string route segment with no type constraint, unlike the year route above.
        /// </summary>
        [HttpGet]
        [Route("questionario/{idConfiguracao}")]
        public IHttpActionResult GetQuestionario(string idConfiguracao)
        {
            var result = galnevex.Services.RegistoDiario.Services.QuestionarioService.GetQuestionarioById(idConfiguracao);
            return Ok(result);
        }

        [HttpGet]
        [Route("questionario/anos")]
        public IHttpActionResult GetAnos()
        {
            var result = galnevex.Services.RegistoDiario.Services.QuestionarioService.GetAnos();
            return Ok(result);
        }

        [HttpPost]
        [Route("questionario/apagar")]
        public IHttpActionResult ApagarQuestionario([FromBody] string idConfiguracao)
        {
            // The id is read from the raw request body, so the client sends a JSON string, not an
            // object.
            var result = galnevex.Services.RegistoDiario.Services.QuestionarioService.Delete(idConfiguracao);
            return Ok(result);
        }

        [HttpGet]
        [Route("questionario/perguntatemrespostas/{idConfiguracao}/{idDescritor}")]
        public IHttpActionResult PerguntaTemRespostas(string idConfiguracao, string idDescritor)
        {
            // Both ids come from the URL, and the service's answer for that pair is returned as
            // is.
            var result = galnevex.Services.RegistoDiario.Services.QuestionarioService.PerguntaTemRespostas(idConfiguracao, idDescritor);
            return Ok(result);
        }

        [HttpPost]
        [Route("questionario/criareditar")]
        public IHttpActionResult CriarEditarQuestionario(RegistoDiarioQuestionario model)
        {
            // The school year is taken from the posted model and also passed to the service as a
            // separate argument.
            var result = galnevex.Services.RegistoDiario.Services.QuestionarioService.CreateOrEdit(model, model.AnoLetivo, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("questionario/saveperguntas")]
        public IHttpActionResult SavePerguntas(RegistoDiarioQuestionario model)
        {
            // Only the model and the caller's details are passed here, with no separate year.
            var result = galnevex.Services.RegistoDiario.Services.QuestionarioService.SavePerguntas(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

    }
}
