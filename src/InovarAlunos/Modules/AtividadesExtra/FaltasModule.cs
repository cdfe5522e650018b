/*
 * Registers one GET route on a SecuredModule base that reads anoLetivo and idAluno from the URL
 * and returns the result of FaltasService.GetFaltasMenuInicial as a JSON success response.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.Services.AtividadesExtra.Services;
using Nancy.Extensions;
using System.Web;

namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    public class FaltasModule : SecuredModule
    {
        public FaltasModule() : base(EndPointsManager.AtividadesExtraFaltas)
        {
            // The :int constraints let Nancy match only integer segments, so the casts of the
            // dynamic parameters to int succeed.
            Get["get/{anoLetivo:int}/{idAluno:int}"] = r => GetFaltasMenuInicial((int)r.anoLetivo, (int)r.idAluno);
        }

        private Nancy.Responses.Negotiation.Negotiator GetFaltasMenuInicial(int anoLetivo, int idAluno)
        {
            var result = FaltasService.GetFaltasMenuInicial(anoLetivo, idAluno);
            return Negotiate.SuccessWithModelAsJson(result);
        }

    }
}
