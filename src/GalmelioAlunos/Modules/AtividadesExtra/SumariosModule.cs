/*
 * Maps HTTP routes under the EndPointsManager.AtividadesExtraSumarios base path that read, create,
 * save and delete summaries. Each route delegates to SumariosService and returns the result as
 * JSON with status 200. Because the module derives from SecuredModule, every route needs an
 * authenticated user, and the save and delete routes pass that user's name and IP on to the
 * service.
 */
using Nancy.ModelBinding;
using System;
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.GalmelioAlunos.Security;
using galnevex.Services.Responses;
using galnevex.Services.AtividadesExtra.Models;

namespace galnevex.API.GalmelioAlunos.Modules.AtividadesExtra
{
    public class SumariosModule : SecuredModule
    {
        public SumariosModule() : base(EndPointsManager.AtividadesExtraSumarios)
        {
            Get["atividade/{idAtividade:int}/"] = r => GetByAtividade((int)r.idAtividade);
            Get["{idSumario:int}/"] = r => GetById((int)r.idSumario);
            // The int and datetime constraints make Nancy parse these segments, so this route
            // matches only when both parse.
            Get["new/{idAtividade:int}/{data:datetime}"] = r => GetNew((int)r.idAtividade, (DateTime)r.data);
            Get["assinaturas/{idSumario:int}/"] = r => GetProfessoresPresentes((int)r.idSumario);
            Post["save"] = r => Save();
            Post["delete"] = r => Delete();
        }

        #region Get's        
        private Nancy.Responses.Negotiation.Negotiator GetByAtividade(int idAtividade)
        {
            var res = galnevex.Services.AtividadesExtra.Services.SumariosService.GetByAtividade(idAtividade);
            return Negotiate.SuccessWithModelAsJson(res);
        }

        private Nancy.Responses.Negotiation.Negotiator GetById(int idSumario)
        {
            var res = galnevex.Services.AtividadesExtra.Services.SumariosService.GetById(idSumario);
            return Negotiate.SuccessWithModelAsJson(res);
        }

       private Nancy.Responses.Negotiation.Negotiator GetNew(int idAtividade, DateTime data)
       {
            var res = galnevex.Services.AtividadesExtra.Services.SumariosService.GetNew(idAtividade, data);
            return Negotiate.SuccessWithModelAsJson(res);
       }

        private Nancy.Responses.Negotiation.Negotiator GetProfessoresPresentes(int idSumario)
        {
            var res = galnevex.Services.AtividadesExtra.Services.SumariosService.GetProfessoresPresentes(idSumario);
            return Negotiate.SuccessWithModelAsJson(res);
        }

        #endregion

        #region Post's
        private Nancy.Responses.Negotiation.Negotiator Save()
        {
            try
            {
                var p = this.Bind<AtividadeExtraSumario>();

                // The cast expects the current user to be a GalmelioAlunosIdentity;
                // SecuredModule's hooks have already made sure a user exists.
                var user = (GalmelioAlunosIdentity)Context.CurrentUser;

                var res = galnevex.Services.AtividadesExtra.Services.SumariosService.Save(p, user.UserName, user.IP);

                return Negotiate.SuccessWithModelAsJson(res);
            }
            catch (Exception ex)
            {
                // Any failure in binding, in the cast or in the service becomes status 500, with
                // the exception message as the JSON model.
                return Negotiate.WithStatusCode(500).WithContentType("application/json").WithModel(ex.Message);
            }
        }

        private Nancy.Responses.Negotiation.Negotiator Delete()
        {
            // The request body is bound to a bare int id. Unlike Save, there is no try/catch here,
            // so exceptions go on to Nancy's own error handling.
            var p = this.Bind<int>();
            var user = (GalmelioAlunosIdentity)Context.CurrentUser;

            var res = galnevex.Services.AtividadesExtra.Services.SumariosService.Delete(p, user.UserName, user.IP);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        #endregion
    }
}
