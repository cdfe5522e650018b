/*
 * Exposes HTTP endpoints for managing resources under the recursos route. Clients can list
 * resources, load one for editing, save it, move it under another parent, delete it, and list
 * names, approvers and locations. Resources can also be imported from an uploaded file. Each
 * action hands its inputs to RecursosService and returns the service result inside a 200 OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using galnevex.API.Common;
using galnevex.API.Common.Binding;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.Responses;
using System.Net.Http;
using galnevex.Services.GestaoRecursos.Services;
using RouteAttribute = System.Web.Http.RouteAttribute;
using System.Net.Http.Headers;
using Relatorios.Alunos;
using Newtonsoft.Json;

namespace galnevex.API.InovarAlunos.Controllers.GestaoRecursos
{
    [RoutePrefix("api/inovaralunos/gestaorecursos/recursos")]
    public class RecursosController : BaseApiController
    {
        [HttpGet]
        [System.Web.Http.Route("all")]
        public IHttpActionResult GetRecursos()
        {
            var result = RecursosService.GetAll();
            return Ok(result);
        }

        [HttpGet]
        [System.Web.Http.Route("getToEdit/{id:int}/{idPai:int}")]
        public IHttpActionResult Get(int id, int idPai)
        {
            var result = RecursosService.GetToEdit(id, idPai);
            return Ok(result);
        }

        [HttpPost]
        [System.Web.Http.Route("save")]
        public IHttpActionResult Save(RecursoToEdit model)
        {
            var result = RecursosService.Save(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [System.Web.Http.Route("changePai")]
        public IHttpActionResult ChangePai(RecursoSimples model)
        {
            // Only Id and IdPai are read from the body; any other fields of the model are ignored.
            var result = RecursosService.ChangePai(model.Id, model.IdPai, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [System.Web.Http.Route("delete")]
        public IHttpActionResult Delete([System.Web.Http.FromBody]int id)
        {
            // Unlike the other write actions, no user name or IP is passed here.
            var result = RecursosService.Delete(id);
            return Ok(result);
        }

        [HttpGet]
        [System.Web.Http.Route("getpropnomes")]
        public IHttpActionResult GetPropNomes()
        {
            var result = RecursosService.GetAllNames();
            return Ok(result);
        }

        [HttpGet]
        [System.Web.Http.Route("aprovadores/get")]
        public IHttpActionResult GetAprovadores()
        {
            Result<List<AprovadorCategoriaSimples>> result = RecursosService.GetUtilizadores();
            return Ok(result);
        }

        [HttpPost]
        [System.Web.Http.Route("importar")]
        public IHttpActionResult Importar()
        {
            // The model type is object because only the uploaded files are used.
            var request = this.BindMultipart<object>();
            // When no file arrives, the request fails with 400 before the service is called.
            if (request.Files == null || !request.Files.Any())
            {
                return BadRequest("Nenhum ficheiro recebido.");
            }

            // Only the first file's content is imported; any additional files are dropped.
            var result = RecursosService.ImportarRecursos(request.Files.First().Value, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpGet]
        [System.Web.Http.Route("localizacoes")]
        public IHttpActionResult GetLocalizacoes()
        {
            var result = RecursosService.GetLocalizacoes();
            return Ok(result);
        }
    }
}
