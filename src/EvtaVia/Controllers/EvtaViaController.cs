/*
 * Web API endpoint that receives presentation callbacks for a stored resource link. It hands the
 * payload to EvtaViaService and turns the returned Result into an HTTP response, and the EvtaVia
 * authentication filter runs before the action.
 */
using System.Web.Http;
using galnevex.API.Common.HttpActionResults;

using galnevex.API.EvtaVia.Security;
using galnevex.API.EvtaVia.Services;
using galnevex.API.EvtaVia.Models;
using galnevex.Services.CredentialManager;
using Newtonsoft.Json.Linq;

namespace galnevex.API.EvtaVia.Controllers
{
    [RoutePrefix("api/evtavia")]
    [EvtaViaAuthentication]
    public class EvtaViaController : ApiController
    {

        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("sumarios/callback/{id:int}")]
        public IHttpActionResult SumariosRecursosCallback(int id, [FromBody] EvtaViaCallbackModel model)
        {
            var result = EvtaViaService.SumariosRecursosCallback(id, model);
            // A Result with Ok false becomes a 400 carrying the service message, and anything else
            // becomes a 200 with an empty body.
            if (!result.Ok)
            {
                return BadRequest(result.Message);
            }
            return Ok();
        }

    }
}
