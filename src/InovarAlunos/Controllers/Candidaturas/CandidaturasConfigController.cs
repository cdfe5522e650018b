/*
 * Lets callers read and save the applications configuration and list the available years under the
 * management route prefix. Each action passes its request straight to CandidaturasConfigService
 * and returns that service's result unwrapped.
 */
namespace galnevex.API.InovarAlunos.Controllers.Candidaturas
{
    using galnevex.Services.Candidaturas.Models;
    using galnevex.Services.Candidaturas.Services;
    using System.Web.Http;

    [RoutePrefix("api/inovaralunos/candidaturas/gestao")]
    public class CandidaturasConfigController : BaseApiController
    {
        [HttpGet, Route("config")]
        public IHttpActionResult GetConfig()
        {
            var result = CandidaturasConfigService.GetConfig();

            return Ok(result);
        }

        [HttpPost, Route("config/save")]
        public IHttpActionResult SaveConfig(CandidaturasConfig model)
        {
            // The caller's user name and IP go with the model, so the service learns who saved the
            // change.
            var result = CandidaturasConfigService.SaveConfig(model, this.UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        [HttpGet, Route("config/anos")]
        public IHttpActionResult GetAnos()
        {
            var result = CandidaturasConfigService.GetAllAnos();

            return Ok(result);
        }

    }
}
