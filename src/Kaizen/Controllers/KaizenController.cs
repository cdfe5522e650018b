/*
 * HTTP entry points for the Kaizen export, keyed by the anoletivo route value. One asks
 * KaizenService to build the files and the other returns a file as a binary download, and
 * KaizenAuthentication runs before both.
 */
using galnevex.API.Kaizen.Security;
using galnevex.API.Models;
using galnevex.Integrations.Kaizen;
using System.IO;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.UI;

namespace galnevex.API.Kaizen.Controllers
{
    [RoutePrefix("api/kaizen")]
    [KaizenAuthentication]
    public class KaizenController : ApiController
    {
        [HttpGet]
        [Route("{anoletivo:int}")]
        public IHttpActionResult Get(int anoletivo)
        {
            var file = KaizenService.GetFile(anoletivo);
            return this.File(file, "application/octet-stream");
        }

        [HttpGet]
        [Route("generate/{anoletivo:int}")]
        public IHttpActionResult Generate(int anoletivo)
        {
            // The 200 is returned only after this call returns, and any exception it throws
            // propagates instead.
            KaizenService.GenerateKaizenFiles(anoletivo);
            return Ok();
        }
    }
}
