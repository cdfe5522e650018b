/*
 * Two school endpoints: the logo, read as bytes and returned with a JPEG content type through
 * ImageOrNoContent, and the school's print name.
 */
using galnevex.API.Services.InovarAlunos.Alunos;
using InovarServices.GLOBAL_;
using InovarMais.Reporting.EnsinoBasico;
using InovarServices.EnsinoBasico;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Escola
{
    [RoutePrefix("api/inovaralunos/escola")]
    public class EscolaController : BaseApiController
    {
        [HttpGet]
        [Route("logo")]
        public IHttpActionResult GetLogotipoEscola()
        {
            var bytes = ImagensService.GetLogoEscola(1);

            return this.ImageOrNoContent(bytes, "image/jpeg");
        }

        [HttpGet]
        [Route("nome")]
        public IHttpActionResult GetNome()
        {
            // Only the NomeImpressao field of the loaded school data is returned, as a plain
            // string.
            var dadosEscola = new EscolaService().Get_DadosEscola(1);

            string nomeImpressao = dadosEscola.NomeImpressao;

            return Ok(nomeImpressao);
        }
    }
}
