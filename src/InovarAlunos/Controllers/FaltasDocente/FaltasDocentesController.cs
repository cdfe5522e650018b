/*
 * Handles teacher absences. It lists teachers and classes, fetches absence appointments for a
 * teacher, class, date and app, checks summaries over a date range, and records one absence or a
 * range of them through FaltasDocentesService. The check and write calls pass the caller's id,
 * user name, IP and the result of User.E_Administrador(), so the service can act per caller. The
 * three reads wrap their lists in Result.FromOk, while the other actions return the service value
 * directly.
 */
using galnevex.API.Services.InovarAlunos;
using galnevex.Services.Responses;
using System;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.FaltasDocente
{


    [RoutePrefix("api/inovaralunos/faltas/docentes")]
    public class FaltasDocentesController : BaseApiController
    {
        const int MAX_MIN_TO_MANAGE_ABSENCE = 5;

        [HttpGet, Route("getdocentes")]
        public IHttpActionResult GetDocentes()
        {
            var res = FaltasDocentesService.GetDocentes();

            return Ok(Result<System.Collections.Generic.List<galnevex.Services.Models.NamedItem>>.FromOk(res));
        }

        [HttpGet, Route("getturmas/{anoEscolar}")]
        public IHttpActionResult GetTurmas(int anoEscolar)
        {
            var res = FaltasDocentesService.GetTurmas(anoEscolar);

            return Ok(Result<System.Collections.Generic.List<Models.FaltasDocenteTurma>>.FromOk(res));
        }


        [HttpGet, Route("getfaltas/{idProfessor}/{idTurma}/{data}/{app}")]
        public IHttpActionResult GetFaltas(int idProfessor, int idTurma, DateTime data, InovarMais.Core.Shared.AppItem app)
        {
            var res = FaltasDocentesService.GetFaltas(idProfessor, idTurma, data, app);

            return Ok(Result<System.Collections.Generic.List<InovarServices.EnsinoBasico.Professor.PresencaService.Appointment>>.FromOk(res));
        }

        [HttpGet, Route("verificarsumarios/{idProfessor}/{dataInicio}/{dataFim}")]
        public IHttpActionResult VerificarSumarios(int idProfessor, DateTime dataInicio, DateTime dataFim)
        {
            var res = FaltasDocentesService.VerificarSumarios(idProfessor, dataInicio, dataFim, UserIdentity.UserId, UserIdentity.UserName, UserIdentity.IP, User.E_Administrador());

            // A null result becomes 204 No Content instead of a 200 with an empty body.
            // MarcarFaltas does the same, while MarcarFalta returns whatever comes back.
            if (res == null)
                return this.NoContent();

            return Ok(res);
        }

        [HttpPost, Route("marcarfalta")]
        public IHttpActionResult MarcarFalta(Models.FaltasDocentesHelper item)
        {
            // Single-absence marking uses the Falta field and passes
            // UserIdentity.AuthenticationType last. The range version uses DataInicio and DataFim
            // and passes UserIdentity.Perfil instead.
            var res = FaltasDocentesService.MarcarFalta(item.Falta, item.IdProfessor, item.AnoLetivo, item.RemoverSumarios, UserIdentity.UserId, UserIdentity.UserName, UserIdentity.IP, User.E_Administrador(), UserIdentity.AuthenticationType);

            return Ok(res);

        }

        [HttpPost, Route("marcarfaltas")]
        public IHttpActionResult MarcarFaltas(Models.FaltasDocentesHelper item)
        {
            var res = FaltasDocentesService.MarcarFaltas(item.IdProfessor, item.DataInicio, item.DataFim, item.RemoverSumarios, UserIdentity.UserId, UserIdentity.UserName, UserIdentity.IP, User.E_Administrador(), UserIdentity.Perfil);

            if (res == null)
                return this.NoContent();

            return Ok(res);
        }

       
    }
}
