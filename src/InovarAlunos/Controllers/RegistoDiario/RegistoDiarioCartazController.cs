/*
 * Endpoints that manage Cartaz records under a registo diario: save, delete, list, fetch one, list
 * a professor's, list its alunos, download an attached file and generate the EB225 PDF report.
 * Save receives a multipart request. The private GetCartaz merges the uploaded file bytes into the
 * bound Cartaz model before RegistoDiarioCartazService.SaveCartaz stores it with the caller's user
 * name and IP. The other actions pass route or body ids to the service and return its result.
 */
using galnevex.API.Common.Binding;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using InovarMais.Core.Extensions;
using System.Linq;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.RegistoDiario
{
    [RoutePrefix("api/inovaralunos/registodiario")]
    public class RegistoDiarioCartazController : BaseApiController
    {
        [HttpPost, Route("cartaz/save")]
        public IHttpActionResult SaveCartaz()
        {
            // GetCartaz() must run first so that file bytes are already inside the model when it
            // is saved.
            var result = RegistoDiarioCartazService.SaveCartaz(GetCartaz(), UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        [HttpPost, Route("cartaz/delete")]
        public IHttpActionResult DeleteCartaz([FromBody] int idCartaz)
        {
            var result = RegistoDiarioCartazService.DeleteCartaz(idCartaz);

            return Ok(result);
        }
         
        [HttpGet, Route("cartaz/cartazes/{idRegistoDiario:int}")]
        public IHttpActionResult GetCartazes(int idRegistoDiario)
        {
            var result = RegistoDiarioCartazService.GetCartazes(idRegistoDiario);

            return Ok(result);
        }

        [HttpGet, Route("cartaz/{idCartaz:int}")]
        public IHttpActionResult GetCartaz(int idCartaz)
        {
            var result = RegistoDiarioCartazService.GetCartaz(idCartaz);

            return Ok(result);
        }

        [HttpGet, Route("cartaz/ficheiro/{idFicheiro:int}")]
        public IHttpActionResult GetFicheiro(int idFicheiro)
        {
            var result = RegistoDiarioCartazService.GetFicheiroById(idFicheiro);

            // When the service result is not Ok, the action answers with no content instead of an
            // error payload.
            if (result.Ok)
            {
                return this.FileOrNoContent(result.Value, "application/octet-stream");
            }

            return this.NoContent();
        }

        [HttpGet, Route("cartaz/cartazesdoprofessor/{idProfessor:int}")]
        public IHttpActionResult GetCartazesDoProfessor(int idProfessor)
        {
            var result = RegistoDiarioCartazService.GetCartazesDoProfessor(idProfessor);

            return Ok(result);
        }

        [HttpGet, Route("cartaz/alunos/{idCartaz:int}/{idRegistoDiario:int}")]
        public IHttpActionResult GetAlunosDoCartaz(int idCartaz, int idRegistoDiario)
        {
            var result = RegistoDiarioCartazService.GetAlunosCartaz(idCartaz, idRegistoDiario);
            
            return Ok(result);
        }

        [HttpGet, Route("cartaz/report/{idCartaz:int}")]
        public IHttpActionResult GetReport(int idCartaz)
        {
            // The report is generated per Cartaz and sent as a PDF, or as no content when nothing
            // is produced.
            var result = RegistoDiarioReportsService.GenerateEB225(idCartaz);

            return this.PDFOrNoContent(result);
        }

        /// <summary>
        /// Private, so Web API does not expose it as an action despite sharing its name with the
        /// public GetCartaz(int).
        /// </summary>
        private Cartaz GetCartaz()
        {
            var request = this.BindMultipart<Cartaz>();

            // Bytes are attached only when the request has uploaded parts and the model also lists
            // Ficheiros. Otherwise the model is returned as bound.
            if (request.Files != null && request.Files.Any() && request.Model.Ficheiros != null && request.Model.Ficheiros.Any())
            {
                foreach(var file in request.Files)
                {
                    // An uploaded part is matched to the first Ficheiro whose FileUniqueId equals
                    // the part name, ignoring case. For example, part "abc" fills the entry with
                    // FileUniqueId "ABC". Entries with a blank id never match, and unmatched parts
                    // are dropped.
                    var anexo = request.Model.Ficheiros.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.FileUniqueId) && x.FileUniqueId.Equals(file.Name, System.StringComparison.OrdinalIgnoreCase));

                    if(anexo != null)
                    {
                        anexo.Ficheiro = file.Value.ToByteArray();
                    }
                }
            }

            return request.Model;
        }
    }
}
