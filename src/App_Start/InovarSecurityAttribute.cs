/*
 * Web API action filter that checks every action call before it runs: plain-HTTP requests get 403
 * unless their host contains the IgnoreHttpsFromIP setting, and then
 * InovarAlunosIdentityManager.ValidateUser decides between installing an InovarAlunosPrincipal and
 * returning 401. Assigning actionContext.Response short-circuits the pipeline, so the action never
 * executes.
 */
using galnevex.API.InovarAlunos.Security;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace galnevex.API.App_Start
{
    public class InovarSecurityAttribute : ActionFilterAttribute
    {
        public InovarSecurityAttribute()
        {
        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            InovarAlunosIdentity user = null;

            if (actionContext.Request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {
                // Caso não tenha HTTPS, verifica se o endereço de rede não é nulo
                var ignoreHttpsFromIP = ConfigurationManager.AppSettings["IgnoreHttpsFromIP"];

                // Without the setting there is no exemption, so any non-HTTPS request is refused.
                if (ignoreHttpsFromIP == null)
                {
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return;
                }
                else
                {
                    // Caso o endereço de rede esteja presente, verifica se o host atual bate com o endereço de rede cadastrado
                    var belongs = actionContext.Request.RequestUri.Host.Contains(ignoreHttpsFromIP);

                    if (belongs == false)
                    {
                        actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                        return;
                    }
                }
            }

            var userAndPerfis = InovarAlunosIdentityManager.ValidateUser(actionContext);
            // A null result from ValidateUser leaves user null and falls into the 401 branch.
            user = userAndPerfis?.User;

            if (user != null && user.IsAuthenticated)
            {
                // The principal carries the user's Perfis so later code sees them through
                // RequestContext.Principal.
                actionContext.ControllerContext.RequestContext.Principal = new InovarAlunosPrincipal(user, userAndPerfis.Perfis.ToArray());
            }
            else
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                actionContext.Response.ReasonPhrase = "Unauthorized";
                actionContext.Response.RequestMessage = actionContext.Request;
            }
        }
    }
}
