/*
 * Read-side endpoints for a student's view of registos diarios, keyed by matricula. They save a
 * reaction, list published records, fetch one record, return chart data for a month and serve the
 * Cartaz report and files. Most actions forward their route values to RegistoDiarioConsultaService
 * and return the result as is. The file and report actions reuse the same services as the Cartaz
 * controller.
 */
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using InovarServices.Consulta;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.RegistoDiario
{
    [RoutePrefix("api/inovaralunos/registodiario/consulta")]
    public class RegistoDiarioConsultaController : BaseApiController
    {
        [HttpPost, Route("savereacao")]
        public IHttpActionResult SaveReacao(RegistoDiarioReacaoConsulta model) 
        {
            // The reaction is saved with the caller's user name, and an empty string is passed as
            // the final argument.
            var result = RegistoDiarioConsultaService.SaveReacao(model.IdRegistoDiario, model.IdMatricula, model.IdReacao, model.Comentario, UserIdentity.UserName, "");

            return Ok(result);
        }


        /// <summary>
        /// The route template ends with a slash after the matricula id.
        /// </summary>
        [HttpGet, Route("publicados/{idMatricula:int}/")]
        public IHttpActionResult GetPublicados(int idMatricula)
        {
            var publicados = RegistoDiarioConsultaService.GetRegistosDiariosPublicadosByIdMatricula(idMatricula);

            return Ok(publicados);
        }

        [HttpGet, Route("{idMatricula:int}/{idRegistoDiario:int}")]
        public IHttpActionResult GetById(int idMatricula, int idRegistoDiario)
        {
            var matriculaService = new MatriculaService();

            // The aluno id is resolved from the matricula with the basic-education type and passed
            // together with both ids when loading the record.
            var alunoId = matriculaService.GetStudentDetails(idMatricula, InovarServices.Enumeracoes.TiposEnsino.Basico).AlunoId;
            var registoDiario = RegistoDiarioConsultaService.Get(idRegistoDiario, idMatricula, alunoId);

            return Ok(registoDiario);
        }

        [HttpGet, Route("grafico/{idMatricula:int}/{mes:int}/{ano:int}")]
        public IHttpActionResult GetDadosGraficoByMes(int idMatricula, int mes, int ano)
        {
            var result = RegistoDiarioConsultaService.GetDadosGraficoByMes(idMatricula, mes, ano);

            return Ok(result);
        }

        [HttpGet, Route("reports/cartaz/{idCartaz:int}")]
        public IHttpActionResult EB225(int idCartaz)
        {
            var report = RegistoDiarioReportsService.GenerateEB225(idCartaz);

            return this.PDFOrNoContent(report);
        }
        [HttpGet, Route("cartaz/ficheiro/{idFicheiro:int}")]
        public IHttpActionResult GetFicheiro(int idFicheiro)
        {
            var ficheiro = RegistoDiarioCartazService.GetFicheiroById(idFicheiro);

            // A null Value is checked here in addition to Ok before the file is returned, and
            // either case gives no content.
            if (!ficheiro.Ok || ficheiro.Value == null)
                return this.NoContent();

            return this.FileOrNoContent(ficheiro.Value, "application/octet-stream");

        }
    }
}
