/*
 * Endpoints for the resources attached to a sumário: listing them, fetching a stored file, saving,
 * uploading a file, changing a description and deleting. Every write converts the API model
 * through ToDto and sends it with the caller's user name and IP to SumariosRecursosService. The
 * upload alone reads a multipart body, and the file fetch alone is not answered through Ok.
 */
using galnevex.API.Common.Binding;
using galnevex.API.Models.Sumarios;
using galnevex.API.Models.Validators;
using galnevex.API.Services.InovarAlunos.Sumarios;
using galnevex.Services.Responses; // Result
using System.Web.Http;
using galnevex.API.Services.InovarAlunos.Diversos.Utilizadores;
using DTO = InovarServices.DALDTOs;
using InovarMais.Core.Extensions;
using galnevex.API.Models.Turmas;
using InovarServices.DALDTOs.Professores;
using galnevex.API.Models.Contabilidade.CapitacoesAlunos;
using InovarServices.GLOBAL_.Sumarios;
using System.Linq;
using InovarServices.DALDTOs;
using galnevex.API.Common;
using InovarServices.GLOBAL_.SumariosRecursos;

namespace galnevex.API.InovarAlunos.Controllers.Sumarios
{
    [RoutePrefix("api/inovaralunos/sumarios/recursos")]
    public class SumariosRecursosController : BaseApiController
    {
        #region GET
        [HttpGet]
        [Route("{idSumario:int}/{tipoSumario:int}/{app:int}/{keyAulasConjuntas?}")]
        public IHttpActionResult Get(int idSumario, int tipoSumario, int app, string keyAulasConjuntas = null)
        {
            // The app and tipoSumario integers are cast straight to AppItem and TipoSumarioEnum.
            // keyAulasConjuntas comes from the optional last segment, so a request to /15/1/2
            // reaches the service with a null key.
            var result = SumariosRecursosService.GetRecursosSumario((InovarMais.Core.Shared.AppItem)app, (DTO.TipoSumarioEnum)tipoSumario, idSumario, keyAulasConjuntas);
            return Ok(result);
        }

        [HttpGet]
        [Route("ficheiro/{id:int}/{app:int}")]
        public IHttpActionResult GetFicheiro(int id, int app)
        {
            var result = SumariosRecursosService.GetFicheiro(id, app);
            // FileOrNoContent, not Ok, shapes this reply from the service result.
            return this.FileOrNoContent(result);
        }
        #endregion GET

        #region POST
        [HttpPost]
        [Route("save")]
        public IHttpActionResult Save([FromBody] Models.Sumarios.SumarioRecurso model)
        {
            var result = SumariosRecursosService.Save(ToDto(model), UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("save/ficheiro")]
        public IHttpActionResult SaveFicheiro()
        {
            // The body is multipart, so BindMultipart reads both the model part and the file parts
            // instead of normal model binding.
            var parser = this.BindMultipart<Models.Sumarios.SumarioRecurso>();

            // Only the first file part is used and any others are ignored. With no file, foundFile
            // and byteArray stay null and null bytes are passed on.
            var foundFile = parser.Files?.FirstOrDefault();
            byte[] byteArray = foundFile?.Value?.ToByteArray();

            // When the model names no file, the file entry's key becomes the name. For example, a
            // part keyed report.pdf with an empty NomeFicheiro yields NomeFicheiro report.pdf.
            if (parser.Model != null && foundFile != null && string.IsNullOrEmpty(parser.Model.NomeFicheiro)) // Só para não dar problemas com os clientes!
                parser.Model.NomeFicheiro = foundFile.Key;

            var result = SumariosRecursosService.SaveFicheiro(ToDto(parser.Model), byteArray, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("updatedescricao")]
        public IHttpActionResult UpdateDescricao([FromBody] Models.Sumarios.SumarioRecurso model)
        {
            var result = SumariosRecursosService.UpdateDescricao(ToDto(model), UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("delete")]
        public IHttpActionResult Delete([FromBody] Models.Sumarios.SumarioRecurso model)
        {
            var result = SumariosRecursosService.Delete(ToDto(model), UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
        #endregion POST

        #region PRIVATE
        /// <summary>
        /// Copies the API model field by field into the DTO, casting TipoSumario to the enum. A
        /// null model maps to null, which SaveFicheiro then passes on when no model part was
        /// parsed.
        /// </summary>
        private static DTO.SumarioRecurso ToDto(Models.Sumarios.SumarioRecurso m) => m == null ? null : new DTO.SumarioRecurso
        {
            Id = m.Id,
            IdSumario = m.IdSumario,
            TipoSumario = (DTO.TipoSumarioEnum)m.TipoSumario,
            App = m.App,
            Descricao = m.Descricao,
            Link = m.Link,
            Data = m.Data,
            Origem = m.Origem,
            ThumbnailBase64 = m.ThumbnailBase64,
            TipoRecurso = m.TipoRecurso,
            NomeFicheiro = m.NomeFicheiro,
            IdAulasConjuntas = m.IdAulasConjuntas
        };
        #endregion PRIVATE
    }
}
