/*
 * Exposes the management operations for extra activities under one route prefix. These cover
 * queries by academic year, by professor and by id, plus save, delete, a deletability check, year
 * lists and two analysis reports. Each action forwards its route or body values unchanged to
 * AtividadeService, or to AnaliseService for the analysis routes. It wraps whatever comes back in
 * a 200 response. Only Save passes the caller's user name and IP from UserIdentity. No action
 * checks ranges or missing ids itself.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.Extensions;
using System;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.AtividadesExtra
{
    [RoutePrefix("api/inovaralunos/atividadesextra/gestao")]
    public class AtividadesController : BaseApiController
    {
        /// <summary>
        /// Route template names such as {anoletivo} bind to anoLetivo because Web API matches route
        /// values to parameters without regard to case.
        /// </summary>
        [HttpGet, Route("atividades/{anoletivo}/{isPercursos}")]
        public IHttpActionResult GetAtividades(int anoLetivo, bool isPercursos)
        {
            var result = AtividadeService.GetAtividades(anoLetivo, isPercursos);
            return Ok(result);
        }

        [HttpGet, Route("all/{anoletivo}")]
        public IHttpActionResult GetAll(int anoLetivo)
        {
            var result = AtividadeService.GetAll(anoLetivo);
            return Ok(result);
        }

        /// <summary>
        /// Attribute routing ranks literal segments ahead of parameters, so GET professores reaches
        /// GetProfessores instead of this action.
        /// </summary>
        [HttpGet, Route("{id}")]
        public IHttpActionResult GetById(int id)
        {
            var result = AtividadeService.GetById(id);
            return Ok(result);
        }

        [HttpGet, Route("byprofessor/{idProfessor}/{anoletivo}")]
        public IHttpActionResult GetAtividadesProfessor(int idProfessor, int anoLetivo)
        {
            var result = AtividadeService.GetAtividadesProfessor(idProfessor, anoLetivo);
            return Ok(result);
        }

        [HttpGet, Route("professores/{idAtividade}")]
        public IHttpActionResult GetProfessoresAtividade(int idAtividade)
        {
            var result = AtividadeService.GetProfessoresAtividade(idAtividade);
            return Ok(result);
        }

        [HttpPost, Route("save")]
        public IHttpActionResult Save(AtividadeExtra model)
        {
            var result = AtividadeService.Save(model, UserIdentity.UserName, UserIdentity.IP);
            return Ok(result);
        }

        /// <summary>
        /// With [FromBody] on a simple int, the request body must be a bare JSON number, not an
        /// object with an id property. This action does not consult PodeApagar before deleting.
        /// </summary>
        [HttpPost, Route("delete")]
        public IHttpActionResult Delete([FromBody]int id)
        {
            var result = AtividadeService.Delete(id);
            return Ok(result);
        }

        [HttpGet, Route("podeapagar/{idAtividade}")]
        public IHttpActionResult PodeApagar(int idAtividade)
        {
            var result = AtividadeService.PodeApagarAtividade(idAtividade);
            return Ok(result);
        }

        [HttpGet, Route("professores")]
        public IHttpActionResult GetProfessores()
        {
            var result = AtividadeService.GetProfessores();
            return Ok(result);
        }

        [HttpGet, Route("anos/{anoletivo}")]
        public IHttpActionResult GetAnos(int anoLetivo)
        {
            var result = AtividadeService.GetAnos(anoLetivo);
            return Ok(result);
        }

        [HttpGet, Route("analise/matriculas/{anoletivo}")]
        public IHttpActionResult GetAnaliseMatriculas(int anoLetivo)
        {
            var result = AnaliseService.GetMatriculas(anoLetivo);
            return Ok(result);
        }

        /// <summary>
        /// inicio and fim are bound from URL segments by DateTime model binding, unlike the string
        /// dates parsed in the schedule controller.
        /// </summary>
        [HttpGet, Route("analise/sumarios/{anoletivo}/{idProf}/{inicio}/{fim}")]
        public IHttpActionResult GetAnaliseSumarios(int anoLetivo, int idProf, DateTime inicio, DateTime fim)
        {
            var result = AnaliseService.GetAnaliseSumarios(anoLetivo, idProf, inicio, fim);
            return Ok(result);
        }
    }
}
