/*
 * Manages the schedule of extra activities. It covers single events by id, saving and deleting
 * events, deleting a run of events between dates, room lists, activity configuration for a year,
 * and generating and copying schedules. It also reads the schedule of one activity or one
 * professor over a date range. Every action forwards to HorarioService and returns its result with
 * Ok. All writes pass the caller's user name and IP. The professor schedule also passes the result
 * of User.E_Administrador().
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.Extensions;
using System;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/horario")]
    public class HorarioController : BaseApiController
    {
        [HttpGet, Route("evento/{idHorario}/")]
        public IHttpActionResult GetEventoById(int idHorario)
        {
            var result = HorarioService.GetById(idHorario);
            return Ok(result);
        }

        [HttpPost, Route("evento/save")]
        public IHttpActionResult SaveEvento(AtividadeExtraHorario model)
        {
            var result = HorarioService.Save(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        /// <summary>
        /// Deleting takes the whole event model from the body rather than an id, so the service
        /// receives every field the client sends.
        /// </summary>
        [HttpPost, Route("evento/delete")]
        public IHttpActionResult DeleteEvento(AtividadeExtraHorario model)
        {
            var result = HorarioService.DeleteEvento(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost, Route("evento/delete/betweendates")]
        public IHttpActionResult DeleteHorarioEntreDatas(EventoToDelete model)
        {
            var result = HorarioService.DeleteHorarioEntreDatas(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpGet, Route("salas/ativas")]
        public IHttpActionResult GetSalasAtivas()
        {
            var result = HorarioService.GetSalasAtivas();
            return Ok(result);
        }

        /// <summary>
        /// These dates arrive as strings and are parsed with the format yyyy-MM-ddTHH-mm. Hour and
        /// minute are separated by a hyphen, so the URL segment carries no colon. The other date
        /// routes here bind DateTime directly.
        /// </summary>
        [HttpGet, Route("salas/disponiveis/{inicio}/{fim}/{ativas}")]
        public IHttpActionResult GetSalasDisponiveis(string inicio, string fim, bool ativas)
        {
            var result = HorarioService.GetSalasDisponiveis(inicio.ToDateAndTime("yyyy-MM-ddTHH-mm"), fim.ToDateAndTime("yyyy-MM-ddTHH-mm"), ativas);
            return Ok(result);
        }

        [HttpGet, Route("atividades/{anoLetivo}")]
        public IHttpActionResult GetConfigAtividades(int anoLetivo)
        {
            var result = HorarioService.GetConfigAtividades(anoLetivo);
            return Ok(result);
        }

        [HttpPost, Route("gerar")]
        public IHttpActionResult GerarHorario(AtividadeExtraGerarHorario model)
        {
            var result = HorarioService.GerarHorario(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost, Route("copiar")]
        public IHttpActionResult CopiarHorario(EventosToCopy model)
        {
            var result = HorarioService.CopiarHorario(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpGet, Route("atividade/{anoLetivo}/{idAtividade}/{inicio}/{fim}")]
        public IHttpActionResult GetHorarioAtividade(int anoLetivo, int idAtividade, DateTime inicio, DateTime fim)
        {
            var result = HorarioService.GetHorarioAtividade(anoLetivo, idAtividade, inicio, fim);
            return Ok(result);
        }

        /// <summary>
        /// The last argument comes from the authenticated principal, not from the route, so callers
        /// cannot set it through the URL.
        /// </summary>
        [HttpGet, Route("docente/{anoLetivo}/{idProfessor}/{inicio}/{fim}")]
        public IHttpActionResult GetHorarioTecnico(int anoLetivo, int idProfessor, DateTime inicio, DateTime fim)
        {
            var result = HorarioService.GetHorarioTecnico(anoLetivo, idProfessor, inicio, fim, User.E_Administrador());
            return Ok(result);
        }
    }
}
