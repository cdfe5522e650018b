/*
 * Serves analysis figures for applications on two GET routes, both answered by
 * CandidaturasAnaliseService.GetGeral and returned as JSON.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.Services.Candidaturas.Services;
using System;

namespace galnevex.API.InovarAlunos.Modules.Candidaturas
{
    public class CandidaturasAnaliseModule : SecuredModule
    {
        public CandidaturasAnaliseModule() : base(EndPointsManager.EntradaCandidaturasAnalise)
        {
            // The datetime and int constraints mean a path whose segments do not parse as those
            // types does not match these routes.
            Get["geral/{data:datetime}"] = r => GetGeral(r.data);
            Get["distribuicao/{data:datetime}/{anoletivo:int}"] = r => GetDistribuicao(r.data, r.anoletivo);
        }

        private Nancy.Responses.Negotiation.Negotiator GetGeral(DateTime data)
        {
            // A null second argument asks for the general figures; GetDistribuicao passes the
            // destination school year in its place.
            var result = CandidaturasAnaliseService.GetGeral(data, null);

            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Nancy.Responses.Negotiation.Negotiator GetDistribuicao(DateTime data, int anoLetivoDestino)
        {
            var result = CandidaturasAnaliseService.GetGeral(data, anoLetivoDestino);

            return Negotiate.SuccessWithModelAsJson(result);
        }
    }
}
