/*
 * Serves two read-only school routes: the logo as a JPEG image, or an empty response when none is
 * returned, and the school's print name as JSON.
 */
using ESBDal;
using galnevex.API.Common;
using galnevex.API.Extensions;
using InovarDal.Model.ESB;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using Nancy.Responses.Negotiation;

namespace galnevex.API.InovarAlunos.Modules.Escola
{
    public class EscolaModule : SecuredModule
    {
        public EscolaModule()
            : base(EndPointsManager.EntradaEscola)
        {
            Get["logo"] = r => GetLogotipoEscola();
            Get["nome"] = r => GetNome();
        }

        private Nancy.Response GetLogotipoEscola()
        {
            byte[] logo = ImagensService.GetLogoEscola(1);

            return MyResponses.ImageOrNoContent(logo, "image/jpeg");
        }

        private Negotiator GetNome()
        {
            // A new EscolaService is created for each request, and only the NomeImpressao property
            // of the returned data is sent.
            string nome = new EscolaService().Get_DadosEscola(1).NomeImpressao;

            return Negotiate.SuccessWithModelAsJson(nome);
        }
    }
}
