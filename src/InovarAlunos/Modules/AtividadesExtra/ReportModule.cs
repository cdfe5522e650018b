/*
 * Serves extra-activity reports over Nancy routes under a secured base path. The four POST routes
 * bind a JSON body into one of the nested request classes and ask ReportService for a PDF as a
 * byte array. They then build the response from those bytes through MyResponses.PDFOrNoContent.
 * The two GET routes take a school year from the URL and return ReportService results as JSON.
 */
using System.Collections.Generic;
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.Services.Responses;
using InovarServices;
using Nancy;
using Nancy.Responses.Negotiation;
using Nancy.ModelBinding;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.Models;

namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    public class ReportModule : SecuredModule
    {
        /// <summary>
        /// Request bodies are bound by property name. A property missing from the JSON keeps its
        /// default, so AnoLetivo becomes 0 and a list stays null.
        /// </summary>
        public class AlunoRelatorioRequest
        {
            public List<int> IdAluno { get; set; }
            public int AnoLetivo { get; set; }
        }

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
            /// IdMes is passed unchanged to the per-activity report, together with the activity ids
            /// and the year.
            /// </summary>
            public int IdMes { get; set; }
        }


        public ReportModule() : base(EndPointsManager.AtividadesExtraRelatorio)
        {
            Post["aluno"] = r => GetAlunoRelatorio();
            Post["turma"] = r => GetTurmaRelatorio();
            // The turma and turmaACE routes accept the same TurmaRelatorioRequest body. They
            // differ only in which ReportService method renders the PDF.
            Post["turmaACE"] = r => GetTurmaACERelatorio();
            Post["alunoAtividade"] = r => GetAlunosAtividadeRelatorio();
            Get["alunosComAtividades/{anoletivo:int}"] = r => GetAlunosComAtividades((int)r.anoLetivo);
            Get["turmasComAtividades/{anoletivo:int}"] = r => GetTurmasComAtividades((int)r.anoLetivo);
        }


        private Response GetAlunoRelatorio()
        {
            AlunoRelatorioRequest param = this.Bind();
            // The whole list of student ids goes to the service in one call, which returns a
            // single byte array for all of them.
            byte[] pdfBinary = ReportService.GetAlunoRelatorio(param.IdAluno, param.AnoLetivo);
            return MyResponses.PDFOrNoContent(pdfBinary);
        }

        private Response GetTurmaRelatorio()
        {
            TurmaRelatorioRequest param = this.Bind();
            byte[] pdfBinary = ReportService.GetTurmaRelatorio(param.Turma, param.AnoLetivo);
            return MyResponses.PDFOrNoContent(pdfBinary);
        }

        private Response GetTurmaACERelatorio()
        {
            TurmaRelatorioRequest param = this.Bind();
            byte[] pdfBinary = ReportService.GetTurmaACERelatorio(param.Turma, param.AnoLetivo);
            return MyResponses.PDFOrNoContent(pdfBinary);
        }

        private Response GetAlunosAtividadeRelatorio()
        {
            AtividadeRelatorioRequest param = this.Bind();
            byte[] pdfBinary = ReportService.GetAlunosAtividadeRelatorio(param.IdAtividade, param.AnoLetivo, param.IdMes);
            return MyResponses.PDFOrNoContent(pdfBinary);
        }
        
        private Negotiator GetAlunosComAtividades(int anoLetivo)
        {
            // The result is serialised as ReportService returns it, with no reshaping in the
            // module.
            var result = ReportService.GetAlunosComAtividades(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetTurmasComAtividades(int anoLetivo)
        {
            var result = ReportService.GetTurmasComAtividades(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }
    }
}
