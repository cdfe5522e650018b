using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Models;
using System.Web.Http;

namespace galnevex.API.AGSE.Controllers
{
    [RoutePrefix("api/inovaralunos/agse/v2/mancha")]
    public class ManchaHorariaV2Controller : InovarAlunos.Controllers.BaseApiController
    {
        /// <summary>
        /// Obtém a mancha horária para edição 
        /// </summary>
        /// <param name="idHorario">Id do horário (iHorStrHora)</param>
        /// <param name="anoLetivo">Ano letivo</param>
        /// <param name="app">App key (use 1147 para valor de teste)</param>        
        [HttpGet]
        [Route("{idHorario}/{anoLetivo:int}/{app:int}")]
        public IHttpActionResult Get(string idHorario, int anoLetivo, int app)
        {
            var result = ManchaHorariaEdicaoService.Get(idHorario, anoLetivo, app);

            return Ok(result);
        }

        /// <summary>
        /// Guarda a mancha horária editada
        /// </summary>
        [HttpPost]
        [Route("guardar")]
        public IHttpActionResult Guardar(GuardarManchaHorariaRequest model)
        {
            
            // The user name and IP come from the authenticated identity and not from the body, so
            // a client cannot set who saved the grid.
            var result = ManchaHorariaEdicaoService.Guardar(model, UserIdentity.UserName, UserIdentity.IP);

            return Ok(result);
        }

        /// <summary>
        /// Retorna a lista de todas as opções que o docente tem para atribuir ao campoTurmaDisciplina ao guardar os serviços letivos
        /// </summary>
        /// <param name="idDocente">Id do docente</param>
        /// <param name="anoLetivo">Ano letivo</param>
        /// <param name="grupoRecrutamento">Grupo de recrutamento do docente ("" = todos)</param>
        /// <param name="app">App key (use 1147 para valor de teste)</param>
        [HttpGet]
        [Route("opcoes-evento/{idDocente:int}/{anoLetivo:int}/{grupoRecrutamento}/{app:int}")]
        public IHttpActionResult GetOpcoesEvento(int idDocente, int anoLetivo, string grupoRecrutamento, int app)
        {
            var result = ManchaHorariaEdicaoService.GetOpcoesEvento(idDocente, anoLetivo, grupoRecrutamento, app);

            return Ok(result);
        }

        /// <summary>
        /// Retorna as listas auxiliares geradas pela API (dados de contexto, enums, ...)     
        /// </summary>        
        [HttpGet]
        [Route("listas-auxiliares")]
        public IHttpActionResult GetListasAuxiliares()
        {
            var result = ManchaHorariaEdicaoService.GetListasAuxiliares();

            return Ok(result);
        }
    }
}
