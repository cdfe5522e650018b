/*
 * Serves the questionnaire-management HTTP endpoints and is built on the same
 * EndPointsManager.RegistoDiario value as RegistoDiarioModule. The constructor maps each GET and
 * POST route to a private handler. Each handler takes values from the route or the request body,
 * makes one QuestionarioService call and returns the result as JSON through
 * SuccessWithModelAsJson. The two handlers that bind a RegistoDiarioQuestionario also pass the
 * caller's user name and IP from the authenticated identity to the service. Only those two
 * handlers catch exceptions, turning any failure into a 500 with a fixed message.
 */
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.Responses;
using System;
using galnevex.Services.RegistoDiario.Services;

namespace galnevex.API.InovarAlunos.Modules.RegistoDiario
{
    /// <summary>
    /// Module para gerir questionários
    /// </summary>
    /// <seealso cref="galnevex.API.Common.SecuredModule" />
    public class RegistoDiarioGestaoModule : SecuredModule
    {
        #region Initialization

        /// <summary>
        /// Inicializa uma nova instância da classe <see cref="RegistoDiarioGestaoModule"/>.
        /// </summary>
        public RegistoDiarioGestaoModule() : base(EndPointsManager.RegistoDiario)
        {
            // QUESTIONARIOS
            #region questionario

            // OBTER TODOS
            Get["questionario/all/{anoLetivo:int}"] = r => GetQuestionarios(r.anoLetivo);

            // OBTER 1
            Get["questionario/{idConfiguracao}"] = r => GetQuestionario(r.idConfiguracao);

            // OBTER ANOS
            Get["questionario/anos"] = r => GetAnos();

            // VERIFICA SE ID TEM RESPOSTAS JÁ DADAS
            Get["questionario/perguntatemrespostas/{idConfiguracao}/{idDescritor}"] = r => PerguntaTemRespostas(r.idConfiguracao, r.idDescritor);

            // APAGAR
            Post["questionario/apagar"] = r => ApagarQuestionario();

            // CRIAR NOVO QUESTIONÁRIO
            Post["questionario/criareditar"] = r => CriarEditarQuestionario();

            // ALTERAR PERGUNTAS QUESTIONÁRIO
            Post["questionario/saveperguntas"] = r => SavePerguntas();
            #endregion questionario
        }
        #endregion Initialization

        #region QUESTIONARIOS

        /// <summary>
        /// Handles questionario/all/{anoLetivo:int}, whose int constraint stops a non-numeric year
        /// from matching this route, so the value that reaches this handler is always an int.
        /// </summary>
        private Negotiator GetQuestionarios(int anoLetivo)
        {
            var result = QuestionarioService.GetAllQuestionarios(anoLetivo);

            return Negotiate.SuccessWithModelAsJson(result);
        }
        
        /// <summary>
        /// Handles questionario/{idConfiguracao}, which has no constraint, so the id arrives as
        /// text and goes to the service unchanged.
        /// </summary>
        private Negotiator GetQuestionario(string idConfiguracao)
        {
            var result = QuestionarioService.GetQuestionarioById(idConfiguracao);

            return Negotiate.SuccessWithModelAsJson(result);
        }
        
        private Negotiator GetAnos()
        {
            var result = QuestionarioService.GetAnos();

            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator ApagarQuestionario()
        {
            // The body is read raw and parsed as a JSON string literal, so the client must send a
            // quoted value such as "abc"; an unquoted body fails to parse.
            var body = Request.Body.AsString();

            string model = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(body);

            // This handler has no try/catch, so a parse or service exception propagates instead of
            // producing the JSON 500 message that the write handlers return.
            var result = QuestionarioService.Delete(model);

            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator PerguntaTemRespostas(string idConfiguracao, string idDescritor)
        {
            // The service's bool is serialized directly, so the client receives a bare true or
            // false.
            bool result = QuestionarioService.PerguntaTemRespostas(idConfiguracao, idDescritor);

            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator CriarEditarQuestionario()
        {
            try
            {
                // The bound model supplies both the questionnaire and, separately, its AnoLetivo
                // for the service call.
                var model = this.Bind<RegistoDiarioQuestionario>();
                // If the current user is not an InovarAlunosIdentity, the cast throws, and if it
                // is null, the next line throws; the catch below handles both.
                var user = (InovarAlunosIdentity)Context.CurrentUser;

                var result = QuestionarioService.CreateOrEdit(model, model.AnoLetivo, user.UserName, user.IP);
                                
                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                // Any exception from binding, the cast or the service ends here, and it is
                // discarded, so the client only sees status 500 with this fixed message.
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError)
                                .WithContentType("application/json")
                                .WithModel("Não foi possível efetuar a operação");
            }
        }

        /// <summary>
        /// Follows the same flow as CriarEditarQuestionario but calls SavePerguntas, which takes no
        /// year argument.
        /// </summary>
        private Negotiator SavePerguntas()
        {
            try
            {

                var model = this.Bind<RegistoDiarioQuestionario>();
                var user = (InovarAlunosIdentity)Context.CurrentUser;

                var result = QuestionarioService.SavePerguntas(model, user.UserName, user.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError)
                                .WithContentType("application/json")
                                .WithModel("Não foi possível efetuar a operação");
            }
        }

        #endregion QUESTIONARIOS
    }
}
