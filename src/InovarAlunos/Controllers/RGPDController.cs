/*
 * Endpoints that record access to personal data, posting either a general log entry or a
 * student/enrolment entry to RGPDService. Each call passes the whole current identity so the
 * service can attribute the record.
 */
using galnevex.API.Models;
using galnevex.API.Services.InovarAlunos;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/rgpd")]
    public class RGPDController : BaseApiController
    {
        [HttpPost]
        [Route("save/log")]
        public IHttpActionResult SaveLog(RGPDLogHelper model)
        {
            var result = RGPDService.SaveLog(model, UserIdentity);

            return Ok(result);
        }

        [HttpPost]
        [Route("save/alunosmatriculas")]
        public IHttpActionResult SaveAlunosMatriculas(Models.RGPDObjAlunos model)
        {
            var result = RGPDService.SaveLogAlunosMatriculas(model, UserIdentity);

            return Ok(result);
        }
    }
}
