/*
 * Configures the schools of a grouping and related settings: the school list, single-school
 * configuration, the escolamisi record, coordinators, teachers, a pathway's lesson grid and
 * teaching levels. Each action passes route or body values to AgrupamentoService and returns its
 * result in a 200 response. Save actions pass the caller's user name and IP; reads and the delete
 * pass none. Route segments use :int and :bool constraints, so a value of the wrong type never
 * reaches an action.
 */
using galnevex.API.Services.InovarAlunos.Diversos.Agrupamento;
using galnevex.Services.Responses;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Diversos.Agrupamento
{
    [RoutePrefix("api/inovaralunos/diversos/agrupamento")]
    public class AgrupamentoController : BaseApiController
    {
        [HttpGet, Route("sincronizar/{idEscola:int}")]
        public IHttpActionResult SincronizarAgrupamento(int idEscola)
        {
            // Synchronisation runs on a GET and, unlike the save actions, passes UserIdentity.Name
            // rather than UserName as the caller.
            var value = AgrupamentoService.SincronizarAgrupamento(idEscola, UserIdentity.Name, UserIdentity.IP);
            return Ok(value);
        }

        /// <summary>
        /// Both segments are required: escolas/true/2023 binds soAtivas = true and anoLetivo =
        /// 2023, and the service decides what the flag does. There is no route without the flag.
        /// </summary>
        [HttpGet, Route("escolas/{soAtivas:bool}/{anoLetivo:int}")]
        public IHttpActionResult GetAgrupamentoEscolas(bool soAtivas, int anoLetivo)
        {
            var value = AgrupamentoService.GetAgrupamentoEscolas(soAtivas, anoLetivo);
            return Ok(value);
        }

        /// <summary>
        /// Lets a client ask whether a school may be deleted before calling escolas/delete; the
        /// delete action itself does not call this check.
        /// </summary>
        [HttpGet, Route("escolas/podeapagar/{idEscola:int}")]
        public IHttpActionResult PodeEliminarEscola(int idEscola)
        {
            var value = AgrupamentoService.PodeEliminarEscola(idEscola);
            return Ok(value);
        }

        [HttpPost, Route("escolas/save")]
        public IHttpActionResult SaveEscolas(System.Collections.Generic.List<Models.ConfiguracaoEscolaSimples> escolas)
        {
            var value = AgrupamentoService.SaveEscolas(escolas, UserIdentity.UserName, UserIdentity.IP);
            return Ok(value);
        }

        [HttpPost, Route("escolas/delete")]
        public IHttpActionResult DeleteEscola([FromBody]int idEscola)
        {
            var value = AgrupamentoService.DeleteEscola(idEscola);
            return Ok(value);
        }

        [HttpGet, Route("escola/{idEscola:int}/{anoLetivo:int}")]
        public IHttpActionResult GetEscolaById(int idEscola, int anoLetivo)
        {
            var value = AgrupamentoService.GetEscolaById(idEscola, anoLetivo);
            return Ok(value);
        }

        /// <summary>
        /// This route takes idEscolaAgrup, while escola/{idEscola} takes idEscola; the controller
        /// does not convert between the two ids.
        /// </summary>
        [HttpGet, Route("escola/nome/{idEscolaAgrup:int}")]
        public IHttpActionResult GetNomeEscola(int idEscolaAgrup)
        {
            var value = AgrupamentoService.GetNomeEscola(idEscolaAgrup);
            return Ok(value);
        }

        [HttpPost, Route("escola/save")]
        public IHttpActionResult SaveEscola(Models.ConfiguracaoEscola model)
        {
            var value = AgrupamentoService.SaveEscola(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(value);
        }

        [HttpGet, Route("nome/{codAgrup:int}")]
        public IHttpActionResult GetNomeAgrupamento(int codAgrup)
        {
            var value = AgrupamentoService.GetNomeAgrupamento(codAgrup);
            return Ok(value);
        }



        [HttpGet, Route("escolamisi/{idEscola:int}")]
        public IHttpActionResult GetEscolaMisi(int idEscola)
        {
            var value = AgrupamentoService.GetEscolaMisi(idEscola);
            return Ok(value);
        }

        [HttpPost, Route("escolamisi/save")]
        public IHttpActionResult SaveAgrupEscolaMisi(Models.AgrupamentoEscolaMisi model)
        {
            var value = AgrupamentoService.SaveAgrupEscolaMisi(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(value);
        }

        [HttpGet, Route("professores/{anoLetivo:int}/{idEscola:int}")]
        public IHttpActionResult GetProfessores(int anoLetivo, int idEscola)
        {
            var value = AgrupamentoService.GetProfessores(anoLetivo, idEscola);
            return Ok(value);
        }

        [HttpPost, Route("coordenador/save")]
        public IHttpActionResult SaveCoordenador(Models.CoordenadorToSave model)
        {
            var value = AgrupamentoService.SaveCoordenador(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(value);
        }

        /// <summary>
        /// Segment order here is school, year, pathway. The professores route puts the year before
        /// the school, so callers must follow each route's own order.
        /// </summary>
        [HttpGet, Route("percurso/grelha/{idEscola:int}/{anoLetivo:int}/{idPercurso:int}")]
        public IHttpActionResult GetGrelhaLetivaByPercurso(int idEscola, int anoLetivo, int idPercurso)
        {
            var value = AgrupamentoService.GetGrelhaLetivaByPercurso(idEscola, anoLetivo, idPercurso);
            return Ok(value);
        }


        [HttpGet, Route("niveisensino")]
        public IHttpActionResult GetNiveisEnsino()
        {
            var value = AgrupamentoService.GetNiveisEnsino();
            return Ok(value);
        }

        [HttpPost, Route("niveisensino/save")]
        public IHttpActionResult SaveNiveisEnsino(Models.NivelEnsinoToSave model)
        {
            var value = AgrupamentoService.SaveNiveisEnsino(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(value);
        }

    }
}
