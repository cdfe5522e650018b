/*
 * Nancy HTTP routes for a daily register's posters ("cartaz"): saving, deleting, listing,
 * fetching, attached files, students and a PDF report. Each handler passes the route or body
 * values to RegistoDiarioCartazService or RegistoDiarioReportsService and returns the result. A
 * save reads a multipart body whose JSON part is matched to the uploaded files by name. Save and
 * delete turn any exception into a 500 with a fixed message; the read routes catch nothing.
 */
using galnevex.API.Common;
using galnevex.API.Common.Binding;
using galnevex.API.Extensions;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.RegistoDiario.Services;
using InovarMais.Core.Extensions;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.InovarAlunos.Modules.RegistoDiario
{
    public class RegistoDiarioCartazModule : SecuredModule
    {
        /// <summary>
        /// Every route parameter carries an :int constraint, so the (int) casts get only integer
        /// path segments.
        /// </summary>
        public RegistoDiarioCartazModule() : base(EndPointsManager.RegistoDiario)
        {
            Post["cartaz/save"] = r => SaveCartaz();
            Post["cartaz/delete"] = r => DeleteCartaz();

            Get["cartaz/cartazes/{idRegistoDiario:int}"] = r => GetCartazes((int)r.idRegistoDiario);
            Get["cartaz/{idCartaz:int}"] = r => GetCartaz((int)r.idCartaz);
            Get["cartaz/ficheiro/{idFicheiro:int}"] = r => GetFicheiro((int)r.idFicheiro);

            Get["cartaz/cartazesdoprofessor/{idProfessor:int}"] = r => GetCartazesDoProfessor((int)r.idProfessor);
            Get["cartaz/alunos/{idCartaz:int}/{idRegistoDiario:int}"] = r => GetAlunosDoCartaz((int)r.idCartaz, (int)r.idRegistoDiario);
            Get["cartaz/report/{idCartaz:int}"] = r => GetReport((int)r.idCartaz);
        }

        /// <summary>
        /// Any exception here becomes the same 500 and its details are dropped. That covers
        /// binding, JSON and the identity cast as well as the service call.
        /// </summary>
        private Negotiator SaveCartaz()
        {
            try
            {
                var cartaz = GetCartaz();

                // The cast assumes the authenticated user is an InovarAlunosIdentity; any other
                // type throws and ends in the catch below.
                var user = (InovarAlunosIdentity)Context.CurrentUser;

                var result = RegistoDiarioCartazService.SaveCartaz(cartaz, user.UserName, user.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (System.Exception)
            {
                return Negotiate
                    .WithStatusCode(Nancy.HttpStatusCode.InternalServerError)
                    .WithContentType("application/json")
                    .WithModel("Não foi possível efetuar a operação");
            }
        }
        private Negotiator DeleteCartaz()
        {
            try
            {
                // The request body must bind to a single integer, the poster id.
                var idCartaz = this.Bind<int>();
                var result = RegistoDiarioCartazService.DeleteCartaz(idCartaz);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (System.Exception)
            {
                return Negotiate
                    .WithStatusCode(Nancy.HttpStatusCode.InternalServerError)
                    .WithContentType("application/json")
                    .WithModel("Não foi possível efetuar a operação");
            }
        }
        /// <summary>
        /// Builds the poster from the JSON part and copies each uploaded file's bytes into the
        /// attachment whose FileUniqueId equals the file name.
        /// </summary>
        private Cartaz GetCartaz()
        {
            MultipartRequest request = this.Bind<MultipartRequest>();

            //Deserialize Json
            var c = JsonConvert.DeserializeObject<Cartaz>(request.Json);

            // With no files or no attachments, the poster is returned as deserialized and no
            // attachment bytes are set here.
            if (request.Files != null && request.Files.Any() && c.Ficheiros != null && c.Ficheiros.Any())
            {               
                foreach (var file in request.Files)
                {
                    // The name match ignores case and takes the first attachment. Files "a.pdf"
                    // then "A.PDF" both land on one attachment, and the last one read wins.
                    var anexo = c.Ficheiros.FirstOrDefault(x =>
                             !string.IsNullOrWhiteSpace(x.FileUniqueId) && x.FileUniqueId.Equals(file.Name, System.StringComparison.OrdinalIgnoreCase));

                    if (anexo == null)
                        continue;

                    // The whole upload stream is read into memory on the attachment.
                    anexo.Ficheiro = file.Value.ToByteArray(8192);
                }
            }

            return c;
        }

        private Negotiator GetCartazes(int idRegistoDiario)
        {
            List<CartazSimples> cartazes = RegistoDiarioCartazService.GetCartazes(idRegistoDiario);

            return Negotiate.SuccessWithModelAsJson(cartazes);
        }
        private Negotiator GetCartaz(int idCartaz)
        {
            var cartaz = RegistoDiarioCartazService.GetCartaz(idCartaz);

            return Negotiate.SuccessWithModelAsJson(cartaz);
        }
        /// <summary>
        /// Returns a raw Response, not a negotiated model, so the file goes out as
        /// application/octet-stream. A failed lookup gives an empty no-content response.
        /// </summary>
        private Nancy.Response GetFicheiro(int idFicheiro)
        {
            var result = RegistoDiarioCartazService.GetFicheiroById(idFicheiro);

            if (result.Ok)
                return MyResponses.FileOrNoContent(result.Value, System.Net.Mime.MediaTypeNames.Application.Octet);
            else
                return MyResponses.NoContent();
        }

        private Negotiator GetCartazesDoProfessor(int idProfessor)
        {
            var cartazes = RegistoDiarioCartazService.GetCartazesDoProfessor(idProfessor);

            return Negotiate.SuccessWithModelAsJson(cartazes);
        }
        /// <summary>
        /// The route puts idCartaz first and idRegistoDiario second, matching the argument order
        /// here.
        /// </summary>
        private Negotiator GetAlunosDoCartaz(int idCartaz, int idRegisto)
        {
            var alunos = RegistoDiarioCartazService.GetAlunosCartaz(idCartaz, idRegisto);

            return Negotiate.SuccessWithModelAsJson(alunos);
        }
        /// <summary>
        /// The generated bytes go to PDFOrNoContent, which decides between a PDF body and an empty
        /// response.
        /// </summary>
        private Nancy.Response GetReport(int idCartaz)
        {
            byte[] fileBytes = RegistoDiarioReportsService.GenerateEB225(idCartaz);

            return MyResponses.PDFOrNoContent(fileBytes);
        }
    }
}
