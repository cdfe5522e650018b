using galnevex.API.Common.Binding;
using galnevex.API.InovarAlunos.Security;
using Nancy;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;

namespace galnevex.API
{
    /// <summary>
    /// Nancy's start: the modules of this assembly, the multipart binder, and the user of each
    /// request read from the same headers that the Web API filter reads.
    /// </summary>
    public class NancyBootstrapper : DefaultNancyBootstrapper
    {
        public NancyBootstrapper()
        {
            ModelBinders.Add(new MultipartJsonBinder());
        }

        public override void RequestStartup(NancyContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Url.ToString());
            foreach (var header in context.Request.Headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            var user = InovarAlunosIdentityManager.ValidateUser(new HttpActionContext
            {
                ControllerContext = new HttpControllerContext { Request = request }
            })?.User;

            if (user != null && user.IsAuthenticated)
            {
                context.CurrentUser = user;
            }
        }
    }
}
