/*
 * Serves the agenda endpoints under areadocente/avaliacoes. GET actions read marcacoes, horario,
 * eventos and disciplinas for a turma from route values. POST actions add or remove a marcacao.
 * Each action calls AgendaService once and returns its result through Ok, and the two changes also
 * pass UserIdentity's user name and IP.
 */
using galnevex.API.Models.Avaliacoes;
using galnevex.API.Services.InovarAlunos.AreaDocente.Avaliacoes;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Avaliacoes
{
    [RoutePrefix("api/inovaralunos/areadocente/avaliacoes/agenda")]
    public class AgendaController : BaseApiController
    {
        [HttpGet]
        [Route("marcacoes/{idTurma:int}/{ano:int}/{mes:int}")]
        public IHttpActionResult GetMarcacoes(int idTurma, int ano, int mes)
        {
            var result = AgendaService.GetMarcacoes(idTurma, ano, mes);
            return Ok(result);
        }

        [HttpGet]
        [Route("horario/{idTurma:int}/{dia:datetime}")]
        public IHttpActionResult GetHorario(int idTurma, DateTime dia)
        {
            var result = AgendaService.GetHorario(idTurma, dia);
            return Ok(result);
        }

        [HttpGet]
        [Route("eventos/{idTurma:int}/{dia:datetime}")]
        public IHttpActionResult GetAgenda(int idTurma, DateTime dia)
        {
            var result = AgendaService.GetAgenda(idTurma, dia);
            return Ok(result);
        }

        [HttpGet]
        [Route("disciplinas/{idProf:int}/{idTurma:int}")]
        public IHttpActionResult GetDisciplinasProf(int idProf, int idTurma)
        {
            var result = AgendaService.GetDisciplinasProfessor(idProf, idTurma);
            return Ok(result);
        }

        [HttpPost]
        [Route("marcar")]
        public IHttpActionResult AdicionarMarcacao(EventoAgenda marcacao)
        {
            var result = AgendaService.AdicionarMarcacao(marcacao, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        /// <summary>
        /// Because [FromBody] is on an int, the body must be a bare JSON number.
        /// </summary>
        [HttpPost]
        [Route("remover")]
        public IHttpActionResult RemoverMarcacao([FromBody] int id)
        {
            var result = AgendaService.RemoverMarcacao(id, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpGet]
        [Route("existe/{idProfAgenda:int}/{idTurma:int}/{dia:datetime}/{horaInicio}")]
        public IHttpActionResult VerificaMarcacaoExiste(int idProfAgenda, int idTurma, DateTime dia, string horaInicio)
        {
            var result = AgendaService.VerificaMarcacaoExiste(idProfAgenda, idTurma, dia, horaInicio);
            return Ok(result);
        }

        [HttpGet]
        [Route("temDisciplina/{idTurma:int}/{idDisc:int}/{idProf:int}")]
        public IHttpActionResult VerificaDocenteTemDisciplina(int idTurma, int idDisc, int idProf)
        {
            // The result of User.E_Administrador() is passed along, so the answer can depend on
            // the caller's role as well as on the three ids.
            Result<bool> result = AgendaService.VerificaSeDocenteTemDisciplina(idTurma, idDisc, idProf, User.E_Administrador());
            return Ok(result);
        }

        [HttpGet]
        [Route("eb188/meses")]
        public IHttpActionResult GetEB188Meses()
        {
            Result<List<NamedItem<int>>> result = AgendaService.GetEB188Meses();
            return Ok(result);
        }
    }
}
