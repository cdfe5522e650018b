/*
 * Exposes activity endpoints on a secured Nancy module. Each handler takes its values from the
 * route or the request body, calls a static method on AtividadeService or AnaliseService, and
 * passes the service's Result to the SuccessWithModelAsJson negotiator extension. The handlers
 * share no state. Beyond their parameters, the only per-request inputs are the bound body and, for
 * saving, the current user's identity.
 */
namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    using Common;
    using Extensions;
    using Nancy;
    using Nancy.ModelBinding;
    using Nancy.Responses.Negotiation;
    using Security;
    using galnevex.Services.AtividadesExtra;
    using galnevex.Services.AtividadesExtra.Models;
    using galnevex.Services.AtividadesExtra.Services;
    using galnevex.Services.Models;
    using galnevex.Services.Responses;
    using System;
    using System.Collections.Generic;

    public class AtividadesExtraModule : SecuredModule
    {
        /// <summary>
        /// The endpoint key from EndPointsManager goes to SecuredModule. The :int and :bool route
        /// constraints mean a segment like 2023 matches but abc does not, so such requests never
        /// reach these handlers.
        /// </summary>
        public AtividadesExtraModule() : base(EndPointsManager.EntradaAtividadesExtraGestao)
        {
            // Each lambda passes dynamic route values, which are converted to the handler's
            // declared int or bool parameter types at the call.
            Get["atividades/{anoletivo:int}/{isPercursos:bool}"] = r => GetAtividades(r.anoletivo, r.isPercursos);
            Get["all/{anoletivo:int}"] = r => GetAll(r.anoletivo);
            Get["{id:int}"] = r => GetById(r.id);
            Get["byprofessor/{idProfessor:int}/{anoletivo:int}"] = r => GetAtividadesProfessor(r.idProfessor, r.anoLetivo);
            Get["professores/{idAtividade:int}"] = r => GetProfessoresAtividade(r.idAtividade);
            // Save and Delete take their input from the request body, not from the route.
            Post["save"] = r => Save();
            Post["delete"] = r => Delete();
            // Asks the service whether an activity may be removed, without removing it, so a
            // client can check before posting to delete.
            Get["podeapagar/{idAtividade:int}"] = r => PodeEliminar(r.idAtividade);
            Get["professores"] = r => GetProfessores();
            Get["anos/{anoletivo:int}"] = r => GetAnos(r.anoletivo);
            Get["analise/matriculas/{anoletivo:int}"] = r => GetAnaliseMatriculas(r.anoletivo);
        }

        private Negotiator GetAtividadesProfessor(int idProfessor, int anoLetivo)
        {
            Result<List<AtividadeExtraSimples>> result = AtividadeService.GetAtividadesProfessor(idProfessor, anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetProfessoresAtividade(int idAtividade)
        {
            Result<List<AtividadeExtraTecnico>> result = AtividadeService.GetProfessoresAtividade(idAtividade);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetAnaliseMatriculas(int anoLetivo)
        {
            // Unlike the other reads, analysis data comes from AnaliseService and is keyed only by
            // school year.
            Result<List<AtividadeExtraAnalise>> result = AnaliseService.GetMatriculas(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetProfessores()
        {
            Result<List<NamedItem<int>>> result = AtividadeService.GetProfessores();
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetAnos(int anoLetivo)
        {
            Result<List<NamedItem<int>>> result = AtividadeService.GetAnos(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetAtividades(int anoLetivo, bool isPercursos)
        {
            Result<List<AtividadeExtra>> result = AtividadeService.GetAtividades(anoLetivo, isPercursos);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetAll(int anoLetivo)
        {
            Result<List<AtividadeExtraSimples>> result = AtividadeService.GetAll(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetById(int id)
        {
            Result<AtividadeExtra> result = AtividadeService.GetById(id);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Binding, the identity cast and the service call all sit inside the try. A malformed body
        /// or a user that is not an InovarAlunosIdentity therefore ends as a 500 whose JSON model
        /// is a fixed message.
        /// </summary>
        private Negotiator Save()
        {
            try
            {
                var model = this.Bind<AtividadeExtra>();
                // The current user must be an InovarAlunosIdentity, and its UserName and IP are
                // passed to the service alongside the bound activity.
                InovarAlunosIdentity identity = (InovarAlunosIdentity)base.Context.CurrentUser;
                Result result = AtividadeService.Save(model, identity.UserName, identity.IP);
                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                // The model here is a bare message string, not a Result, so clients receive a
                // different JSON shape on failure than on success.
                return base.Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator Delete()
        {
            // The whole body is bound to an int id. Unlike Save, nothing here catches a binding or
            // service exception, so any such exception leaves the handler.
            var id = this.Bind<int>();
            Result result = AtividadeService.Delete(id);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator PodeEliminar(int idAtividade)
        {
            // The non-generic Result carries the service's answer on whether the activity can be
            // removed, with no list payload.
            Result result = AtividadeService.PodeApagarAtividade(idAtividade);
            return Negotiate.SuccessWithModelAsJson(result);
        }
    }
}
