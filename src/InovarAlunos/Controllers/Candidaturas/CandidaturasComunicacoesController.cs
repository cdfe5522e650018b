using System.Web;
using System.Web.Http;
using galnevex.Services.Candidaturas.Entities;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Candidaturas.Services;
using galnevex.Services.Responses;

namespace galnevex.API.InovarAlunos.Controllers.Candidaturas
{
    [RoutePrefix("api/inovaralunos/candidaturas/gestao")]
    public class CandidaturasComunicacoesController : BaseApiController
    {

        /// <summary>
        /// Obter todos os templates de comunicação.
        /// Pesquisa / Comunicação.
        /// </summary>
        [HttpGet]
        [Route("comunicacoes/templates/all/{oficiais}")]
        public IHttpActionResult GetAllComunicacoesTemplate(bool oficiais)
        {
            var result = CandidaturasTemplatesService.GetAll(oficiais);

            return Ok(result);
        }

        /// <summary>
        /// Obter um template pelo id.
        /// Detalhe / Novo.
        /// </summary>
        [HttpGet]
        [Route("comunicacoes/templates/{id:int}")]
        public IHttpActionResult GetComunicacaoTemplateById(int id)
        {
            var result = CandidaturasTemplatesService.GetById(id);

            return Ok(result);
        }

        /// <summary>
        /// Gravar um template.
        /// </summary>
        [HttpPost]
        [Route("comunicacoes/templates/add")]
        public IHttpActionResult SaveComunicacaoTemplate(CandidaturaTemplateEmailModel model)
        {
            // The user name and IP are passed along so the service can record who saved the
            // template.
            var result = CandidaturasTemplatesService.Save(model, UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        /// <summary>
        /// Apaga um template.
        /// Pesquisa.
        /// </summary>
        [HttpPost]
        [Route("comunicacoes/templates/delete")]
        public IHttpActionResult DeleteComunicacaoTemplate([FromBody] int id)
        {
            // The id is read as a bare JSON number in the body, not as an object.
            var result = CandidaturasTemplatesService.DeleteById(id);

            return Ok(result);
        }

        /// <summary>
        /// Comunica aos candidatos.
        /// Envia o email aos candidatos.
        /// </summary>
        [HttpPost]
        [Route("comunicacoes/comunicar")]
        public IHttpActionResult Comunicar(CandidaturaComunicarModel model)
        {
            // The base URL of the current request builds the links in the e-mails; false makes it a
            // real send, not a simulation.
            var result = CandidaturasComunicarService.Comunicar(model, Utils.GetBaseURL(), false, UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        /// <summary>
        /// Valida se email para todos os candidaturas serão válidos.
        /// </summary>
        [HttpPost]
        [Route("comunicacoes/validaremail")]
        public IHttpActionResult ValidarEmail(CandidaturaValidarEmailModel model)
        {
            // Lets a client check every applicant's address before starting a send with Comunicar.
            var result = CandidaturasComunicarService.ValidarEmail(model);

            return Ok(result);
        }

        /// <summary>
        /// Obter número de email que estão a ser enviados pela função Comunicar();
        /// Caso não haja envios a decorrer este valor fica a NULL.
        /// </summary>
        [HttpGet]
        [Route("comunicacoes/estado/{id:int}")]
        public IHttpActionResult GetEstado(int id)
        {
            // Meant for polling while a send is in progress; the count comes back null once no send
            // is running.
            var result = CandidaturasComunicarService.GetEstadoComunicacao(id);

            return Ok(result);
        }


        [HttpGet]
        [Route("comunicacoes/")]
        public IHttpActionResult GetComunicacoes()
        {
            var result = ComunicacoesService.GetComunicacoes();

            return Ok(result);
        }

        [HttpPost]
        [Route("comunicacoes/pesquisa")]
        public IHttpActionResult ComunicacoesPesquisa(ComunicacaoPesquisa model)
        {
            var result = ComunicacoesService.ComunicacoesPesquisa(model);

            return Ok(result);
        }

        /// <summary>
        /// Reenvia a notificação de email para o encarregado de educação. 
        /// </summary>
        [HttpPost]
        [Route("comunicacoes/pagamento/resend")]
        public IHttpActionResult RenovacaoResendEmail([FromBody] int id)
        {
            // The id is a bare JSON number in the body; the result of the resend attempt is
            // returned as given by the service.
            var result = CandidaturasComunicarService.TryResendEmailPagamento(id);

            return Ok(result);
        }
    }
}
