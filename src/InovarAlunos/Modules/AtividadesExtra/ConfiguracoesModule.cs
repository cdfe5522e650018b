/*
 * Exposes HTTP routes for reading and saving the extra-activities configuration of a school year,
 * removing a period, reading and saving period exceptions, and importing activities from a
 * previous year. Each handler takes its input from the route or the request body, passes it to
 * ConfiguracoesService, and wraps the service result with SuccessWithModelAsJson. The save and
 * import handlers also pass the current identity's user name and IP to the service. Those handlers
 * turn any exception into a 500 with a fixed message, while the read and removal handlers have no
 * catch.
 */
using Nancy;
using Nancy.ModelBinding;
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.AtividadesExtra.Models;

namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    public class ConfiguracoesModule : SecuredModule
    {
        public ConfiguracoesModule()
            : base(EndPointsManager.AtividadesExtraConfiguracoes)
        {
            // The int constraint keeps a non-numeric year from matching this route, so the cast of
            // r.anoLetivo only ever sees an integer value.
            Get["config/{anoLetivo:int}"] = r => GetConfig((int)r.anoLetivo);
            Post["saveConfig"] = r => SaveConfig();

            Post["/periodo/remover"] = r => RemoverPeriodo();

            Get["excecao/{periodo:int}"] = r => GetExcecao((int)r.periodo);
            Post["saveExcecao"] = r => SaveExcecao();

            Post["importacao"] = r => ImportarAtividadesAnoAnterior();
        }

        #region Configurações

        private Nancy.Responses.Negotiation.Negotiator GetConfig(int anoLetivo)
        {
            var respConfiguracoes = ConfiguracoesService.GetConfig(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(respConfiguracoes);
        }

        private Nancy.Responses.Negotiation.Negotiator SaveConfig()
        {
            try
            {
                var model = this.Bind<AtividadeExtraConfigGeralModel>();
                // The cast assumes CurrentUser is an InovarAlunosIdentity. If it is not, an
                // InvalidCastException is thrown inside the try, and the caller gets the generic
                // 500 response.
                InovarAlunosIdentity identity = (InovarAlunosIdentity)base.Context.CurrentUser;

                var respSave = ConfiguracoesService.SaveConfig(model, identity.UserName, identity.IP);

                return Negotiate.SuccessWithModelAsJson(respSave);
            }
            catch (System.Exception)
            {
                // Any exception becomes a 500 whose JSON body is a fixed message, without the
                // exception's details. Callers get the error as a string instead of the usual
                // success model.
                return Negotiate.WithContentType("application/json").WithStatusCode(500).WithModel("Não foi possível efetuar a operação");
            }
        }

        private Nancy.Responses.Negotiation.Negotiator RemoverPeriodo()
        {
            // The period id comes from the request body as a single int, unlike GetExcecao, which
            // reads it from the URL. Any exception here or in the service call is not caught in
            // this module.
            var periodo = this.Bind<int>();
            var respRemover = ConfiguracoesService.RemoverPeriodo(periodo);

            return Negotiate.SuccessWithModelAsJson(respRemover);
        }

        #endregion

        #region Exceções

        private Nancy.Responses.Negotiation.Negotiator GetExcecao(int periodo)
        {
            var respExcecao = ConfiguracoesService.GetExcecao(periodo);
            return Negotiate.SuccessWithModelAsJson(respExcecao);
        }

        private Nancy.Responses.Negotiation.Negotiator SaveExcecao()
        {
            try
            {
                var model = this.Bind<AtividadeExtraPeriodoExcecaoModel>();
                InovarAlunosIdentity identity = (InovarAlunosIdentity)base.Context.CurrentUser;

                var respSave = ConfiguracoesService.SaveExcecao(model, identity.UserName, identity.IP);

                return Negotiate.SuccessWithModelAsJson(respSave);
            }
            catch (System.Exception)
            {
                return Negotiate.WithContentType("application/json").WithStatusCode(500).WithModel("Não foi possível efetuar a operação");
            }
        }

        #endregion

        private Nancy.Responses.Negotiation.Negotiator ImportarAtividadesAnoAnterior()
        {
            try
            {
                // The whole body binds to one list, which reaches the service in a single call
                // together with the caller's user name and IP.
                var atividades = this.Bind<System.Collections.Generic.List<AtividadeToImport>>();
                InovarAlunosIdentity identity = (InovarAlunosIdentity)base.Context.CurrentUser;

                var respSave = ConfiguracoesService.ImportarAtividadesAnoAnterior(atividades, identity.UserName, identity.IP);

                return Negotiate.SuccessWithModelAsJson(respSave);
            }
            catch (System.Exception)
            {
                return Negotiate.WithContentType("application/json").WithStatusCode(500).WithModel("Não foi possível efetuar a operação");
            }
        }
    }
}
