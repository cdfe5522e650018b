/*
 * Endpoints for a class grade sheet (pauta): fetch it, save notas, and calculate an averbamento
 * from a single nota. Each action delegates to PautaService and returns its result with HTTP 200.
 */
using galnevex.API.Models.Avaliacoes;
using System.Web.Http;
using galnevex.API.Services.InovarAlunos.AreaDocente.Avaliacoes;

namespace galnevex.API.InovarAlunos.Controllers.Avaliacoes
{
    [RoutePrefix("api/inovaralunos/areadocente/avaliacoes")]
    public class PautaController : BaseApiController
    {
        [HttpGet]
        [Route("pauta/{isSecundario:bool}/{idProf:int}/{idTurma:int}/{periodo:int}/{anoLetivo:int}/{usaSemestres:bool}")]
        public IHttpActionResult GetPauta(bool isSecundario, int idProf, int idTurma, int periodo, int anoLetivo, bool usaSemestres)
        {
            var result = PautaService.GetPauta(isSecundario, idProf, idTurma, periodo, anoLetivo, usaSemestres);
            return Ok(result);
        }

        [HttpPost]
        [Route("pauta/save")]
        public IHttpActionResult Save(NotasToSave model)
        {
            // The save also receives UserIdentity's UserName and IP, unlike the averbamento
            // calculation below.
            var result = PautaService.SaveNotas(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        [HttpPost]
        [Route("pauta/averbamento")]
        public IHttpActionResult CalculaAverbamento(NotaParaAverbamento model)
        {
            var result = PautaService.CalcularAverbamento(model);
            return Ok(result);
        }
    }
}
