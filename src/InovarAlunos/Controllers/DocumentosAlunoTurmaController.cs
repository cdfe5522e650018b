/*
 * Endpoints for a student's documents within a class: listing, downloading, saving and deleting,
 * each delegating to DocumentosAlunoTurmaService. Save reads a multipart body, binding the model
 * and turning the first attached file into bytes before calling the service with the caller's user
 * name and IP.
 */
using galnevex.API.Common.Binding;
using galnevex.API.Models;
using galnevex.API.Services.InovarAlunos;
using InovarMais.Core.Extensions;
using System.Linq;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/alunos/documentos")]
    public class DocumentosAlunoTurmaController : BaseApiController
    {
        [HttpGet]
        [Route("municipio")]
        public IHttpActionResult PertenceMunicipio()
        {
            var resp = DocumentosAlunoTurmaService.PertenceMunicipio();
            return Ok(resp);
        }

        [HttpGet]
        [Route("all/{idAluno:int}/{idTurma:int}/{app:int}")]
        public IHttpActionResult GetDocumentos(int idAluno, int idTurma, int app)
        {
            var result = DocumentosAlunoTurmaService.GetDocumentos(idAluno, idTurma, app);

            return Ok(result);
        }

        [HttpGet]
        [Route("download/{id:int}/{idTurma:int}/{app:int}")]
        public IHttpActionResult DownloadDocumento(int id, int idTurma, int app)
        {
            var result = DocumentosAlunoTurmaService.GetFicheiroDocumento(id, idTurma, app);

            // The file result is passed straight to FileOrNoContent with a generic binary content
            // type.
            return this.FileOrNoContent(result, "application/octet-stream");
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult Save()
        {
            // The body is bound as multipart, so this action expects form data with a model part
            // and optional file parts, not plain JSON.
            var multipartRequest = this.BindMultipart<DocumentoToSave>();

            // Save is given the user name, while Delete below is given the user id; each service
            // method takes a different identity field.
            var result = DocumentosAlunoTurmaService.Save(multipartRequest.Model, SetFicheiro(multipartRequest.Model, multipartRequest.Files), UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        [HttpPost]
        [Route("delete")]
        public IHttpActionResult Delete(DocumentoToDelete model)
        {
            var result = DocumentosAlunoTurmaService.Delete(model, UserIdentity.UserId, UserIdentity.IP);

            return Ok(result);
        }

        /// <summary>
        /// Returns the bytes of the first uploaded file only; any further files are ignored, and
        /// with a null or empty list the service receives null.
        /// </summary>
        private static byte[] SetFicheiro(DocumentoToSave dados, System.Collections.Generic.List<Common.MyHttpFile> files)
        {
            if (files != null && files.Any())
            {
                return files.FirstOrDefault().Value.ToByteArray(8192);
            }
            else
            {
                return null;
            }
        }
    }
}
