/*
 * Serves HTTP routes, under a base path taken from EndPointsManager, for reading the daily records
 * of an enrollment and for saving a reaction to one. Each handler casts the captured route
 * segments to int, passes them to static service calls, and wraps the result as JSON or a file
 * response. Only the reaction save catches exceptions, turning them into a 500 with a fixed
 * message. GetById first looks up student details to get the student id that the record query
 * needs.
 */
namespace galnevex.API.InovarAlunos.Modules.RegistoDiario
{
    using System.Collections.Generic;
    using galnevex.API.Common;
    using galnevex.API.Extensions;
    using galnevex.API.InovarAlunos.Security;
    using galnevex.Services.RegistoDiario.Models;
    using galnevex.Services.RegistoDiario.Services;
    using InovarServices.Consulta;
    using InovarServices.Enumeracoes;
    using galnevex.Services.Responses;
    using Nancy;
    using Nancy.ModelBinding;
    using System;


    public class RegistoDiarioConsultaModule : SecuredModule
    {
        /// <summary>
        /// The :int route constraints mean non-numeric segments never reach these handlers, so the
        /// casts of the r values to int act on integers that Nancy has already matched.
        /// </summary>
        public RegistoDiarioConsultaModule() : base(EndPointsManager.RegistoDiarioConsulta)
        {
            Post["savereacao"] = r => SaveReacao();
            Get["publicados/{idMatricula:int}/"] = r => GetPublicados((int)r.idMatricula);
            Get["{idMatricula:int}/{idRegistoDiario:int}"] = r => GetById((int)r.idMatricula, (int)r.idRegistoDiario);
            Get["grafico/{idMatricula:int}/{mes:int}/{ano:int}"] = r => GetDadosGraficoByMes((int)r.idMatricula, (int)r.mes, (int)r.ano);
            Get["reports/cartaz/{idCartaz:int}"] = r => EB225((int)r.idCartaz);
            Get["cartaz/ficheiro/{idFicheiro:int}"] = r => GetFicheiro((int)r.idFicheiro);
        }

        private Nancy.Responses.Negotiation.Negotiator SaveReacao()
        {
            try
            {
                // The cast assumes the current user is an InovarAlunosIdentity, and its UserName
                // is stored with the reaction.
                var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
                // The record and enrollment ids come from the request body, not from the route.
                var consulta = this.Bind<RegistoDiarioReacaoConsulta>();
                var result = RegistoDiarioConsultaService.SaveReacao(consulta.IdRegistoDiario, consulta.IdMatricula, consulta.IdReacao, consulta.Comentario, identity.UserName, "");
               
                return this.Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
              // Any exception in the try block ends here, including a failed cast or bind.
              return  this.Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Nancy.Responses.Negotiation.Negotiator GetPublicados(int idMatricula)
        {
            List<RegistoDiarioPublicado> result = RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByIdMatricula(idMatricula);

            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Nancy.Responses.Negotiation.Negotiator GetById(int idMatricula, int idRegistoDiario)
        {
            // The student details are fetched as TiposEnsino.Particular, and their AlunoId is
            // passed to Get alongside both route ids.
            var dadosMatricula =new MatriculaService().GetStudentDetails(idMatricula, TiposEnsino.Particular);
            var result = RegistoDiarioConsultaService.Get(idRegistoDiario, idMatricula, dadosMatricula.AlunoId);
            

            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Nancy.Responses.Negotiation.Negotiator GetDadosGraficoByMes(int idMatricula, int mes, int ano)
        {
           // The month and year from the route go to the service without range checks here.
           var result = RegistoDiarioConsultaService.GetDadosGraficoByMes(idMatricula, mes, ano);
           return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Nancy.Response EB225(int idCartaz)
        {
            byte[] declaration = RegistoDiarioReportsService.GenerateEB225(idCartaz);

            return MyResponses.PDFOrNoContent(declaration);
        }

        private Nancy.Response GetFicheiro(int idFicheiro)
        {
            Result<byte[]> result = RegistoDiarioCartazService.GetFicheiroById(idFicheiro);

            // A failed Result and a null payload both give 204 No Content, so callers cannot tell
            // them apart.
            if (result.Ok && result.Value != null)
            {
                return MyResponses.File(result.Value, "application/octet-stream");
            }
            else
            {
                return new Nancy.Response() { StatusCode = Nancy.HttpStatusCode.NoContent };
            }
        }



    }
}
