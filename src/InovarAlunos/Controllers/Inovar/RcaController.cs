/*
 * Lets the IGEFE portal ask for an automatic RCA export through the portal API-key filter instead
 * of a user session. It passes the request's base URL and the caller's IP to the export service
 * and answers 400 with the service response when that response is not Ok.
 */
using System;
using System.Net;
using System.Web.Http;
using galnevex.API.Common.Security;
using galnevex.Integrations.IGEFE.RCA;
using galnevex.Services.Helpers;
using galnevex.Services.Responses;

namespace galnevex.API.InovarAlunos.Controllers.Inovar
{
    [RoutePrefix("api/inovaralunos/inovar/rca")]
    [PortalIgefeAuthentication]
    public class RcaController : ApiController
    {
        [HttpPost]
        [Route("exportar")]
        public IHttpActionResult Exportar(PedidoExportacaoRca pedido)
        {
            // The base URL built from the request address is passed on as the link for downloading
            // the produced file.
            var urlBaixarFicheiro = galnevex.Services.Helpers.Utils.GetBaseURL(Request.RequestUri.OriginalString, "route", "inicial.wgx", "api", "candidaturas.aspx");
            
            var response = IGEFERcaAutoExportService.Executar(pedido, ActionContext.GetCallerIPFromHeaders(), urlBaixarFicheiro);

            if (!response.Ok)
                return Content(HttpStatusCode.BadRequest, response);

            return Ok(response);
        }

    }
}
