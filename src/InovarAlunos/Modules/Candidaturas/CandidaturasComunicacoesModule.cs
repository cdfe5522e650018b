/*
 * Serves the communications side of application management: e-mail templates, sending
 * communications, e-mail validation, payment e-mail resends and lists and searches of
 * communications. Each route maps to a private handler that binds the body or a route value, calls
 * a static service and returns its result as JSON. Handlers that bind a body catch any exception
 * and answer 500 with a fixed message. The GET handlers have no such guard, so their exceptions
 * reach Nancy's own error handling. Saving a template and sending a communication pass the name
 * and IP of the user set on the request context.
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
    public class CandidaturasComunicacoesModule : SecuredModule
    {
        public CandidaturasComunicacoesModule() : base(EndPointsManager.EntradaCandidaturasGestao)
        {
            Get["comunicacoes/templates/all/{oficiais}"] = r => GetAllComunicacoesTemplate(r.Oficiais);
            Get["comunicacoes/templates/{id:int}"] = r => GetComunicacaoTemplateById(r.id);
            Post["comunicacoes/templates/add"] = r => SaveComunicacaoTemplate();
            Post["comunicacoes/templates/delete"] = r => DeleteComunicacaoTemplate();
            Post["comunicacoes/comunicar"] = r => Comunicar();
            Post["comunicacoes/validaremail"] = r => ValidarEmail();
            Get["comunicacoes/estado/{id:int}"] = r => GetEstado(r.id);
            Get["comunicacoes/"] = r => GetComunicacoes();
            Post["comunicacoes/pesquisa"] = r => ComunicacoesPesquisa();
            Post["comunicacoes/pagamento/resend"] = r => RenovacaoResendEmail();
        }

        private Nancy.Responses.Negotiation.Negotiator RenovacaoResendEmail()
        {
            try
            {
                // The body is bound as a single int id; a body that cannot be bound throws into
                // the catch below.
                var id = this.Bind<int>();

                var result = CandidaturasComunicarService.TryResendEmailPagamento(id);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {

                // Any exception, from binding or from the service, gives status 500 with this
                // fixed text as the JSON model, so the caller never sees the cause.
                return Negotiate
                        .WithStatusCode(500)
                        .WithContentType("application/json")
                        .WithModel("Não foi possível efetuar a operação");
            }
        }

        private Nancy.Responses.Negotiation.Negotiator GetEstado(int id)
        {
            // There is no try here, so an exception from the service does not become this
            // handler's 500 message.
            var estadoComunicacao = CandidaturasComunicarService.GetEstadoComunicacao(id);

            return Negotiate.SuccessWithModelAsJson(estadoComunicacao);
        }

        private Nancy.Responses.Negotiation.Negotiator GetAllComunicacoesTemplate(bool oficiais)
        {
            var templates = CandidaturasTemplatesService.GetAll(oficiais);
            return Negotiate.SuccessWithModelAsJson(templates);
        }

        private Nancy.Responses.Negotiation.Negotiator GetComunicacaoTemplateById(int id)
        {
            var template = CandidaturasTemplatesService.GetById(id);
            return Negotiate.SuccessWithModelAsJson(template);
        }

        private Nancy.Responses.Negotiation.Negotiator SaveComunicacaoTemplate()
        {
            try
            {
                var model = this.Bind<CandidaturaTemplateEmailModel>();

                // A null CurrentUser casts to null and the next line throws on UserName, while a
                // user of another type throws at the cast; either way the catch answers 500.
                var user = ((InovarAlunosIdentity)this.Context.CurrentUser);
                // The user's name and IP are passed to the service together with the bound
                // template.
                var result = CandidaturasTemplatesService.Save(model, user.UserName, user.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {

                return Negotiate
                        .WithStatusCode(500)
                        .WithContentType("application/json")
                        .WithModel("Não foi possível efetuar a operação");
            }
        }

        private Nancy.Responses.Negotiation.Negotiator DeleteComunicacaoTemplate()
        {
            try
            {
                // As in the resend handler, the body is a bare int id.
                var id = this.Bind<int>();

                var result = CandidaturasTemplatesService.DeleteById(id);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {

                return Negotiate
                        .WithStatusCode(500)
                        .WithContentType("application/json")
                        .WithModel("Não foi possível efetuar a operação");
            }
        }

        private Nancy.Responses.Negotiation.Negotiator Comunicar()
        {
            try
            {
                var model = this.Bind<CandidaturaComunicarModel>();

                var user = ((InovarAlunosIdentity)this.Context.CurrentUser);
                // The base URL is taken from the current Nancy context, and this route always
                // passes false as the third argument; user name and IP follow as in the template
                // save.
                var result = CandidaturasComunicarService.Comunicar(model, galnevex.API.Extensions.NancyExtensions.GetBaseUrl(this.Context), false, user.UserName, user.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {

                return Negotiate
                        .WithStatusCode(500)
                        .WithContentType("application/json")
                        .WithModel("Não foi possível efetuar a operação");
            }
        }

        private Nancy.Responses.Negotiation.Negotiator ValidarEmail()
        {
            try
            {
                var model = this.Bind<CandidaturaValidarEmailModel>();

                // No user is read here, unlike the save and send handlers.
                var result = CandidaturasComunicarService.ValidarEmail(model);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {

                return Negotiate
                        .WithStatusCode(500)
                        .WithContentType("application/json")
                        .WithModel("Não foi possível efetuar a operação");
            }
        }

        private Nancy.Responses.Negotiation.Negotiator GetListaFormulariosSemResposta()
        {
            var formularios = ComunicacoesService.GetListaFormulariosSemResposta();

            return Negotiate.SuccessWithModelAsJson(formularios);
        }

        private Nancy.Responses.Negotiation.Negotiator GetComunicacoes()
        {
            // Takes no input from the request; the POST pesquisa route is the one that accepts
            // filters.
            var comunicacoes = ComunicacoesService.GetComunicacoes();

            return Negotiate.SuccessWithModelAsJson(comunicacoes);
        }

        private Nancy.Responses.Negotiation.Negotiator ComunicacoesPesquisa()
        {
            try
            {
                // The filters are bound from the body into a ComunicacaoPesquisa and passed whole
                // to the service.
                var filtros = this.Bind<ComunicacaoPesquisa>();

                var comunicacoes = ComunicacoesService.ComunicacoesPesquisa(filtros);

                return Negotiate.SuccessWithModelAsJson(comunicacoes);
            }
            catch (Exception)
            {
                return Negotiate
                        .WithStatusCode(500)
                        .WithContentType("application/json")
                        .WithModel("Não foi possível efetuar a operação");
            }
        }
    }
}
