/*
 * Two token endpoints. One validates a token taken from the URL and returns the
 * Result<BlazorRequestData> from Negotiator unchanged. The other exchanges a token for a new one
 * through InovarAlunosIdentityManager and returns the Token object directly, without a Result
 * wrapper. Both inherit the authentication attributes of BaseApiController.
 */
using galnevex.Services.Responses;
using galnevex.API.InovarAlunos.BlazorRequests;
using galnevex.API.InovarAlunos.Security;

using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/negotiator")]
    public class NegotiatorController : BaseApiController
    {
        [HttpGet, Route("{tk}")]
        public IHttpActionResult Validate(string tk)
        {
            Result<BlazorRequestData> res = Negotiator.ValidateRequest(tk);

            return Ok(res);
        }

        [HttpGet, Route("refreshtoken/{tk}")]
        public IHttpActionResult RefreshToken(string tk)
        {
            InovarAlunosIdentityManager.Token newToken = InovarAlunosIdentityManager.RefreshToken(tk);

            return Ok(newToken);
        }

    }
}
