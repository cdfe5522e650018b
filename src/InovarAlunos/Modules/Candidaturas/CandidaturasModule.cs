/*
 * Exposes the candidaturas endpoints as Nancy routes that each pass work to a static service and
 * wrap the result: JSON for data, and image or PDF responses for binary content. The two POST
 * routes follow the same path. They bind a multipart request, deserialize its Json part into
 * RespostasCandidatura, attach the uploaded file bytes with SetFicheiros, and then pass the model
 * to CriarCandidaturaService. The read routes take values from route segments, and most use :int
 * constraints so that non-integer segments do not match.
 */
using galnevex.API.Common;
using galnevex.API.Common.Binding;
using galnevex.API.Extensions;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Candidaturas.Services;
using InovarMais.Core.Extensions;
using InovarServices.EnsinoBasico;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace galnevex.API.InovarAlunos.Modules.Candidaturas
{
    public class CandidaturasModule : SecuredModule
    {
        public CandidaturasModule() : base(EndPointsManager.EntradaCandidaturas)
        {
            Get["ping"] = r => Ping();

            Get["byId/{id}"] = r  => GetById(r.id);

            Get["logotipoescola"] = r => GetLogotipoEscola();

            Get["formularios/preinscricao"] = r => GetQuestionarioPreInscricao();

            Post["criar"] = r => CriarCandidatura();

            // Both segments must be integers for this route to match, and the values go unchanged
            // to PodeCriarCandidatura.
            Get["podecriar/{nif:int}/{idCandidatura:int}"] = r => PodeCriarCandidatura(r.nif, r.idCandidatura);

            Get["formularios/{id:int}"] = r => GetQuestionarioById(r.id);

            Get["formularios/responder/preinscricao"] = r => GetDadosReponderPreInscricao();

            Get["formularios/responder/bycomunicacao/{id:int}"] = r => GetDadosReponderByComunicacao(r.id);

            Post["formularios/subformulario/responder"] = r => SaveRespostasSubFormulario();

            Get["comprovativo/{id:int}"] = r => Comprovativo(r.id);
        }

        private Negotiator GetById(int id)
        {
            var result = CandidaturaService.GetSimplesById(id);

            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator Ping()
        {
            return this.Negotiate.SuccessWithModelAsJson(true);
        }

        private Response GetLogotipoEscola()
        {
 
            // This is the same lookup and response as EscolaModule's logo route, and
            // ImageOrNoContent chooses between an image/jpeg body and an empty response.
            var res = ImagensService.GetLogoEscola(1);

            return MyResponses.ImageOrNoContent(res, "image/jpeg");
        }

        private Negotiator GetQuestionarioPreInscricao()
        {
            var result = FormulariosService.GetPreInscricao(true, false);

            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetQuestionarioById(int id)
        {
            var result = FormulariosService.GetById(id);

            return this.Negotiate.SuccessWithModelAsJson(result);
        }


        private Negotiator GetDadosReponderPreInscricao()
        {
            var result = FormulariosService.GetDadosParaResponderPreInscricao();
            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetDadosReponderByComunicacao(int idComunicacao)
        {
            var result = FormulariosService.GetDadosParaResponderByComunicacao(idComunicacao);

            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Files are attached before the service call, so the service receives their bytes inside
        /// dados rather than the raw request.
        /// </summary>
        private Negotiator CriarCandidatura()
        {
            var request = this.Bind<MultipartRequest>();

            var dados = JsonConvert.DeserializeObject<RespostasCandidatura>(request.Json);
            SetFicheiros(dados, request.Files);

            var result = CriarCandidaturaService.CriarCandidatura(dados);

            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator PodeCriarCandidatura(int nif, int idCandidatura)
        {
            var result = CriarCandidaturaService.PodeCriarCandidatura(nif, idCandidatura);

            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator SaveRespostasSubFormulario()
        {
            var request = this.Bind<MultipartRequest>();

            // This uses the same binding and file step as CriarCandidatura; only the service
            // method called differs.
            var dados = JsonConvert.DeserializeObject<RespostasCandidatura>(request.Json);
            SetFicheiros(dados, request.Files);

            var result = CriarCandidaturaService.SaveRespostasSubFormulario(dados);

            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Matches each uploaded file to every Ficheiros entry whose IdFicheiro equals the file's
        /// form name, ignoring case; for example, a file named "doc1" fills the entry "DOC1".
        /// Entries with no matching file keep their current FileContent, and if two files share a
        /// name, the later file's bytes win.
        /// </summary>
        internal static void SetFicheiros(RespostasCandidatura dados, System.Collections.Generic.List<HttpFile> files)
        {
            // A null or empty file list leaves dados unchanged.
            if (files != null && files.Any())
            {
                foreach (var file in files)
                {
                    foreach (var resposta in dados.Ficheiros)
                    {
                        if (file.Name.Equals(resposta.IdFicheiro, StringComparison.OrdinalIgnoreCase))
                        {
                            resposta.FileContent = file.Value.ToByteArray(8192);
                        }
                    }
                }
            }
        }

        private Response Comprovativo(int idCandidatura)
        {
            var res = CriarCandidaturaService.GetComprovativoCandidatura(idCandidatura);
            
            // When the service result is not Ok, the caller gets the same empty response as when
            // there is no PDF, with no error detail.
            if (res.Ok)
                return MyResponses.PDFOrNoContent(res.Value);

            return MyResponses.NoContent();
        }
    }
}
