/*
 * Serves student lookups under EntradaAlunos: NIF lookup, process-number checks and suggestions,
 * student photo, and a POST search by process numbers. Each handler creates its service on every
 * request, calls it once and wraps the answer in Result<T> before negotiating JSON; the photo
 * route instead returns the image bytes directly. The module keeps no fields, so nothing is shared
 * between requests and routes can be called in any order.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.Models;
using galnevex.Services.Candidaturas.Services;
using galnevex.Services.Responses;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using InovarServices.GLOBAL_;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.InovarAlunos.Modules
{
    public class AlunosModule : SecuredModule
    {
        public AlunosModule() : base(EndPointsManager.EntradaAlunos)
        {
            // nif has no type constraint and reaches TryGetAluno as a raw string, whereas processo
            // and idAluno below are constrained to int, so a non-numeric segment does not match
            // those routes.
            Get["alunobynif/{nif}"] = 
                r => TryGetAluno(r.nif);

            Get["processo/podeeditar/"] =
                r => PodeEscolherProcesso();

            Get["processo/seguinte/"] = 
                r => TryGetNextProcesso();

            Get["processo/existe/{processo:int}"] =
                r => ExisteProcesso(r.processo);

            Get["foto/{idAluno:int}/"] = 
                r => GetFotoAluno(r.idAluno);

            Post["pesquisa/processos"] = _ => PesquisaPorProcessos();
        }

        private Response GetFotoAluno(int idAluno)
        {
            // Fully qualified to pick the EnsinoBasico AlunoService, a different class from the
            // GLOBAL_ one used for the search.
            var foto = new InovarServices.EnsinoBasico.AlunoService().DaFoto(idAluno);

            return MyResponses.ImageOrNoContent(foto, "image/jpeg");
        }

        private Negotiator PesquisaPorProcessos()
        {
            // Request body supplies the list of process numbers and the school year that drive the
            // search.
            var pesquisa = this.Bind<AlunosPesquisar>();
            var alunos = new InovarServices.GLOBAL_.AlunoService()
                            .DaAlunosProcuraPorProcessos(pesquisa.Processos, pesquisa.AnoLetivo);

            // Maps service rows onto the API model, renaming the keys (PK_Aluno to IdAluno,
            // FK_Matricula to IdMatricula, FK_Turma to IdTurma) and casting AppItem to int so JSON
            // carries its number.
            var model = alunos.Select(x => new AlunoPesquisado
            {
                Ano             = x.Ano,
                AppItem         = (int)x.AppItem,
                Escola          = x.Escola,
                IdAluno         = x.PK_Aluno,
                IdMatricula     = x.FK_Matricula,
                IdTurma         = x.FK_Turma,
                Nome            = x.Nome,
                Processo        = x.Processo,
                ResultadoProcura= x.ResultadoProcura,
                Turma           = x.Turma
            })
            .ToList();

            // Always wrapped with FromOk, so a search that finds nothing returns a successful
            // result with an empty list.
            return this.Negotiate.SuccessWithModelAsJson(Result<List<AlunoPesquisado>>.FromOk(model));
        }

        private Negotiator TryGetAluno(string nif)
        {
            // The Result built by CandidaturaService is passed through unchanged, so any failure
            // it holds reaches the client inside the JSON body.
            Result<DTOAlunoIdentSimples> result = CandidaturaService.GetAlunoComNIF(nif);
            return this.Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator TryGetNextProcesso()
        {
            // The suggested number is turned into a string before wrapping, so clients receive it
            // as a JSON string rather than a number.
            string proximoProcesso = new AlunoService().DaNumeroProcessoDisponivel(1).ToString();

            return this.Negotiate.SuccessWithModelAsJson(Result<string>.FromOk(proximoProcesso));
        }

        private Negotiator ExisteProcesso(int processo)
        {
            bool existe = new AlunoService().VerificaProcessoExiste(processo, 1);

            return this.Negotiate.SuccessWithModelAsJson(Result<bool>.FromOk(existe));
        }

        private Negotiator PodeEscolherProcesso()
        {
            bool podeEditarProcesso = new InovarServices.ConfigInovarAlunosManager(AppItem.IdentUnicoNacional).PodeEditarNumeroProcessoNovoAluno();

            return this.Negotiate.SuccessWithModelAsJson(Result<bool>.FromOk(podeEditarProcesso));
        }
    }
}
