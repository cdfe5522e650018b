/*
 * Exposes two GET routes that read a token from the URL path: one validates the token and one
 * refreshes it. Each returns the helper's result as JSON.
 */
using galnevex.API.Common;
using galnevex.API.InovarAlunos.Security;
using Nancy;
using Nancy.Responses.Negotiation;
using System;

namespace galnevex.API.InovarAlunos.Modules.Candidaturas
{
    public class NegotiatorModule : SecuredModule
    {
        public NegotiatorModule() : base(EndPointsManager.EntradaApiInovarAlunos)
        {
            Get["/negotiator/{tk}"] = r =>  Validate(r.tk);
            Get["/negotiator/refreshtoken/{tk}"] = r => RefreshToken(r.tk);
        }

        /// <summary>
        /// Always answers 200, and unlike RefreshToken it catches no exceptions from
        /// ValidateRequest.
        /// </summary>
        private Negotiator Validate(string tk) {

            var data = BlazorRequests.Negotiator.ValidateRequest(tk);

            return this.Negotiate
                        .WithStatusCode(HttpStatusCode.OK)
                        .WithContentType("application/json")
                        .WithModel(data);
        }

        private Negotiator RefreshToken(string tk)
        {
            try
            {
                // Whatever the identity manager returns becomes the JSON model unchanged.
                var data = InovarAlunosIdentityManager.RefreshToken(tk);

                return this.Negotiate
                           .WithStatusCode(HttpStatusCode.OK)
                           .WithContentType("application/json")
                           .WithModel(data);
            } catch (Exception)
            {
                return this.Negotiate
                           .WithStatusCode(HttpStatusCode.InternalServerError)
                           .WithContentType("application/json")
                           .WithModel("Não foi possível efetuar a operação");
            }
        }

    }
}
