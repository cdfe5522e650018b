/*
 * Serves HTTP endpoints under api/inovaralunos/alunos for looking up students, checking and
 * suggesting process numbers, fetching a student photo and searching students by process numbers.
 * Each action creates its own service or manager, makes one call and returns the answer, so the
 * controller keeps no state between requests. Most actions wrap a plain value with
 * Result<T>.FromOk so clients get the same response shape. TryGetAluno is the exception: it
 * returns the service result as is.
 */
namespace galnevex.API.InovarAlunos.Controllers.Alunos
{
    using galnevex.API.Models;
    using galnevex.Services.Candidaturas.Services;
    using galnevex.Services.Responses;
    using InovarMais.Core.Extensions;
    using InovarMais.Core.Shared;
    using InovarServices;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http;

    [RoutePrefix("api/inovaralunos/alunos")]
    public class AlunosController : BaseApiController
    {
        [HttpGet, Route("alunobynif/{nif}")]
        public IHttpActionResult TryGetAluno(string nif)
        {
            // The NIF is taken as a string with no route constraint, and the service result is
            // returned without a Result<T> wrapper.
            var result = CandidaturaService.GetAlunoComNIF(nif);

            return this.Ok(result);
        }

        [HttpGet, Route("processo/podeeditar")]
        public IHttpActionResult PodeEscolherProcesso()
        {
            // The manager is built for AppItem.IdentUnicoNacional, so the answer reflects that
            // item's configuration.
            var manager = new ConfigInovarAlunosManager(AppItem.IdentUnicoNacional);
            var result = manager.PodeEditarNumeroProcessoNovoAluno();

            return this.Ok(Result<bool>.FromOk(result));
        }

        [HttpGet, Route("processo/seguinte/")]
        public IHttpActionResult TryGetNextProcesso()
        {
            // The available number is turned into a string before wrapping, so this endpoint
            // answers Result<string> and not a number.
            var result = new InovarServices.GLOBAL_.AlunoService().DaNumeroProcessoDisponivel(1).ToString();

            return this.Ok(Result<string>.FromOk(result));
        }

        /// <summary>
        /// The :int constraint means a non-numeric segment does not match this route at all.
        /// </summary>
        [HttpGet, Route("processo/existe/{processo:int}")]
        public IHttpActionResult ExisteProcesso(int processo)
        {
            var result = new InovarServices.GLOBAL_.AlunoService().VerificaProcessoExiste(processo, 1);

            return this.Ok(Result<bool>.FromOk(result));
        }

        [HttpGet, Route("foto/{idAluno:int}/")]
        public IHttpActionResult GetFotoAluno(int idAluno)
        {
            // Photo bytes come from the EnsinoBasico service, while the process-number actions use
            // the GLOBAL_ service.
            var bytes = new InovarServices.EnsinoBasico.AlunoService().DaFoto(idAluno);

            return this.ImageOrNoContent(bytes, "image/jpeg");
        }

        [HttpPost, Route("pesquisa/processos")]
        public IHttpActionResult PesquisaPorProcessos(AlunosPesquisar model)
        {
            // For a teacher this returns an empty but successful list, so the service is never
            // queried for that user.
            if (base.User.E_Professor())
                return Ok(Result<List<AlunoPesquisado>>.FromOk(new List<AlunoPesquisado>()));

            var service = new InovarServices.GLOBAL_.AlunoService();
            // Each service row is mapped to AlunoPesquisado: PK_Aluno, FK_Matricula and FK_Turma
            // become IdAluno, IdMatricula and IdTurma, and AppItem is cast to int. ToList runs the
            // query before the result is wrapped.
            var result = service.DaAlunosProcuraPorProcessos(model.Processos, model.AnoLetivo).Select(x => new AlunoPesquisado
            {
                Ano = x.Ano,
                AppItem = (int)x.AppItem,
                Escola = x.Escola,
                IdAluno = x.PK_Aluno,
                IdMatricula = x.FK_Matricula,
                IdTurma = x.FK_Turma,
                Nome = x.Nome,
                Processo = x.Processo,
                ResultadoProcura = x.ResultadoProcura,
                Turma = x.Turma
            }).ToList();

            return Ok(Result<List<AlunoPesquisado>>.FromOk(result));
        }

    }
}
