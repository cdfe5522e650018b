/*
 * Endpoints for marking student absences: loading the students' absence state for one lesson slot,
 * listing a class's subjects and a subject's lesson times on a day, and saving the marks. The
 * subject and time lookups also send the session's professor ID, so their results depend on who
 * calls. The save sends the caller's user name and IP and the principal's
 * UtilizadorLogProfissional value along with the model.
 */
using galnevex.API.Models;
using galnevex.API.Models.Professores;
using galnevex.API.Models.Turmas;
using galnevex.API.Services.InovarAlunos;
using galnevex.API.Services.InovarAlunos.Diversos.Calendario;
using galnevex.API.Services.InovarAlunos.Turmas;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Turmas
{
    [RoutePrefix("api/inovaralunos/turmas/marcacaofaltas")]
    public class MarcacaoFaltasAlunosController : BaseApiController
    {
        /// <summary>
        /// Twelve segments identify one lesson slot. horaInicio and horaTermo are unconstrained
        /// strings, so each must fit within a single path segment, and data must parse as a
        /// DateTime for the route to match.
        /// </summary>
        [HttpGet]
        [Route("faltas/{idTurma:int}/{idDisc:int}/{idOferta:int}/{idGrupo:int}/{idMatrizVoc:int}/{anoLetivo:int}/{horaInicio}/{data:datetime}/{idTempoLetivo:int}/{horaTermo}/{idSumario:int}/{app:int}")]
        public IHttpActionResult GetAlunosFaltas(int idTurma, int idDisc, int idOferta, int idGrupo, int idMatrizVoc, int anoLetivo, string horaInicio, DateTime data, int idTempoLetivo, string horaTermo, int idSumario, int app)
        {
            Result<List<AlunoFaltas>> result = MarcacaoFaltasAlunosService.GetAlunosFaltas(idTurma, idDisc, idOferta, idGrupo, idMatrizVoc, anoLetivo, horaInicio, data, idTempoLetivo, horaTermo, idSumario, app);
            return Ok(result);
        }

        [HttpGet]
        [Route("disciplinas/{idTurma:int}/{app:int}")]
        public IHttpActionResult GetDisciplinas(int idTurma,int app)
        {
            // The result depends on the caller: the session's professor ID and the administrator
            // and E_CoordenadorDT checks all go to the service along with the class and app.
            var disciplinas = MarcacaoFaltasAlunosService.GetDisciplinas(idTurma, UserIdentity.IDProfessorInicioSessao, app, User.E_Administrador(), User.E_CoordenadorDT());
            return Ok(disciplinas);
        }

        [HttpGet]
        [Route("tempos/{idTurma:int}/{idDisc:int}/{idOferta:int}/{data:datetime}/{app:int}")]
        public IHttpActionResult GetDisciplinaTemposDia(int idTurma, int idDisc, int idOferta, DateTime data, int app)
        {
            Result<List<TempoLetivoTurma>> result = MarcacaoFaltasAlunosService.GetDisciplinaTemposDia(idTurma, idDisc, idOferta, data, UserIdentity.IDProfessorInicioSessao, app);
            return Ok(result);
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult SaveFaltas(FaltasAlunoToSave model)
        {
            Result result = MarcacaoFaltasAlunosService.SaveFaltas(model, UserIdentity.UserName, UserIdentity.IP, User.UtilizadorLogProfissional());
            return Ok(result);
        }
    }
}
