/*
 * Handles resource requisitions for the current user. It lists requisitions by requisitioner, by
 * resource or as active, checks availability, creates, cancels and validates requisitions, and
 * returns the approver's categories. Each action forwards to RequisicoesService or
 * RecursosService. Where the service needs a user, the id, name and IP come from UserIdentity
 * rather than the request body, so callers cannot act as someone else.
 */
using System.Web.Http;
using galnevex.Services.Extensions;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.GestaoRecursos.Services;

namespace galnevex.API.InovarAlunos.Controllers.GestaoRecursos
{
    [RoutePrefix("api/inovaralunos/gestaorecursos/requisicoes")]
    public class RequisicoesController : BaseApiController
    {
        [HttpGet]
        [Route("byRequisitante/{anoLetivo:int}/{soAtivas:bool}")]
        public IHttpActionResult GetByRequisitante(int anoLetivo, bool soAtivas)
        {
            // Always scoped to the logged-in user; no requisitioner id is accepted from the route.
            var result = RequisicoesService.GetByRequisitante(anoLetivo, UserIdentity.UserId, soAtivas);
            return Ok(result);
        }

        [HttpPost]
        [Route("byRecursos")]
        public IHttpActionResult GetByRecursos(RequisicaoDisponibilidade model)
        {
            var result = RequisicoesService.GetByRecursos(model);
            return Ok(result);
        }

        [HttpGet]
        [Route("byRecurso/{idRecurso:int}/{anoLetivo:int}/{soAtivas:bool}")]
        public IHttpActionResult GetByRecurso(int idRecurso, int anoLetivo, bool soAtivas)
        {
            // The route lists the resource before the year, but the service takes the year first,
            // so the arguments are swapped here on purpose.
            var result = RequisicoesService.GetByRecurso(anoLetivo, idRecurso, soAtivas);
            return Ok(result);
        }

        [HttpGet]
        [Route("ativas/{anoLetivo:int}")]
        public IHttpActionResult GetAtivas(int anoLetivo)
        {
            // Administrators get every requisition for the year (null filter); anyone else gets
            // only their own.
            int? idRequisitante = User.E_Administrador() ? (int?)null : UserIdentity.UserId;
            var result = RequisicoesService.GetAll(anoLetivo, idRequisitante);
            return Ok(result);
        }

        [HttpPost]
        [Route("requisitar")]
        public IHttpActionResult Requisitar(CriarRequisicao model)
        {
            var result = RequisicoesService.Requisitar(model, UserIdentity.UserId, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpGet]
        [Route("recursos/{inicio}/{fim}")]
        public IHttpActionResult GetIdsIndisponiveis(string inicio, string fim)
        {
            // Both bounds use hyphens between hour and minute, as in "...T14-30", not a colon. The
            // third argument is passed as null.
            var result = RecursosService.GetIdsIndisponiveisParaRequisitar(inicio.ToDateAndTime("yyyy-MM-ddTHH-mm"), fim.ToDateAndTime("yyyy-MM-ddTHH-mm"), null);
            return Ok(result);
        }

        [HttpPost]
        [Route("cancelar")]
        public IHttpActionResult Cancelar([FromBody] int id)
        {
            var result = RequisicoesService.Cancelar(id, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("recursos/disponiveis")]
        public IHttpActionResult CheckDisponibilidade(RecursoDisponibilidade model)
        {
            var result = RequisicoesService.CheckDisponibilidade(model);
            return Ok(result);
        }

        [HttpPost]
        [Route("validar")]
        public IHttpActionResult ValidarRequisicao(AprovarRequisicao model)
        {
            // Overwrites any validator id sent by the client with the current user.
            model.IdValidador = UserIdentity.UserId;

            // The final argument is always false from this endpoint.
            var aprovada = RequisicoesService.ValidarRequisicao(model, UserIdentity.UserName, UserIdentity.IP, false);

            return Ok(aprovada);
        }

        [HttpGet]
        [Route("naovalidadas/{anoLetivo:int}")]
        public IHttpActionResult TrataRequisicoesNaoValidadas(int anoLetivo)
        {
            var response = RequisicoesService.TratamentoRequisicoesNaoValidadasTempoUtil(anoLetivo);

            return Ok(response);
        }

        [HttpGet]
        [Route("aprovador/categorias")]
        public IHttpActionResult GetCategoriasAprovador()
        {
            var response = RequisicoesService.GetCategoriasAprovador(UserIdentity.UserId);

            return Ok(response);
        }
    }
}
