/*
 * Reads and saves the application-process configuration and lists the available years, all through
 * CandidaturasConfigService. The two GET routes return service data as JSON directly. The save
 * route binds a CandidaturasConfig from the body and sends it to the service with the current
 * user's name and IP.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Candidaturas.Services;
using Nancy.ModelBinding;
using System;

namespace galnevex.API.InovarAlunos.Modules.Candidaturas
{
    public class CandidaturasConfigModule : SecuredModule
    {
        public CandidaturasConfigModule() : base(EndPointsManager.EntradaCandidaturasGestao)
        {
            Get["config"] = r => GetConfig();
            Post["config/save"] = r => SaveConfig();
            Get["config/anos"] = r => GetAnos();
        }

        private Nancy.Responses.Negotiation.Negotiator GetAnos()
        {
            var anos = CandidaturasConfigService.GetAllAnos();
            return Negotiate.SuccessWithModelAsJson(anos);
        }

        private Nancy.Responses.Negotiation.Negotiator GetConfig()
        {
            var config = CandidaturasConfigService.GetConfig();
            return Negotiate.SuccessWithModelAsJson(config);
        }

        private Nancy.Responses.Negotiation.Negotiator SaveConfig()
        {
            try
            {
                var model = this.Bind<CandidaturasConfig>();

                // A null CurrentUser casts to null and the next line throws on UserName, while a
                // user of another type throws at the cast itself; both end in the catch's 500.
                var user = (InovarAlunosIdentity)this.Context.CurrentUser;
                var result = CandidaturasConfigService.SaveConfig(model, user.UserName, user.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {

                // A failure returns status 500 with a fixed message as the JSON model. The
                // other handlers that bind a body all follow this pattern.
                return Negotiate
                        .WithStatusCode(500)
                        .WithContentType("application/json")
                        .WithModel("Não foi possível efetuar a operação");
            }
        }
    }
}
