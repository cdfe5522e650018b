/*
 * Copies extracurricular activities and pathways from the previous year. One GET lists the
 * pathways available to import for a year, and two POSTs send the chosen items to
 * ImportacoesService along with the caller's user name and IP.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.Responses;
using System.Collections.Generic;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/importacoes")]
    public class ImportacoesController : BaseApiController
    {
        /// <summary>
        /// Unlike the other year routes in these controllers, this one has no :int constraint, so
        /// any segment matches the route and conversion to int happens during binding.
        /// </summary>
        [HttpGet, Route("getPercursos/{anoLetivo}")]
        public IHttpActionResult GetPercursos(int anoLetivo)
        {
            var res = ImportacoesService.GetPercursosImportar(anoLetivo);
            return Ok(res);
        }

        [HttpPost, Route("importacaoAtividades")]
        public IHttpActionResult ImportacaoAtividades(List<AtividadeToImport> model)
        {
            var res = ImportacoesService.ImportarAtividadesAnoAnterior(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(res);
        }

        [HttpPost, Route("importacaoPercursos")]
        public IHttpActionResult ImportacaoPercursos(List<PercursosToImport> model)
        {
            var res = ImportacoesService.ImportarPercursosAnoAnterior(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(res);
        }
    }
}
