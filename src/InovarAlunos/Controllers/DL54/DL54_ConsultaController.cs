/*
 * Endpoints that turn a matrícula id and teaching type into a StudentDetail. They then use that
 * student's AlunoId and AnoLectivo to fetch DL54 consultation data or a report from
 * ApiConsultaService.
 */
using DL54.API;
using InovarServices.Consulta;
using InovarServices.Enumeracoes;
using System.Web.Http;
using static InovarServices.Consulta.MatriculaService;

namespace galnevex.API.InovarAlunos.Controllers.DL54
{
    [RoutePrefix("api/inovaralunos/dl54/consulta")]
    public class DL54_ConsultaController : BaseApiController
    {
        [HttpGet]
        [Route("{idMatricula:int}/{tipoEnsino:int}")]
        public IHttpActionResult GetDados(int idMatricula, int tipoEnsino)
        {
            // The int is cast directly to TiposEnsino; a value with no named member still converts
            // and is passed on.
            StudentDetail student = new MatriculaService().GetStudentDetails(idMatricula, (TiposEnsino)tipoEnsino);
            DL54_ConsultaDados data = ApiConsultaService.GetDados(student.AlunoId, student.AnoLectivo);
            return Ok(data);
        }

        [HttpGet]
        [Route("relatorio/{idMatricula:int}/{tipoEnsino:int}/{tipo:int}/{nome}")]
        public IHttpActionResult GetRelatorio(int idMatricula, int tipoEnsino, int tipo, string nome)
        {
            StudentDetail student = new MatriculaService().GetStudentDetails(idMatricula, (TiposEnsino)tipoEnsino);
            // tipo selects the report through a cast to the EB209_RTP_PEI_PIT Relatorio enum, and
            // nome is passed through unchanged.
            var rel = ApiConsultaService.GetReport(student.AlunoId, student.AnoLectivo, (Relatorios.Alunos.EB209_RTP_PEI_PIT.Relatorio)tipo, nome);

            // The report is returned through FileOrNoContent with the generic binary content type
            // application/octet-stream.
            return this.FileOrNoContent(rel, "application/octet-stream");
        }
    }
}
