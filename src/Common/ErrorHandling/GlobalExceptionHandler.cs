/*
 * Turns any unhandled Web API exception into a 500 response with one fixed message in both the
 * JSON body and an X-Error header, so no exception detail reaches the client.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;

namespace galnevex.API.Common.ErrorHandling
{
    public class GlobalExceptionHandler : ExceptionHandler
    {
        public override void Handle(ExceptionHandlerContext context)
        {
            string header = "X-Error";

            var response = context.Request.CreateResponse(HttpStatusCode.InternalServerError, new { Message = "Não foi possível efetuar a operação" });
            response.Headers.Add(header, "Não foi possível efetuar a operação");           
            context.Result = new ResponseMessageResult(response);
        }
    }
}
