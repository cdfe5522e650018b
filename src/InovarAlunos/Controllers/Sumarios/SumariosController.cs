/*
 * Exposes one GET endpoint that returns earlier summaries a professor can copy, for a given
 * professor, application and class up to a given date and time.
 */
namespace galnevex.API.InovarAlunos.Controllers.Sumarios
{
    using galnevex.API.Services.InovarAlunos.Sumarios;
    using galnevex.Services.Extensions;
    using System.Web.Http;

    [RoutePrefix("api/inovaralunos/sumarios")]
    public class SumariosController : BaseApiController
    {
        [HttpGet]
        [Route("copiar/{idProfessor:int}/{idAplicacao:int}/{idTurma:int}/{dataHoraSumario}")]
        public IHttpActionResult GetSumariosAnterioresParaCopiar(int idProfessor, int idAplicacao, int idTurma, string dataHoraSumario)
        {
            // The date and time arrive as one path segment and are parsed with the format
            // "yyyy-MM-ddTHH-mm". Hours and minutes are therefore separated by a hyphen, not a
            // colon.
            var result = SumariosService.GetSumariosAnterioresParaCopiar(
                idProfessor, idAplicacao, idTurma, 
                dataHoraSumario.ToDateAndTime("yyyy-MM-ddTHH-mm"));

            return Ok(result);
        }

    }
}
