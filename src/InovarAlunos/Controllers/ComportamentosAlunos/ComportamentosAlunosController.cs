/*
 * Handles the ComportamentosAlunos endpoints: a list over a date range, grau lookup, student
 * search, save and eliminar, each delegated to ComportamentosAlunosService. The list, save and
 * eliminar calls pass the session professor id, the user id and the result of
 * User.E_Administrador(). Save and eliminar also pass the user name and IP, read from
 * User.Identity rather than UserIdentity.
 */
using galnevex.API.Models.ComportamentosAlunos;
using galnevex.API.Services.InovarAlunos.ComportamentosAlunos;
using galnevex.Services.Responses;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.ComportamentosAlunos
{
    [RoutePrefix("api/inovaralunos/comportamentos/alunos")]
    public class ComportamentosAlunosController : BaseApiController
    {
        [HttpGet]
        [Route("lista/{anoLetivo:int}/{dataInicio}/{dataFim}")]
        public IHttpActionResult GetLista(int anoLetivo, string dataInicio, string dataFim)
        {
            var result = ComportamentosAlunosService.GetLista(anoLetivo, dataInicio, dataFim, User.Identity.IDProfessorInicioSessao, User.Identity.UserId, User.E_Administrador());
            return Ok(result);
        }

        [HttpGet]
        [Route("graus/{app:int}/{idTurma:int}")]
        public IHttpActionResult GetGraus(int app, int idTurma)
        {
            var result = ComportamentosAlunosService.GetGraus(app, idTurma);
            return Ok(result);
        }

        [HttpPost]
        [Route("pesquisa/alunos")]
        public IHttpActionResult PesquisaAlunos(PesquisaAlunosRequest model)
        {
            var result = ComportamentosAlunosService.PesquisaAlunos(model.AnoLetivo, model.Texto);
            return Ok(result);
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult Save(ComportamentoAlunoModel model)
        {
            var result = ComportamentosAlunosService.Save(model, User.Identity.IDProfessorInicioSessao, User.Identity.UserId, User.E_Administrador(), User.Identity.Name, User.Identity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("eliminar")]
        public IHttpActionResult Eliminar([FromBody] int id)
        {
            var result = ComportamentosAlunosService.Eliminar(id, User.Identity.IDProfessorInicioSessao, User.Identity.UserId, User.E_Administrador(), User.Identity.Name, User.Identity.IP);
            return Ok(result);
        }
    }
}
