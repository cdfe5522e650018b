/*
 * Serves the daily-record HTTP endpoints for writing, reading and exporting records, and is built
 * on the same EndPointsManager.RegistoDiario value as RegistoDiarioGestaoModule. The constructor
 * maps each route to a private handler that makes one RegistoDiarioService call. The read handlers
 * return the result as JSON and catch nothing. The save and delete handlers catch any exception
 * and answer 500 with a fixed message. ExportGrid alone returns a raw Response built by
 * MyResponses.XLSXOrNoContent instead of negotiated JSON.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using System;
using System.Collections.Generic;

namespace galnevex.API.InovarAlunos.Modules.RegistoDiario
{
    /// <summary>
    /// Module para gerir RegistoDiario
    /// </summary>
    /// <seealso cref="galnevex.API.Common.SecuredModule" />
    public class RegistoDiarioModule : SecuredModule
    {
        #region Initialization

        /// <summary>
        /// Inicializa uma nova instância da classe <see cref="RegistoDiarioModule"/>.
        /// </summary>
        public RegistoDiarioModule() : base(EndPointsManager.RegistoDiario)
        {
            #region registodiario

            Post["save"] = r => SaveRegistoDiario();

            // Delete takes the record id from the request body, not from the route.
            Post["delete"] = r => DeleteRegistoDiario();

            // OBTER DA TURMA
            Get["registosdiariosturma/{idTurma:int}"] = r => GetRegistosDiariosDaTurma(r.idTurma);

            Get["configuracaobyturma/{idTurma:int}"] = r => GetConfiguracaoByTurma(r.idTurma);

            // The int constraint on the first segment stops literal two-segment paths such as
            // exportgrid/5 or configuracaobyturma/5 from matching this pattern.
            Get["{idRegistoDiario:int}/{idTurma:int}"] = r => GetRegistoDiario(r.idRegistoDiario, r.idTurma);
            
            // OBTER 1
            Get["{idRegistoDiario:int}"] = r => GetRegistoDiario(r.idRegistoDiario);

            Get["exportgrid/{idRegistoDiario:int}"] = r => ExportGrid(r.idRegistoDiario);

            #endregion registodiario
        }
        #endregion Initialization

        #region REGISTODIARIO

        private Negotiator SaveRegistoDiario()
        {
            try
            {
                var model = this.Bind<RegistoDiarioModel>();
                // A user that is not an InovarAlunosIdentity makes the cast throw, and a null user
                // makes the next line throw; both are caught below.
                var user = (InovarAlunosIdentity)Context.CurrentUser;

                var result = RegistoDiarioService.SaveRegistoDiario(model, user.UserName, user.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                // The exception is discarded, so the client gets only status 500 and this fixed
                // message.
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError)
                                .WithContentType("application/json")
                                .WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator DeleteRegistoDiario()
        {
            try
            {
                // The id is bound from the request rather than the route, and any exception from
                // binding or the service falls into the catch below.
                int idRegistoDiario = this.Bind<int>();

                var result = RegistoDiarioService.DeleteRegistoDiario(idRegistoDiario);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError)
                                .WithContentType("application/json")
                                .WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator GetRegistosDiariosDaTurma(int idTurma)
        {
            List<RegistoDiarioTurmaModel> result = RegistoDiarioService.GetRegistosDiariosDaTurma(idTurma);

            return Negotiate.SuccessWithModelAsJson(result);
        }
        
        private Negotiator GetConfiguracaoByTurma(int idTurma)
        {
            var result = RegistoDiarioService.GetConfiguracaoByTurma(idTurma);

            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Serves the two-segment route, where the class id travels with the record id to the
        /// service.
        /// </summary>
        private Negotiator GetRegistoDiario(int idRegistoDiario, int idTurma)
        {
            var result = RegistoDiarioService.GetRegistoDiario(idRegistoDiario, idTurma);

            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// This overload serves the single-segment route and passes only the record id.
        /// </summary>
        private Negotiator GetRegistoDiario(int idRegistoDiario)
        {
            var result = RegistoDiarioService.GetRegistoDiario(idRegistoDiario);

            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// This is the only handler here that returns a Response rather than a Negotiator, handing
        /// the service result to MyResponses.XLSXOrNoContent.
        /// </summary>
        private Response ExportGrid(int idRegistoDiario)
        {
            var result = RegistoDiarioService.GetGridAsExcel(idRegistoDiario);

            return MyResponses.XLSXOrNoContent(result);
        }

        #endregion registodiario
    }
}
