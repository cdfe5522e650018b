/*
 * HTTP endpoints for perfis: listing and saving them, deleting one by name, reading and saving
 * their permissions for a school year, and reading the change history. Each action passes its
 * input to GestaoPerfisService and wraps the return in Ok, so the status is 200 whenever the call
 * returns and any outcome travels in the body. The save and delete actions also pass the caller's
 * user name; the reads pass no identity.
 */
using galnevex.API.Models;
using galnevex.API.Services.InovarAlunos.Diversos.Utilizadores;
using galnevex.Services.Responses;
using System.Collections.Generic;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Diversos.Utilizadores
{
    [RoutePrefix("api/inovaralunos/diversos/utilizadores/perfis")]
    public class AcessosPerfisController : BaseApiController
    {
        [HttpGet]
        [Route("all")]
        public IHttpActionResult GetPerfis()
        {
            var result = GestaoPerfisService.GetPerfis();
            return Ok(result);
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult SavePerfil(PerfilToSaveObj model)
        {
            var result = GestaoPerfisService.SavePerfil(model, UserIdentity.UserName);
            return Ok(result);
        }

        [HttpPost]
        [Route("delete")]
        public IHttpActionResult DeletePerfil([FromBody] string nomePerfil)
        {
            var result = GestaoPerfisService.RemovePerfil(nomePerfil, UserIdentity.UserName);
            return Ok(result);
        }

        [HttpGet]
        [Route("permissoes/{nomePerfil}/{anoLetivo:int}")]
        public IHttpActionResult GetPermissoesPerfil(string nomePerfil, int anoLetivo)
        {
            var result = GestaoPerfisService.GetPerfilPermissoes(nomePerfil, anoLetivo);
            return Ok(result);
        }

        [HttpPost]
        [Route("permissoes/save")]
        public IHttpActionResult SavePermissoesPerfil(List<ConfiguracaoDeAcesso> lista)
        {
            var result = GestaoPerfisService.SavePermissoes(lista, UserIdentity.UserName);
            return Ok(result);
        }

        [HttpGet]
        [Route("historico")]
        public IHttpActionResult GetHistorioAlteracoes()
        {
            var result = GestaoPerfisService.GetHistorioAlteracoes();
            return Ok(result);
        }
    }
}
