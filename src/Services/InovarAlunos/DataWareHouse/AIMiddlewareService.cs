/*
 * Answers a data-warehouse chat request by checking configuration, getting a per-user token,
 * building a system prompt and message list from the current and previous warehouse, and passing
 * them to an agent loop that produces the chat response. The builders, dispatcher, parser and
 * exporter are created once per service instance and reused on every call.
 */
using galnevex.Integrations.MiddlewareAI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SchoolLlmLib;
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    public class AIMiddlewareService
    {
        private readonly string _baseUrl;
        private readonly string _modelId;
        private readonly AgentLoop _agentLoop;

        private readonly SystemPromptBuilder _promptBuilder = new SystemPromptBuilder();
        private readonly MessageBuilder _messageBuilder = new MessageBuilder();
        private readonly ToolDispatcher _toolDispatcher = new ToolDispatcher();
        private readonly ResponseParser _responseParser = new ResponseParser();
        private readonly CsvExporter _csvExporter = new CsvExporter();

        public AIMiddlewareService()
        {
            // Only an absent setting falls back to the default; a present but blank value is kept
            // and makes IsConfigured false.
            _baseUrl = ConfigurationManager.AppSettings["AIMiddleware:BaseUrl"]
                       ?? "https://ia.middleware.example";
            _modelId = ConfigurationManager.AppSettings["AIMiddleware:ModelId"]
                       ?? "YOUR_MODEL_ID";

            // The loop gets the same dispatcher, parser and exporter instances held in the fields
            // above.
            _agentLoop = new AgentLoop(_toolDispatcher, _responseParser, _csvExporter);
        }

        /// <summary>
        /// Verifica se o access key existe (mesma condição que o serviço usa para funcionar)
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(_baseUrl) &&
                                    !string.IsNullOrWhiteSpace(MiddlewareAIAccessKeyService.GetAccessKey()?.Key);

        public async Task<DW.Chat.ChatResponse> ProcessarAsync(
            DW.WareHouse wh,
            DW.WareHouse whAnterior,
            DW.Chat.ChatRequest request,
            int userId)
        {
            // Checked before any token or prompt work, so a misconfigured service fails early with
            // an explanatory message.
            if (!IsConfigured)
                throw new InvalidOperationException("AI Middleware não configurado. Confirme que existe uma access key guardada (via POST api/middlewareai/accesskey) e que AIMiddleware:BaseUrl está definido no app.config.");

            // Asks for a sub-key tied to this user id with a 30-day lifetime; a null or blank
            // result stops processing below.
            var apiToken = MiddlewareAISubKeyService.GetOrCreateSubKey(userId.ToString(), TimeSpan.FromDays(30));

            if (string.IsNullOrWhiteSpace(apiToken))
                throw new InvalidOperationException("Não foi possível obter o token de acesso do utilizador para o AI Middleware.");

            var org = SchoolHelpers.DetectarOrganizacao(wh);

            // The detected organisation is used only in building the system prompt.
            var systemPrompt = _promptBuilder.Construir(wh, whAnterior, request.AnoLetivo, org);
            var messagesArray = _messageBuilder.Construir(systemPrompt, request);

            // The user's message is passed separately from the built array, together with the
            // endpoint, per-user token and model id.
            var resposta = await _agentLoop.RunAsync(
                wh, whAnterior,
                messagesArray, request.Mensagem,
                _baseUrl, apiToken, _modelId);

            return resposta;
        }
    }
}
