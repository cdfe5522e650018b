/*
 * Endpoint through which the middleware AI application stores its access key, with the
 * MiddlewareAI API key filter in front of it. A missing or blank key is rejected with 400 before
 * anything is saved, and any other key goes straight to MiddlewareAIAccessKeyService.
 */
using System.Web.Http;

using galnevex.API.Models;
using galnevex.API.MiddlewareAI.Security;
using galnevex.Services.Responses;
using galnevex.Integrations.MiddlewareAI;

namespace galnevex.API.MiddlewareAI.Controllers
{
    [RoutePrefix("api/middlewareai")]
    [MiddlewareAIAuthentication]
    public class MiddlewareAIController : ApiController
    {
        /// <summary>
        /// Guarda a chave de acesso na aplicação middleware AI.
        /// </summary>
        /// <param name="model">Chave de acesso.</param>
        [HttpPost]
        [Route("accesskey")]
        public IHttpActionResult SetAccessKey(MiddlewareAIAccessKeyModel model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.Key))
            {
                return BadRequest("Key é obrigatória.");
            }

            MiddlewareAIAccessKeyService.SaveAccessKey(model.Key);

            return Ok();
        }
    }
}
