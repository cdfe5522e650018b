/*
 * Produces extra-activity reports by student, by turma and by activity. Each POST action binds one
 * of the nested request classes from the JSON body, calls ReportService and hands the result to
 * PDFOrNoContent. The two GET actions return lists through Ok. The photo report also receives
 * SaveRGPDAlunos as a callback, so its logging runs with this controller's UserIdentity.
 */
using galnevex.Services.AtividadesExtra.Services;
using System.Collections.Generic;
using System.Web.Http;
using galnevex.API.Services.InovarAlunos;
using galnevex.Services.Models;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/relatorio")]
    public class ReportController : BaseApiController
    {
        /// <summary>
        /// This is the body for the aluno report: a list of student ids plus AnoLetivo.
        /// </summary>
        public class AlunoRelatorioRequest
        {
            public List<int> IdAluno { get; set; }
            public int AnoLetivo { get; set; }
        }

        /// <summary>
        /// Shared by the turma and turmaACE reports, which differ only in the service method they
        /// call.
        /// </summary>
        public class TurmaRelatorioRequest
        {
            public List<TurmaSimplesModel> Turma { get; set; }
            public int AnoLetivo { get; set; }
        }

        public class AtividadeRelatorioRequest
        {
            public List<int> IdAtividade { get; set; }
            public int AnoLetivo { get; set; }

            /// <summary>
            /// Only the alunoAtividade action reads IdMes. relacaoAlunos/fotos binds the same class
            /// and ignores it.
            /// </summary>
            public int IdMes { get; set; }
        }

        [HttpPost]
        [Route("aluno")]
        public IHttpActionResult GetAlunoRelatorio(AlunoRelatorioRequest request)
        {
            var result = ReportService.GetAlunoRelatorio(request.IdAluno, request.AnoLetivo);
            return this.PDFOrNoContent(result);
        }

        [HttpPost]
        [Route("turma")]
        public IHttpActionResult GetTurmaRelatorio(TurmaRelatorioRequest request)
        {
            var result = ReportService.GetTurmaRelatorio(request.Turma, request.AnoLetivo);
            return this.PDFOrNoContent(result);
        }

        [HttpPost]
        [Route("turmaACE")]
        public IHttpActionResult GetTurmaACERelatorio(TurmaRelatorioRequest request)
        {
            var result = ReportService.GetTurmaACERelatorio(request.Turma, request.AnoLetivo);
            return this.PDFOrNoContent(result);
        }

        [HttpPost]
        [Route("alunoAtividade")]
        public IHttpActionResult GetAlunosAtividadeRelatorio(AtividadeRelatorioRequest request)
        {
            var result = ReportService.GetAlunosAtividadeRelatorio(request.IdAtividade, request.AnoLetivo, request.IdMes);
            return this.PDFOrNoContent(result);
        }

        [HttpGet]
        [Route("alunosComAtividades/{anoletivo}")]
        public IHttpActionResult GetAlunosComAtividades(int anoLetivo)
        {
            var result = ReportService.GetAlunosComAtividades(anoLetivo);
            return Ok(result);
        }

        [HttpGet]
        [Route("turmasComAtividades/{anoletivo}")]
        public IHttpActionResult GetTurmasComAtividades(int anoLetivo)
        {
            var result = ReportService.GetTurmasComAtividades(anoLetivo);
            return Ok(result);
        }

        [HttpPost]
        [Route("relacaoAlunos/fotos")]
        public IHttpActionResult GetRelacaoAlunosFotosRelatorio(AtividadeRelatorioRequest request)
        {
            // SaveRGPDAlunos is passed as a delegate, so the service decides when to invoke it and
            // with which ids.
            var result = ReportService.GetRelacaoAlunosFotosRelatorio(request.IdAtividade, request.AnoLetivo, SaveRGPDAlunos);
            return this.PDFOrNoContent(result);
        }

        /// <summary>
        /// Writes the log with the fixed application name "InovarAlunos", the view name supplied by
        /// the caller and the current UserIdentity.
        /// </summary>
        private void SaveRGPDAlunos(List<int> idsAlunos, List<string> detalhes, string vista)
        {
            RGPDService.SaveLogAlunos(idsAlunos, detalhes, "InovarAlunos", vista, UserIdentity);
        }
    }
}
