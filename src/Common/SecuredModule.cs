/*
 * Provides Nancy module base classes that turn away requests with no current user. Each
 * constructor registers a before-hook that answers 403 Forbidden and then adds Nancy's
 * authentication requirement, so every route of a derived module goes through both checks.
 */
using Nancy;
using Nancy.Security;
using Nancy.Responses;

namespace galnevex.API.Common
{
    public class GalmelioAlunosSecuredModule : SecuredModule
    {
        public GalmelioAlunosSecuredModule()
        {
        }
    }

    public class SecuredModuleSemHTTPS : NancyModule
    {
        public SecuredModuleSemHTTPS(string basepath) : base(basepath)
        {
            // Returning null lets the request go on to the route. This hook is added before
            // RequiresAuthentication, so it runs first, and a request without a user gets 403
            // here.
            this.Before += ctx =>
            {
                if (Context.CurrentUser == null)
                    return new HtmlResponse(HttpStatusCode.Forbidden);

                return null;
            };

            this.RequiresAuthentication();
        }
        /// <summary>
        /// With the parameterless form, routes are mapped from the module root because the base
        /// path is empty.
        /// </summary>
        public SecuredModuleSemHTTPS() : this("") { }
    }

    public class SecuredModule : NancyModule
    {
        public SecuredModule(string basepath) : base(basepath)
        {
            this.Before += ctx =>
            {
                var context = ctx.Request;

                if (Context.CurrentUser == null)
                    return new HtmlResponse(HttpStatusCode.Forbidden);

                return null;
            };

            this.RequiresAuthentication();
        }
        public SecuredModule() : this("") { }
    }
}
