/*
 * Exposes one GET endpoint that returns access-permission settings for a group and menu name taken
 * from the route.
 */
using galnevex.API.Services.InovarAlunos;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/permissoes/acesso")]
    public class ConfigureAccessController : BaseApiController
    {
        [HttpGet]
        [Route("config/{grupo}/{nomeMenu}")]
        public IHttpActionResult GetPermissoesAcesso(string grupo, string nomeMenu)
        {
            // The current User is passed along so the service can evaluate access for the caller.
            var result = ConfigureAccessService.GetConfig(User, grupo, nomeMenu);
            return Ok(result);
        }
    }
}
