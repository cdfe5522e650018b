/*
 * Lets a student see and save activity and track enrolments. The first four actions share one
 * pipeline. It resolves the enrolment id and teaching type to a student, then looks up that
 * student's class in the given academic year to get the school year id. It then asks
 * ConsultaService for the candidates. The next-year variants run the same lookup but query the
 * service with anoLetivo + 1. History, the full list and the next-year visibility check take their
 * ids directly. SaveInscricoes passes the caller's user name and IP.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using InovarServices.Consulta;
using InovarServices.Enumeracoes;
using InovarServices.GLOBAL_;
using System.Web.Http;
using MatriculaService = InovarServices.Consulta.MatriculaService;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/consulta/inscricoes")]
    public class ConsultaController : BaseApiController
    {
        [HttpGet, Route("{anoLetivo}/{idMatricula}/{tipoEnsino}")]
        public IHttpActionResult GetAtividadesParaInscrever(int anoLetivo, int idMatricula, int tipoEnsino)
        {
            // MatriculaService here is the InovarServices.Consulta type through the alias above.
            // The route integer is cast straight to TiposEnsino.
            var student = new MatriculaService().GetStudentDetails(idMatricula, (TiposEnsino)tipoEnsino);
            // The result of GetTurmaAluno is dereferenced without a null check, so the student
            // must have a class in anoLetivo for the request to succeed.
            var idAno = AlunoTurmaService.GetTurmaAluno(student.AlunoId, anoLetivo).IdAno;

            var result = ConsultaService.GetAtividadesParaInscrever(anoLetivo, student.AlunoId, idAno);

            return Ok(result);
        }

        [HttpGet, Route("percursos/{anoLetivo}/{idMatricula}/{tipoEnsino}")]
        public IHttpActionResult GetPercursosParaInscrever(int anoLetivo, int idMatricula, int tipoEnsino)
        {
            var student = new MatriculaService().GetStudentDetails(idMatricula, (TiposEnsino)tipoEnsino);
            var idAno = AlunoTurmaService.GetTurmaAluno(student.AlunoId, anoLetivo).IdAno;

            var result = ConsultaService.GetPercursosParaInscrever(anoLetivo, student.AlunoId, idAno);

            return Ok(result);
        }

        [HttpGet, Route("nextyear/{anoLetivo}/{idMatricula}/{tipoEnsino}")]
        public IHttpActionResult GetAtividadesParaInscreverProximoAno(int anoLetivo, int idMatricula, int tipoEnsino)
        {
            var student = new MatriculaService().GetStudentDetails(idMatricula, (TiposEnsino)tipoEnsino);
            // The class is still looked up in the current year. With anoLetivo 5, idAno comes from
            // year 5 while activities are requested for year 6.
            var idAno = AlunoTurmaService.GetTurmaAluno(student.AlunoId, anoLetivo).IdAno;

            var result = ConsultaService.GetAtividadesParaInscreverProximoAno(anoLetivo + 1, student.AlunoId, idAno);

            return Ok(result);
        }

        [HttpGet, Route("percursos/nextyear/{anoLetivo}/{idMatricula}/{tipoEnsino}")]
        public IHttpActionResult GetPercursosParaInscreverProximoAno(int anoLetivo, int idMatricula, int tipoEnsino)
        {
            var student = new MatriculaService().GetStudentDetails(idMatricula, (TiposEnsino)tipoEnsino);
            var idAno = AlunoTurmaService.GetTurmaAluno(student.AlunoId, anoLetivo).IdAno;

            var result = ConsultaService.GetPercursosParaInscreverProximoAno(anoLetivo + 1, student.AlunoId, idAno);

            return Ok(result);
        }

        [HttpGet, Route("historico/{idAluno}/{anoLetivo}")]
        public IHttpActionResult GetHistoricoInscricoes(int idAluno, int anoLetivo)
        {
            // Unlike the lookups above, this takes a student id from the route, not an enrolment
            // id, so no MatriculaService call is made.
            var result = ConsultaService.GetHistoricoInscricoes(idAluno, anoLetivo);
            return Ok(result);
        }

        [HttpGet, Route("all/{idAluno}/{anoLetivo}")]
        public IHttpActionResult GetTodasInscricoesAluno(int idAluno, int anoLetivo)
        {
            var result = ConsultaService.GetTodasInscricoesAluno(idAluno, anoLetivo);
            return Ok(result);
        }

        [HttpGet, Route("mostraproximoano/{anoLetivo}")]
        public IHttpActionResult MostraProximoAnoLetivo(int anoLetivo)
        {
            var result = ConsultaService.MostraProximoAnoLetivo(anoLetivo);
            return Ok(result);
        }

        [HttpPost, Route("save")]
        public IHttpActionResult SaveInscricoes(AtividadeExtraInscreverAlunoObj model)
        {
            var result = ConsultaService.SaveInscricoes(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }
    }
}
