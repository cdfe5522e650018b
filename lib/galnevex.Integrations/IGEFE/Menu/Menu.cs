/*
 * Two attributes gate Web API actions by menu permission: the class attribute names a controller's
 * menu and says whether administrators bypass the check. The method attribute runs as an
 * authorization filter before the action and reads that class attribute. It takes the menu from
 * the class attribute unless its own constructor named one, then asks ConfigureAccessService for
 * the user's permission. A refusal sets the response, so the action never runs.
 */
using galnevex.API.InovarAlunos.Security;
using galnevex.API.Services.InovarAlunos;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>The menu whose access a controller's actions need, and whether administrators always have it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AcessoMenuControllerAttribute : Attribute
    {
        public string Grupo { get; }
        public string Nome { get; }
        /// <summary>
        /// Set as a named argument; this is the only source of the administrator bypass, since the
        /// action attribute has no such setting.
        /// </summary>
        public bool AdministradorTemAcesso { get; set; }

        public AcessoMenuControllerAttribute(string grupo, string nome)
        {
            Grupo = grupo;
            Nome = nome;
        }
    }

    /// <summary>
    /// Refuses the action to a user whose profile lacks the menu's access at the level asked
    /// (the menu is the controller's unless named): 403, or 204 when RecusaSemConteudo.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AcessoMenuAttribute : AuthorizationFilterAttribute
    {
        /// <summary>
        /// Null when the parameterless or level-only constructor is used, so OnAuthorization falls
        /// back to the controller's menu.
        /// </summary>
        readonly string grupo;
        readonly string nome;
        readonly NivelAcessoMenu nivel;

        public bool RecusaSemConteudo { get; set; }

        public AcessoMenuAttribute() : this(NivelAcessoMenu.Consultar) { }

        public AcessoMenuAttribute(NivelAcessoMenu nivel)
        {
            this.nivel = nivel;
        }

        public AcessoMenuAttribute(string grupo, string nome) : this(NivelAcessoMenu.Consultar)
        {
            this.grupo = grupo;
            this.nome = nome;
        }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var controlador = actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<AcessoMenuControllerAttribute>().FirstOrDefault();
            var user = actionContext.RequestContext.Principal as InovarAlunosPrincipal;
            // A principal of any other type, or none at all, is refused without looking at
            // permissions.
            if (user != null && TemAcesso(user, grupo ?? controlador?.Grupo, nome ?? controlador?.Nome, nivel, controlador?.AdministradorTemAcesso ?? false))
                return;
            actionContext.Response = RecusaSemConteudo
                ? actionContext.Request.CreateResponse(HttpStatusCode.NoContent)
                : actionContext.Request.CreateResponse(HttpStatusCode.Forbidden);
        }

        public static bool TemAcesso(InovarAlunosPrincipal user, string grupo, string nome, NivelAcessoMenu nivel, bool administradorTemAcesso)
        {
            if (administradorTemAcesso && user.E_Administrador()) return true;
            var permissao = ConfigureAccessService.GetConfig(user, grupo, nome);
            if (!permissao.Ok) return false;
            switch (nivel)
            {
                // Editing and deleting need their flag and no read-only mark; Consultar, the
                // default level, needs only a found permission.
                case NivelAcessoMenu.Editar: return permissao.Value.Editar && !permissao.Value.SoConsulta;
                case NivelAcessoMenu.Apagar: return permissao.Value.Apagar && !permissao.Value.SoConsulta;
                default: return true;
            }
        }
    }
}
