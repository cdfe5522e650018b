/*
 * Endpoints for a class's previstas: reading them, saving, calculating for one model and
 * calculating in bulk. Every POST passes its model plus the caller's user name and IP to
 * PrevistasTurmaService, and every action returns the service result through Ok.
 */
using galnevex.API.Common.Binding;
using galnevex.API.Models.Turmas;
using galnevex.API.Models.Turmas.AulasPrevistas;
using galnevex.API.Models.Validators;
using galnevex.API.Services.InovarAlunos.Sumarios;
using galnevex.Services.Responses; // Result
using System.Web.Http;
using galnevex.API.Services.InovarAlunos.Turmas.AulasPrevistas;

namespace galnevex.API.InovarAlunos.Controllers.Turmas
{
    [RoutePrefix("api/inovaralunos/turmas/previstas")]
    public class PrevistasTurmaController : BaseApiController
    {
        #region GET
        [HttpGet]
        [Route("all/{idTurma:int}")]
        public IHttpActionResult GetPrevistas(int idTurma)
        {
            var result = PrevistasTurmaService.GetPrevistas(idTurma);
            return Ok(result);
        }
        #endregion GET

        #region POST
        [HttpPost]
        [Route("save")]
        public IHttpActionResult Save(PrevistasTurmaToSave model)
        {
            var result = PrevistasTurmaService.Save(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("calcular")]
        public IHttpActionResult Calcular(PrevistasTurmaParaCalculo model)
        {
            // Calculation is a POST that carries the caller's identity just as the save does, so
            // the service receives the same user and IP context for it.
            var result = PrevistasTurmaService.Calcular(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("calcular/massa")]
        public IHttpActionResult CalcularEmMassa(PrevistasTurmaCalcularEmMassa model)
        {
            // The bulk calculation takes its own model type rather than a list of
            // PrevistasTurmaParaCalculo.
            var result = PrevistasTurmaService.CalcularEmMassa(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
        #endregion POST
    }
}
