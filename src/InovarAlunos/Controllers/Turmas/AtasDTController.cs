/*
 * Read-only endpoints for a class's atas: CT meeting minutes listed by class or fetched by ID, EE
 * meeting minutes filtered by app and a written-only flag, and the EB111 subjects of one ata. Each
 * action passes its route values unchanged to AtasDTService and returns the result with Ok, with
 * no identity of the caller involved.
 */
using galnevex.API.Models;
using galnevex.API.Models.Turmas;
using galnevex.API.Services.InovarAlunos.Turmas;
using galnevex.Services.Responses;
using InovarMais.Core.Exceptions;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.Turmas
{
    [RoutePrefix("api/inovaralunos/turmas/atasDT")]
    public class AtasDTController : BaseApiController
    {
        #region Enpoints reuniões CT

        [HttpGet]
        [Route("reuniaoCT/all/{idTurma:int}")]
        public IHttpActionResult GetAtasCT(int idTurma)
        {
            var atasCT = AtasDTService.GetAtasCT(idTurma);
            return Ok(atasCT);
        }

        [HttpGet]
        [Route("reuniaoCT/{idAta:int}")]
        public IHttpActionResult GetAtaCTById(int idAta)
        {
            var atasCT = AtasDTService.GetAtaCTById(idAta);
            return Ok(atasCT);
        }

        #endregion Enpoints reuniões CT

        #region Endpoints reuniões EE

        [HttpGet]
        [Route("reuniaoEE/{idTurma:int}/{app:int}/{soEscritas:bool}")]
        public IHttpActionResult GetAtasEE(int idTurma, int app, bool soEscritas)
        {
            var atasReuniaoEE = AtasDTService.GetAtasReuniaoEE(idTurma, app, soEscritas);
            return Ok(atasReuniaoEE);
        }

        #endregion Endpoints reuniões EE

        #region EndPoints eb111

        /// <summary>
        /// Here idAta is an ata's ID, not a class ID as in the reuniaoCT/all route.
        /// </summary>
        [HttpGet]
        [Route("eb111/disciplinas/{idAta:int}")]
        public IHttpActionResult GetEB111Disciplinas(int idAta)
        {
            var eb111disciplinas = AtasDTService.GetEB111Disciplinas(idAta);
            return Ok(eb111disciplinas);
        }

        #endregion EndPoints eb111
    }
}
