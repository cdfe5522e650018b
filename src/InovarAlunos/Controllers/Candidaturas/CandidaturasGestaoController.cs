/*
 * Serves back-office management of applications. It lists applications by school year, finds those
 * awaiting payment and bills pre-registrations. It also changes state, date, observations, grade
 * and validation, converts applications to an ident, deletes and edits answers. Other actions
 * export Excel, serve uploaded files, manage forms and sub-forms, and show history and
 * pre-registered siblings. Mutating actions pass the caller's UserName and IP from UserIdentity to
 * the service, and most also pass UserId, so the service records who acted. The route prefix is
 * the same as CandidaturasConfigController's, so new routes here must not clash with config,
 * config/save or config/anos.
 */
namespace galnevex.API.InovarAlunos.Controllers.Candidaturas
{
    using System;
    using galnevex.Services.Candidaturas.Models;
    using galnevex.Services.Candidaturas.Services;
    using InovarDal.QuestionariosCommonObjects;
    using System.Web.Http;

    [RoutePrefix("api/inovaralunos/candidaturas/gestao")]
    public class CandidaturasGestaoController : BaseApiController
    {
        /// <summary>
        /// The bool constraint accepts only true or false, which selects active or inactive school
        /// years.
        /// </summary>
        [HttpGet, Route("anosletivos/{ativas:bool}")]
        public IHttpActionResult GetAnosLetivos(bool ativas)
        {
            var result = GestaoService.GetAnosLetivosDestino(ativas);

            return Ok(result);
        }

        /// <summary>
        /// The int and bool constraints keep this template from matching literal segments:
        /// "2023/true" reaches here, while "porpagar" or "config/anos" do not.
        /// </summary>
        [HttpGet, Route("{anoletivo:int}/{ativas:bool}")]
        public IHttpActionResult GetCandidaturas(int anoLetivo, bool ativas)
        {
            var result = GestaoService.GetCandidaturas(anoLetivo, ativas);

            return Ok(result);
        }

        [HttpGet, Route("porpagar")]
        public IHttpActionResult GetCandidaturasPorPagar()
        {
            var result = GestaoService.GetCandidaturasPorPagar();

            return Ok(result);
        }

        [HttpPost, Route("faturar")]
        public IHttpActionResult FaturarPreInscricao([FromBody]int idCandidatura)
        {
            // Billing passes user name and IP but no UserId, unlike the state and data changes
            // below.
            var result = CandidaturasFaturacaoService.FaturarPreInscricao(idCandidatura, this.UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        [HttpPost, Route("alterarestado")]
        public IHttpActionResult AlterarEstado(AlterarEstadoModel model)
        {
            var result = CandidaturaService.AlterarEstado(model, UserIdentity.UserName, UserIdentity.IP, UserIdentity.UserId);

            return Ok(result);
        }
        
        [HttpPost, Route("alterardata")]
        public IHttpActionResult AlterarDataPreInscricao(AlterarDataPreInscricaoModel model)
        {
            var result = CandidaturaService.UpdateDataPreInscricao(model, UserIdentity.UserName, UserIdentity.IP, UserIdentity.UserId);

            return Ok(result);
        }

        [HttpPost, Route("criarident")]
        public IHttpActionResult CriarIdent(CriarIdentModel model)
        {
            var result = CandidaturaService.ConverterParaIdent(model, UserIdentity.UserName, UserIdentity.IP, UserIdentity.UserId);

            return Ok(result);
        }

        [HttpGet, Route("observacoes/{idCandidatura:int}")]
        public IHttpActionResult GetObservacoes(int idCandidatura)
        {
            // This is the only read here that passes the caller's user name to the service.
            var result = CandidaturaService.GetObservacoes(idCandidatura, UserIdentity.UserName);

            return Ok(result);
        }

        [HttpPost, Route("updateObs")]
        public IHttpActionResult UpdateObs(CandidaturaObsModel model)
        {
            var result = CandidaturaService.UpdateObs(model, UserIdentity.UserName, UserIdentity.IP, UserIdentity.UserId);

            return Ok(result);
        }

        [HttpPost, Route("updateNota")]
        public IHttpActionResult UpdateNota(CandidaturaNotaModel model)
        {
            var result = CandidaturaService.UpdateNota(model, UserIdentity.UserName, UserIdentity.IP, UserIdentity.UserId);

            return Ok(result);
        }

        [HttpPost, Route("updateValidacao")]
        public IHttpActionResult UpdateValidacao(AlterarValidacaoModel model)
        {
            var result = CandidaturaService.UpdateValidacao(model, UserIdentity.UserName, UserIdentity.IP, UserIdentity.UserId);

            return Ok(result);
        }

        [HttpPost, Route("delete")]
        public IHttpActionResult Delete([FromBody]int idCandidatura)
        {
            var result = CandidaturaService.DeleteCandidatura(idCandidatura, UserIdentity.UserName, UserIdentity.IP, UserIdentity.UserId);

            return Ok(result);
        }

        [HttpPost, Route("editar")]
        public IHttpActionResult EditarRespostas()
        {
            var bind = this.BindMultipart<RespostasCandidatura>();
            // This reuses the public controller's file matching so edited file answers carry their
            // bytes before EditarRespostasCandidatura runs.
            CandidaturasController.SetFicheiros(bind.Model, bind.Files);

            var result = CandidaturaService.EditarRespostasCandidatura(bind.Model, UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        [HttpGet, Route("excel/{anoletivo:int}/{incluirSubForm:bool}")]
        public IHttpActionResult GetExcel(int anoLetivo, bool incluirSubForm)
        {
            // result.Value goes straight to FileOrNoContent as application/octet-stream.
            var result = CandidaturaService.GetExcel(anoLetivo, incluirSubForm);

            return this.FileOrNoContent(result.Value, "application/octet-stream");
        }

        [HttpGet, Route("respostascandidatura/simples/{idCandidatura:int}")]
        public IHttpActionResult GetRespostasSimples(int idCandidatura)
        {
            var result = CandidaturaService.GetQuestionariosComRespostasSimples(idCandidatura);

            return Ok(result);
        }

        [HttpGet, Route("respostascandidatura/{idCandidatura:int}")]
        public IHttpActionResult GetRespostas(int idCandidatura)
        {
            var result = CandidaturaService.GetQuestionariosComRespostas(idCandidatura);

            return Ok(result);
        }

        [HttpGet, Route("respostafile/{idCandidatura:int}/{idFile:int}")]
        public IHttpActionResult GetFile(int idCandidatura, int idFile)
        {
            // A file is found by both the application id and the file id.
            var result = CandidaturaService.GetFileResposta(idCandidatura, idFile);

            return this.FileOrNoContent(result.Value, "application/octet-stream");
        }

        [HttpGet, Route("formularios/preinscricao")]
        public IHttpActionResult GetQuestionarioPreInscricao()
        {
            var result = FormulariosService.GetPreInscricao(true, false);

            return Ok(result);
        }

        [HttpGet, Route("formularios/perguntassistema")]
        public IHttpActionResult GetPerguntasDeSistema()
        {
            var result = FormulariosService.GetPerguntasSistema();

            return Ok(result);
        }

        [HttpPost, Route("formularios/save")]
        public IHttpActionResult QuestionarioSave(galnevex.Services.Candidaturas.Models.Questionario model)
        {
            var result = FormulariosService.TrySave(model);

            return Ok(result);
        }
        
        [HttpGet, Route("formularios/sub/all")]
        public IHttpActionResult GetListaSubFormularios() 
        {
            var result = FormulariosService.GetAllSubFormulariosSimples();

            return Ok(result);
        }

        [HttpPost, Route("formularios/sub/delete")]
        public IHttpActionResult DeleteSubFormulario([FromBody]int idFormulario)
        {
            var result = FormulariosService.TryDelete(idFormulario);

            return Ok(result);
        }

        [HttpGet, Route("formularios/{idFormulario:int}")]
        public IHttpActionResult GetQuestionarioById(int idFormulario)
        {
            var result = FormulariosService.GetById(idFormulario);

            return Ok(result);
        }

        [HttpGet, Route("formularios/temrespostas/{idFormulario}/{idPergunta}")]
        public IHttpActionResult QuestionarioTemRespostas(int idFormulario, String idPergunta)
        {
            var result = FormulariosService.PerguntaTemRespostas(idFormulario, idPergunta);

            return Ok(result);
        }

        [HttpGet, Route("formularios/perguntas/{idFormulario:int}")]
        public IHttpActionResult GetPerguntasByFormulario(int idFormulario)
        {
            var result = FormulariosService.GetPerguntasByFormulario(idFormulario);

            return Ok(result);
        }

        [HttpGet, Route("historico/{idCandidatura:int}")]
        public IHttpActionResult GetHistorico(int idCandidatura)
        {
            var result = CandidaturasHistoricoService.Get(idCandidatura);

            return Ok(result);
        }

        [HttpGet, Route("irmaospreinscritos/{idCandidatura:int}")]
        public IHttpActionResult GetIrmaosPreInscritos(int idCandidatura)
        {
            var result = CandidaturaService.GetIrmaosPreInscritos(idCandidatura);

            return Ok(result);
        }
    }
}
