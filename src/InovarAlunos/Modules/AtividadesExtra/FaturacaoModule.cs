/*
 * Registers two GET routes on a SecuredModule base, each taking anoLetivo from the URL and
 * returning a FaturacaoService result as a JSON success response: one for GetPlanosFaturacao, one
 * for EstaLigadoFaturacao.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.Services.AtividadesExtra.Services;
using Nancy.Extensions;
using System.Web;

namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    public class FaturacaoModule : SecuredModule
    {
        public FaturacaoModule() : base(EndPointsManager.AtividadesExtraFaturacao)
        {
            // Both routes use an :int constraint, so Nancy matches only numeric years and the
            // (int) casts on the dynamic parameters succeed.
            Get["planos/{anoLetivo:int}"] = r => GetPlanosFaturacao((int)r.anoLetivo);
            Get["ligado/{anoLetivo:int}"] = r => TemLigacaoFaturacao((int)r.anoLetivo);
        }

        private Nancy.Responses.Negotiation.Negotiator GetPlanosFaturacao(int anoLetivo)
        {
            var result = FaturacaoService.GetPlanosFaturacao(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Backs the "ligado" route; the handler name differs from the service method it calls,
        /// EstaLigadoFaturacao.
        /// </summary>
        private Nancy.Responses.Negotiation.Negotiator TemLigacaoFaturacao(int anoLetivo)
        {
            var result = FaturacaoService.EstaLigadoFaturacao(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

    }
}
