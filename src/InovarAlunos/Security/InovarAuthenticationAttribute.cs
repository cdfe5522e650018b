/*
 * A Web API authentication filter that turns request headers into an InovarAlunosPrincipal. It
 * requires HTTPS unless the host contains the IgnoreHttpsFromIP setting, then hands header
 * validation to InovarAlunosIdentityManager.ValidateUser. For back-office InovarAlunos logins it
 * also looks up the teacher key and rejects a Perfil that is not among the roles. The challenge
 * step calls ChallengeWith with the Basic scheme and an optional realm.
 */
using galnevex.API.Common.HttpActionResults;
using galnevex.API.Common.Security.BasicAuthentication;
using InovarDal;
using InovarServices.EnsinoBasico;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Security;

namespace galnevex.API.InovarAlunos.Security
{
    public class InovarAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        public string Realm { get; set; }
        /// <summary>
        /// False, so only one instance of this filter runs for an action.
        /// </summary>
        public bool AllowMultiple => false;

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var request = context.Request;
            if (request.RequestUri.Scheme != System.Uri.UriSchemeHttps)
            {
                var listIP = ConfigurationManager.AppSettings["IgnoreHttpsFromIP"];
                if(listIP == null)
                {
                    context.ErrorResult = new ForbiddenResult(request);
                    return;
                }
                if (!request.RequestUri.Host.Contains(listIP))
                {
                    context.ErrorResult = new ForbiddenResult(request);
                    return;
                }
            }

            var userAndPerfis = InovarAlunosIdentityManager.ValidateUser(context.ActionContext);
            var user = userAndPerfis?.User;

            if (user == null || !user.IsAuthenticated)
            {
                // Context.Principal is left unset, so the request stays unauthenticated.
                context.ErrorResult = new AuthenticationFailureResult("", request);
            }
            else
            {
                // Only InovarAlunos sessions with a positive UserId count as back-office;
                // negotiator identities have no Scope and skip both the teacher lookup and the
                // Perfil check.
                var userLoginPerfilNoBackOffice = user.Scope == "InovarAlunos" && user.UserId > 0;

                var userPerfis = userAndPerfis.Perfis ?? new List<string>();

                if (userLoginPerfilNoBackOffice)
                {
                    //Setting PK no userIdentity logo no Autenticate acessando a classe ProfessorServiceNovoLayout para 
                    // fazer a busca dos PK pelo pkUtilizador
                    user.IDProfessorInicioSessao = new ProfessorServiceNovoLayout().DaPKProfessorPeloPKUtilizador(user.UserId);
                }

                var principal = new InovarAlunosPrincipal(user, userPerfis.ToArray());

                // This runs after the principal is built because CheckPerfilValido reads the
                // principal's roles.
                if (userLoginPerfilNoBackOffice && !principal.CheckPerfilValido())
                {
                    context.ErrorResult = new ForbiddenResult(request);
                    return;
                }

                context.Principal = principal;
            }
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            Challenge(context);
            return Task.FromResult(0);
        }

        private void Challenge(HttpAuthenticationChallengeContext context)
        {
            string parameter;

            // With no Realm, ChallengeWith receives a null parameter.
            if (String.IsNullOrEmpty(Realm))
                parameter = null;
            else
                // A correct implementation should verify that Realm does not contain a quote character unless properly
                // escaped (precededed by a backslash that is not itself escaped).
                parameter = "realm=\"" + Realm + "\"";

            context.ChallengeWith("Basic", parameter);
        }
    }
}
