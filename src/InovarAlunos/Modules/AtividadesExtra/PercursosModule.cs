/*
 * Exposes read, enrolment, save and delete operations for percursos as Nancy routes under a
 * secured base path, and each handler delegates to a static PercursosService method. Read routes
 * take integer route segments, call the service and return its Result as JSON. Write routes bind
 * the request body, take the user name and IP from the current InovarAlunosIdentity, and pass them
 * to the service along with the data.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using System;
using System.Collections.Generic;

namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    public class PercursosModule : SecuredModule
    {

        /// <summary>
        /// Each route is relative to the base path given to SecuredModule. The :int constraints
        /// stop a non-integer segment from matching, so such a request never reaches the casts.
        /// </summary>
        public PercursosModule() : base(EndPointsManager.AtividadesExtraPercursos)
        {
            Get["all/{anoletivo:int}"] = r => GetPercursos((int)r.anoletivo);
            Get["{id:int}"] = r => GetById((int)r.id);

            Get["inscricoes/{idAtividadePercurso:int}"] = r => GetInscricoes((int)r.idAtividadePercurso);

            Post["saveInscricao"] = r => SaveInscricao();
            Post["save"] = r => Save();
            
            Post["delete"] = r => Delete();
        }

        private Negotiator GetPercursos(int anoLetivo)
        {
            Result<List<AtividadeExtraPercursoSimples>> result = PercursosService.GetPercursos(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }
        
        private Negotiator GetById(int id)
        {
            Result<AtividadeExtraPercurso> result = PercursosService.GetById(id);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetInscricoes(int idAtividadePercurso)
        {
            Result<List<AtividadeExtraPercursoInscricao>> result = PercursosService.GetInscricoes(idAtividadePercurso);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator SaveInscricao()
        {
            try
            {
                // The body must be a JSON array. The whole list is bound and passed to the service
                // in a single call, together with the caller's name and IP.
                List<AtividadeExtraPercursoInscricao> inscricao = this.Bind();
                // The cast sits inside the try, so a missing or differently typed user gets the
                // same 500 response as a failed save.
                InovarAlunosIdentity identity = (InovarAlunosIdentity)Context.CurrentUser;
                
                AtividadeExtraInscreverResult result = PercursosService.SavePercursoInscricao(inscricao, identity.UserName, identity.IP);
                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                // A failure during binding or saving becomes a 500 whose JSON body is a fixed
                // message, so the caller gets a response instead of an unhandled error.
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }
        
        private Negotiator Save()
        {
            try
            {
                // Binds a single percurso object rather than a list, and sends it with the same
                // identity fields.
                AtividadeExtraPercurso param = this.Bind();
                InovarAlunosIdentity identity = (InovarAlunosIdentity)Context.CurrentUser;
                
                Result result = PercursosService.Save(param, identity.UserName, identity.IP);
                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator Delete()
        {
            // Binds the request body straight to an int id. This method has no try, so binding or
            // service exceptions are not turned into the fixed 500 message here.
            int id = this.Bind();
            Result result = PercursosService.Delete(id);
            return Negotiate.SuccessWithModelAsJson(result);
        }
    }
}
