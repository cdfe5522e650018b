/*
 * Serves evaluations for one student-activity id. A GET reads a list of evaluation models from
 * AvaliacaoService. A POST binds a single evaluation from the body and saves it through the same
 * service together with the current user's name and IP.
 */
namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    using Common;
    using Extensions;
    using Nancy;
    using Nancy.ModelBinding;
    using Nancy.Responses.Negotiation;
    using Security;
    using galnevex.Services.AtividadesExtra.Models;
    using galnevex.Services.AtividadesExtra.Services;
    using galnevex.Services.Responses;
    using System;
    using System.Collections.Generic;

    public class AvaliacaoModule : SecuredModule
    {
        public AvaliacaoModule() : base(EndPointsManager.AtividadesExtraAvaliacao)
        {
            // The single int segment is passed on as IdAtividadeAluno. Because the service returns
            // a list, one id can yield several evaluation records.
            Get["{idAtividadeAluno:int}"] = r => GetAvaliacaoPorMatricula(r.idAtividadeAluno);
            Post["save"] = r => SaveAvaliacao();
        }
        public Negotiator GetAvaliacaoPorMatricula(int IdAtividadeAluno)
        {
            Result<List<AtividadesExtraAvaliacaoModel>> result = AvaliacaoService.GetAvaliacaoPorMatricula(IdAtividadeAluno);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Any exception from binding, the identity cast or the save becomes a 500 carrying a
        /// fixed message. The user name and IP are recorded with the evaluation.
        /// </summary>
        private Negotiator SaveAvaliacao()
        {
            try
            {
                // The whole AtividadesExtraAvaliacaoModel is read from the request body, so the
                // route carries no id for this save.
                var model = this.Bind<AtividadesExtraAvaliacaoModel>();
                InovarAlunosIdentity identity = (InovarAlunosIdentity)base.Context.CurrentUser;
                Result result = AvaliacaoService.SaveAvaliacao(model, identity.UserName, identity.IP);
                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                // The failure model is a plain string, unlike the Result returned on success, so
                // clients must handle both shapes.
                return base.Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }
    }
}
