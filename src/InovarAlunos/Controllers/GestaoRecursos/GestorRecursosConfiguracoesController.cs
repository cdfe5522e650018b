/*
 * Exposes HTTP endpoints for reading and saving the resource-management configuration and for
 * fetching, uploading and deleting a regulation file. Every action delegates to
 * ConfiguracoesService, and the write actions pass the current user's name and IP along with the
 * data. The upload path binds a multipart request, copies the first file's bytes into the model
 * through SetFile, and only then saves it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using galnevex.API.Common;
using galnevex.API.Common.Binding;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.Responses;
using InovarMais.Core.Extensions;
using Newtonsoft.Json;
using RouteAttribute = System.Web.Http.RouteAttribute;
using System.Net.Http;
using galnevex.Services.GestaoRecursos.Services;

namespace galnevex.API.InovarAlunos.Controllers.GestaoRecursos
{
    [RoutePrefix("api/inovaralunos/gestaorecursos/configuracoes")]
    public class GestorRecursosConfiguracoesController : BaseApiController
    {
        [HttpGet]
        [System.Web.Http.Route("")]
        public IHttpActionResult GetConfig()
        {
            var result = ConfiguracoesService.GetConfig();
            return Ok(result);
        }

        [HttpGet]
        [System.Web.Http.Route("regulamento")]
        public IHttpActionResult GetFicheiro()
        {
            var result = ConfiguracoesService.GetRegulamento();

            // A failed result and a successful result with no file both produce NoContent, so the
            // caller cannot tell them apart.
            return result.Ok && result.Value != null
                ? this.FileOrNoContent(result.Value, "application/octet-stream")
                : this.NoContent();
        }

        [HttpPost]
        [System.Web.Http.Route("regulamento/save")]
        public IHttpActionResult SaveFileRegulamento()
        {
            var request = this.BindMultipart<RegulamentoRequisicao>();
            // This must run before SaveRegulamento, because the bytes reach the service only
            // through the model. If no file was sent, Ficheiro keeps whatever value binding gave
            // it.
            SetFile(request.Model, request.Files);
            var result = ConfiguracoesService.SaveRegulamento(request.Model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [System.Web.Http.Route("delete/regulamento")]
        public IHttpActionResult Delete([System.Web.Http.FromBody]int idFicheiroRegulamento)
        {
            var result = ConfiguracoesService.DeleteRegulamento(idFicheiroRegulamento, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [System.Web.Http.Route("opcoes/save")]
        public IHttpActionResult SaveOpcoes(Configuracao model)
        {
            var result = ConfiguracoesService.SaveOpcoes(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        private static void SetFile(RegulamentoRequisicao dados, List<MyHttpFile> files)
        {
            // Only the first uploaded file is used, and any others are ignored.
            if (files != null && files.Any()) {
                var file = files.FirstOrDefault();
                dados.Ficheiro = file.Value.ToByteArray(8 * 1024);
            }
        }
    }
}
