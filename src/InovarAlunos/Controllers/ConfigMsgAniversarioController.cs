/*
 * Endpoints that read and change one stored message configuration and its single anexo, trigger a
 * test send, and list sends for a year. Every action delegates to ConfigMsgAniversarioService and
 * returns its result with HTTP 200. Actions that change state pass the caller's user name from
 * UserIdentity to the service. The anexo upload binds a multipart request itself instead of using
 * a model parameter.
 */
using galnevex.API.Common.Binding;
using galnevex.API.InovarAlunos.Security;
using galnevex.API.Services.InovarAlunos;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using InovarDal.AlunosOrmModel;
using InovarDal.DALIDENT;
using InovarDal.GLOBAL_;
using InovarMais.Core.Extensions;
using InovarServices;
using galnevex.Services.Responses;
using System.Linq;
using System.Web.Http;
using InovarServices.Basico;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/configmsganiversario")]
    public class ConfigMsgAniversarioController : BaseApiController
    {
        [HttpGet, Route("config")]
        public IHttpActionResult GetConfig()
        {
            return Ok(galnevex.API.Services.InovarAlunos.ConfigMsgAniversarioService.GetConfig());
        }

        [HttpGet, Route("anexo")]
        public IHttpActionResult GetAnexo()
        {
            // The stored bytes are streamed back as a generic binary download, or the response is
            // empty when FileOrNoContent has nothing to send.
            return this.FileOrNoContent(galnevex.API.Services.InovarAlunos.ConfigMsgAniversarioService.GetAnexo(), "application/octet-stream");
        }

        [HttpPost, Route("save")]
        public IHttpActionResult Save(ConfMsgAniversario model)
        {
            // The model is bound from the request body, and the caller's user name goes to the
            // service with it.
            return Ok(galnevex.API.Services.InovarAlunos.ConfigMsgAniversarioService.Save(model, UserIdentity.UserName));
        }

        [HttpPost, Route("save/anexo")]
        public IHttpActionResult SaveAnexo()
        {
            // BindMultipart reads the multipart form, so this action takes no parameters.
            var request = this.BindMultipart();
            // A request without files still gets HTTP 200; the failure is reported only inside the
            // Result.
            if (request.Files == null || !request.Files.Any())
                return Ok(Result.FromError("Ficheiro não encontrado."));

            // Only the first uploaded file is used, and any further files in the request are
            // ignored. Its part name becomes the stored file name.
            var file = request.Files[0];
            return Ok(galnevex.API.Services.InovarAlunos.ConfigMsgAniversarioService.SaveAnexo(file.Name, file.Value.ToByteArray(), UserIdentity.UserName));
        }

        [HttpPost, Route("delete/anexo")]
        public IHttpActionResult DeleteAnexo()
        {
            return Ok(galnevex.API.Services.InovarAlunos.ConfigMsgAniversarioService.DeleteAnexo(UserIdentity.UserName));
        }

        [HttpGet, Route("testarenvio")]
        public IHttpActionResult TestarEnvio()
        {
            return Ok(galnevex.API.Services.InovarAlunos.ConfigMsgAniversarioService.TestarEnvio(UserIdentity.UserName));
        }

        [HttpGet, Route("envios/{ano:int}")]
        public IHttpActionResult GetEnvios(int ano)
        {
            return Ok(galnevex.API.Services.InovarAlunos.ConfigMsgAniversarioService.GetEnvios(ano));
        }
    }
}
