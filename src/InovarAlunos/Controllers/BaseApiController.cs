/*
 * Base for the API controllers. It requires authentication through InovarAuthentication plus
 * Authorize, and exposes the current user typed as InovarAlunosPrincipal along with its identity.
 */
using galnevex.API.InovarAlunos.Security;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [InovarAuthentication]
    [Authorize]
    public class BaseApiController : ApiController
    {
        public InovarAlunosIdentity UserIdentity => User.Identity;
        /// <summary>
        /// The cast throws InvalidCastException if the authenticated principal is any other type.
        /// </summary>
        public new InovarAlunosPrincipal User => (InovarAlunosPrincipal)base.User;
    }
}
