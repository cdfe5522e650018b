/*
 * Exposes Nancy HTTP routes that list, add and remove students' inscriptions ("inscricoes") and
 * registrations ("matriculas") in extra activities, and that update a registration's term date.
 * Each handler binds its input from the route or the request body and hands it to the static
 * AlunosService. The write handlers also pass the current user's name and IP. Each handler returns
 * the service result as JSON. The handlers that bind an object or list wrap their work in
 * try/catch, while the list and removal handlers let exceptions propagate.
 */
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.AtividadesExtra.Models;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using System;
using System.Collections.Generic;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.API.Extensions;

namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    public class AlunoModule : Common.SecuredModule
    {
        /// <summary>
        /// The ":int" constraints mean a non-integer id never matches these routes, so the casts of
        /// r.idAtividade only see integer route values.
        /// </summary>
        public AlunoModule() : base(EndPointsManager.EntradaAtividadesExtraGestao)
        {
            Get["/inscricoes/{idAtividade:int}"] = r => GetInscricoesByAtividade((int)r.idAtividade);
            Post["/inscricoes/inscreveralunos"] = r => InscreverAlunosAtividade();
            Post["/inscricoes/remover"] = r => RemoverInscricao();

            Get["/matriculas/{idAtividade:int}"] = r => GetMatriculasByAtividade((int)r.idAtividade);
            Post["/matriculas/matricular"] = r => Matricular();
            Post["/matriculas/matricular/atividade"] = r => MatricularAtividade();
            Post["/matriculas/remover"] = r => RemoverMatricula();
            Post["/matriculas/update/datatermo"] = r => UpdateDataTermo();
        }

        /// <summary>
        /// Has no try/catch, so an exception from the service goes to Nancy's normal error handling
        /// instead of the fixed 500 reply used by the write handlers.
        /// </summary>
        private Negotiator GetInscricoesByAtividade(int idAtividade)
        {
            var resultado = AlunosService.GetInscritos(idAtividade);

            return Negotiate.SuccessWithModelAsJson(resultado);
        }

        private Negotiator InscreverAlunosAtividade()
        {
            try
            {
                var objeto = this.Bind<AtividadeExtraInscreverAtividadeObj>();
                // The cast assumes the authenticated user is an InovarAlunosIdentity. Any other
                // user type throws InvalidCastException, which the catch below turns into the 500
                // reply.
                var userIdentity = (InovarAlunosIdentity)Context.CurrentUser;

                var resultado = AlunosService.InscreverAlunosAtividade(objeto, userIdentity.UserName, userIdentity.IP);

                return Negotiate.SuccessWithModelAsJson(resultado);
            }
            catch (Exception)
            {
                // The error reply carries status 500 with a fixed message as its JSON model, so the
                // failure never reaches Nancy's own error handling.
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator RemoverInscricao()
        {
            // The whole request body is bound as a single int, the inscription id. Unlike
            // RemoverMatricula, no user name or IP is passed to the service.
            var idInscricao = this.Bind<int>();

            var resultado = AlunosService.RemoverInscricao(idInscricao);

            return Negotiate.SuccessWithModelAsJson(resultado);
        }

        private Negotiator GetMatriculasByAtividade(int idAtividade)
        {
            var resultado = AlunosService.GetMatriculados(idAtividade);

            return Negotiate.SuccessWithModelAsJson(resultado);
        }

        private Negotiator Matricular()
        {
            try
            {
                // The body is bound as a list, and the whole batch goes to the service in a single
                // call.
                var listaDados = this.Bind<List<AtividadeExtraMatricularObj>>();
                var userIdentity = (InovarAlunosIdentity)Context.CurrentUser;

                var resultado = AlunosService.Matricular(listaDados, userIdentity.UserName, userIdentity.IP);

                return Negotiate.SuccessWithModelAsJson(resultado);
            }
            catch (Exception)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator MatricularAtividade()
        {
            try
            {
                // Registers by activity id and start date through a different Matricular overload,
                // instead of taking a per-student list.
                var objeto = this.Bind<AtividadeExtraMatricularAtividadeObj>();
                var userIdentity = (InovarAlunosIdentity)Context.CurrentUser;

                var resultado = AlunosService.Matricular(objeto.IdAtividade, objeto.DataInicio, userIdentity.UserName, userIdentity.IP);

                return Negotiate.SuccessWithModelAsJson(resultado);
            }
            catch (Exception)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator RemoverMatricula()
        {
            // Like RemoverInscricao, the body is a bare int. This handler has no try/catch, so a
            // failed cast or service error escapes uncaught.
            var idMatricula = this.Bind<int>();
            var userIdentity = (InovarAlunosIdentity)Context.CurrentUser;

            var resultado = AlunosService.RemoverMatricula(idMatricula, userIdentity.UserName, userIdentity.IP);

            return Negotiate.SuccessWithModelAsJson(resultado);
        }

        private Negotiator UpdateDataTermo()
        {
            try
            {
                // Follows the same bind, identity, service and JSON sequence as the other write
                // handlers, and replies with the same 500 message on failure.
                var dados = this.Bind<AtividadeExtraMatriculaUpdateObj>();
                var userIdentity = (InovarAlunosIdentity)Context.CurrentUser;

                var resultado = AlunosService.UpdateDataTermo(dados, userIdentity.UserName, userIdentity.IP);

                return Negotiate.SuccessWithModelAsJson(resultado);
            }
            catch (Exception)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }
    }
}
