/*
 * Endpoints to read a class's observations for a school year and to save a list of them. The save
 * passes the caller's user name and IP to ObservacoesService.
 */
using galnevex.API.Models.Turmas;
using galnevex.API.Services.InovarAlunos.Turmas;
using galnevex.Services.Responses;
using System.Collections.Generic;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Turmas
{
    [RoutePrefix("api/inovaralunos/turmas/observacoes")]
    public class ObservacoesController : BaseApiController
    {
        [HttpGet]
        [Route("all/{anoLetivo:int}/{idTurma:int}")]
        public IHttpActionResult GetObservacoes(int anoLetivo, int idTurma)
        {
            var observacoes = ObservacoesService.GetObservacoes(anoLetivo, idTurma);
            return Ok(observacoes);
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult Save(List<ObservacaoTurma> model)
        {
            // The whole list goes to the service in one call rather than item by item.
            var observacoes = ObservacoesService.Save(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(observacoes);
        }
    }
}
