/*
 * Serves the public side of applications (candidaturas): fetching forms and their answering data,
 * submitting an application or sub-form answers, checking whether an application may be created,
 * and downloading the proof PDF. Submissions arrive as multipart requests. They are bound to
 * RespostasCandidatura plus uploaded files, and SetFicheiros copies each file into the matching
 * answer before the service is called. This order matters because the services get only the model.
 * The other actions forward to static services.
 */
namespace galnevex.API.InovarAlunos.Controllers.Candidaturas
{
    using InovarMais.Core.Extensions;
    using galnevex.API.Common;
    using galnevex.API.Common.Binding;
    using galnevex.Services.Candidaturas.Models;
    using galnevex.Services.Candidaturas.Services;
    using InovarServices.EnsinoBasico;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http;

    [RoutePrefix("api/inovaralunos/candidaturas")]
    public class CandidaturasController : BaseApiController
    {
        [HttpGet, Route("ping")]
        public IHttpActionResult Ping()
        {
            return Ok(true);
        }

        [HttpGet, Route("byId/{id}")]
        public IHttpActionResult GetById(int id)
        {
            var result = CandidaturaService.GetSimplesById(id);

            return Ok(result);
        }
        
        [HttpGet, Route("logotipoescola")]
        public IHttpActionResult GetLogotipoEscola()
        {
            // The school logo is fetched with the fixed argument 1 and sent as JPEG, or as no
            // content.
            var bytes = ImagensService.GetLogoEscola(1);
            return this.ImageOrNoContent(bytes, "image/jpeg");
        }

        [HttpGet, Route("formularios/preinscricao")]
        public IHttpActionResult GetQuestionarioPreInscricao()
        {
            var result = FormulariosService.GetPreInscricao(true, false);

            return Ok(result);
        }

        [HttpPost, Route("criar")]
        public IHttpActionResult CriarCandidatura()
        {
            var bind = this.BindMultipart<RespostasCandidatura>();
            // This must run before CriarCandidatura; without it, file answers would reach the
            // service with no content.
            SetFicheiros(bind.Model, bind.Files);
            
            var result = CriarCandidaturaService.CriarCandidatura(bind.Model);

            return Ok(result);
        }

        /// <summary>
        /// Both segments must be integers, so a NIF is accepted here only in numeric form.
        /// </summary>
        [HttpGet, Route("podecriar/{nif:int}/{idCandidatura:int}")]
        public IHttpActionResult PodeCriarCandidatura(int nif, int idCandidatura)
        {
            var result = CriarCandidaturaService.PodeCriarCandidatura(nif, idCandidatura);

            return Ok(result);
        }

        [HttpGet, Route("formularios/{id:int}")]
        public IHttpActionResult GetQuestionarioById(int id)
        {
            var result = FormulariosService.GetById(id);

            return Ok(result);
        }

        [HttpGet, Route("formularios/responder/preinscricao")]
        public IHttpActionResult GetDadosReponderPreInscricao()
        {
            var result = FormulariosService.GetDadosParaResponderPreInscricao();

            return Ok(result);
        }

        [HttpGet, Route("formularios/responder/bycomunicacao/{idComunicacao:int}")]
        public IHttpActionResult GetDadosReponderByComunicacao(int idComunicacao)
        {
            var result = FormulariosService.GetDadosParaResponderByComunicacao(idComunicacao);

            return Ok(result);
        }

        [HttpPost, Route("formularios/subformulario/responder")]
        public IHttpActionResult SaveRespostasSubFormulario()
        {
            var bind = this.BindMultipart<RespostasCandidatura>();
            // Files are attached before saving, for the same reason as in CriarCandidatura.
            SetFicheiros(bind.Model, bind.Files);

            var result = CriarCandidaturaService.SaveRespostasSubFormulario(bind.Model);

            return Ok(result);
        }

        [HttpGet, Route("comprovativo/{idCandidatura:int}")]
        public IHttpActionResult Comprovativo(int idCandidatura)
        {
            var result = CriarCandidaturaService.GetComprovativoCandidatura(idCandidatura);

            // The PDF is returned only when the service reports Ok; any failure becomes a bare
            // no-content response with no error detail.
            if(result.Ok)
            {
                return this.PDFOrNoContent(result.Value);
            } 

            return this.NoContent();
        }

        /// <summary>
        /// Copies uploaded file contents into the answers whose IdFicheiro equals the file name,
        /// ignoring case. For example, a file named "doc1" fills the answer with IdFicheiro "DOC1".
        /// A null or empty file list changes nothing, and answers with no matching file keep their
        /// FileContent. Every answer that matches one file gets that file's bytes. It is internal
        /// static so CandidaturasGestaoController can reuse it.
        /// </summary>
        internal static void SetFicheiros(RespostasCandidatura dados, List<MyHttpFile> files)
        {
            if (files != null && files.Any())
            {
                foreach (var file in files)
                {
                    foreach (var resposta in dados.Ficheiros)
                    {
                        if (file.Name.Equals(resposta.IdFicheiro, StringComparison.OrdinalIgnoreCase))
                        {
                            // Each match reads the file's stream with ToByteArray(8192).
                            resposta.FileContent = file.Value.ToByteArray(8192);
                        }
                    }
                }
            }
        }

    }
}
