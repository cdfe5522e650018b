/*
 * Report endpoints: one lists the reports for a menu, the other produces a report from a print
 * model. Listing sends the caller's identity to ReportsService; printing sends only the model.
 */
using galnevex.API.Models;
using galnevex.API.Models.Provas;
using galnevex.Services.Reports;
using galnevex.Services.Responses;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Reports
{
    [RoutePrefix("api/inovaralunos/reports")]
    public class ReportsController : BaseApiController
    {
        [HttpPost]
        [Route("byMenu")]
        public IHttpActionResult GetMenuReports(ReportMenuParameters param)
        {
            var result = ReportsService.GetReports(param, GetUser());
            return Ok(result);
        }

        [HttpPost]
        [Route("print")]
        public IHttpActionResult Print(ReportPrintModel model)
        {
            var result = ReportsService.GetReport(model);
            return Ok(result);
        }

        /// <summary>
        /// Built fresh on each listing call from the session's professor ID, the user ID and the
        /// administrator check on the request principal.
        /// </summary>
        private ReportUser GetUser() => new ReportUser
        {
            IdProfessor = UserIdentity.IDProfessorInicioSessao,
            IdUtilizador = UserIdentity.UserId,
            IsAdmin = User.E_Administrador()
        };
    }
}
