/*
 * Endpoints for official letters of a class: reading a teacher's signature, listing active,
 * archived and recipient letters, archiving and recovering, saving letter, student and guardian
 * data, printing, previewing and logging data access. Each action converts route or body input and
 * forwards it to OficiosService, or to RGPDService for the log, adding identity data from the
 * current user where the service needs it.
 */
using galnevex.API.Models;
using galnevex.API.Services.InovarAlunos;
using InovarMais.Core.Shared;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/oficios")]
    public class OficiosController : BaseApiController
    {
        #region Gets

        [HttpGet]
        [Route("assinatura/{idProfessor:int}")]
        public IHttpActionResult GetAssinaturaDocente(int idProfessor)
        {
            // The requested teacher id is passed together with the session's own teacher id and
            // user id, so the service can compare who asks with whose signature is asked for.
            var result = OficiosService.GetAssinaturaDocente(idProfessor, User.Identity.IDProfessorInicioSessao, User.Identity.UserId);

            return Ok(result);
        }

        [HttpGet]
        [Route("all/{idTurma:int}/{idProfessor:int}/{app:int}")]
        public IHttpActionResult GetOficios(int idTurma, int idProfessor, int app)
        {
            // The int is cast to AppItem without a check; in C# any integer casts to an enum, even
            // one with no named member.
            var result = OficiosService.GetOficios(idTurma, idProfessor, (AppItem)app);
            return Ok(result);
        }

        [HttpGet]
        [Route("destinatarios/{app:int}/{idTurma:int}")]
        public IHttpActionResult GetDestinatarios(int app, int idTurma)
        {
            // The route puts app before idTurma, but the service takes idTurma first; the names,
            // not the order, decide the binding.
            var result = OficiosService.GetDestinatarios(idTurma, (AppItem)app);
            return Ok(result);
        }

        [HttpGet]
        [Route("arquivados/{idTurma:int}/{idProfessor:int}/{app:int}")]
        public IHttpActionResult GetOficiosArquivados(int idTurma, int idProfessor, int app)
        {
            var result = OficiosService.GetOficiosArquivados(idTurma, idProfessor, (AppItem)app);
            return Ok(result);
        }

        #endregion

        #region Post
        [HttpPost]
        [Route("arquivar")]
        public IHttpActionResult ArquivarOficio(Models.Oficio model)
        {
            var result = OficiosService.ArquivarOficio(model);
            return Ok(result);
        }

        [HttpPost]
        [Route("recuperar")]
        public IHttpActionResult RecuperarOficios(Models.OficiosARecuperar model)
        {
            var result = OficiosService.RecuperarOficios(model);
            return Ok(result);
        }
        #endregion

        [HttpGet]
        [Route("podeeditar/{idTurma:int}/{idProfessor:int}/{app:int}")]
        public IHttpActionResult CheckCanEditMorada(int idTurma, int idProfessor, int app)
        {
            // Edit rights are decided from the caller's sensitive-data permission and
            // administrator status, both read from the current user and passed in as booleans.
            var resp = OficiosService.CheckCanEditMorada(idTurma, idProfessor, User.Pode_AcederDadosSensiveis(), User.E_Administrador(), (AppItem)app);

            return Ok(resp);
        }

        [HttpPost]
        [Route("aluno/dados/save")]
        public IHttpActionResult SaveDadosAluno(OficioDestinatario model)
        {
            var result = OficiosService.SaveDadosAluno(model, UserIdentity.Name, UserIdentity.UserId, UserIdentity.IP);

            return Ok(result);
        }

        [HttpPost]
        [Route("ee/dados/save")]
        public IHttpActionResult SaveDadosEE(OficioDestinatario model)
        {
            var result = OficiosService.SaveDadosEE(model, UserIdentity.Name, UserIdentity.UserId, UserIdentity.IP);

            return Ok(result);
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult SaveOficio(Oficio model)
        {
            var result = OficiosService.Save(model, UserIdentity.Name, UserIdentity.IP);
            return Ok(result);
        }

        [HttpGet]
        [Route("print/{idComunicacao:int}")]
        public IHttpActionResult PrintOficio(int idComunicacao)
        {
            var result = OficiosService.PrintOficio(idComunicacao);

            // A result whose Ok flag is false becomes 204 No Content, so the client gets no body
            // explaining why printing failed.
            if (result.Ok)
            {
                return Ok(result);
            }
            else
            {
                return this.NoContent();
            }
        }

        [HttpPost]
        [Route("previsualizar")]
        public IHttpActionResult PreVisualizarOficio(Oficio model)
        {
            // Preview takes the whole letter from the body instead of an id, so a letter that has
            // not been saved can be rendered.
            var result = OficiosService.PreVisualizarOficio(model);

            if (result.Ok)
            {
                return Ok(result);
            }
            else
            {
                return this.NoContent();
            }
        }

        [HttpPost]
        [Route("rgpd/save")]
        public IHttpActionResult SaveLogRGPD(Models.RGPDObjAlunos model)
        {
            // Calls the same RGPDService method as the RGPD controller's alunosmatriculas route,
            // passing the full identity object.
            var result = RGPDService.SaveLogAlunosMatriculas(model, UserIdentity);

            return Ok(result);
        }
    }
}
