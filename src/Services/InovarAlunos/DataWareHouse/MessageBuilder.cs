namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json.Linq;

    using DW.Chat;

    /// <summary>
    /// Builds the message list for the language model: the system prompt first, then the trimmed
    /// history, then the new user message.
    /// </summary>
    internal sealed class MessageBuilder
    {
        // Estimativa conservadora de tokens: 1 token ≈ 3 caracteres (PT com acentos é verboso)
        private static int EstimarTokens(string texto) =>
            string.IsNullOrEmpty(texto) ? 0 : texto.Length / 3;

        // O histórico só contém turnos de conversa: "assistant" ou "user".
        private static string PapelHistorico(string papel) =>
            string.Equals(papel, "assistant", StringComparison.OrdinalIgnoreCase) ? "assistant" : "user";

        internal JArray Construir(string systemPrompt, ChatRequest request)
        {
            var mensagens = new JArray
            {
                new JObject { ["role"] = "system", ["content"] = systemPrompt }
            };

            if (request.Historico != null && request.Historico.Count > 0)
            {
                var historico = request.Historico;

                // Estratégia hibrida: janela deslizante de 20 mensagens + verificação de tokens.
                // Se o total estimado exceder o limite seguro (30 000 tokens deixa margem
                // para o system prompt e a resposta), truncamos progressivamente a partir
                // do início, mantendo sempre as mensagens mais recentes.
                const int LIMITE_TOKENS_HISTORICO = 30000;

                var totalTokens = historico.Sum(m => EstimarTokens(m.Conteudo));
                // When over the budget, only the token check applies and the 20-message window is
                // skipped, so more than 20 messages can remain.
                if (totalTokens > LIMITE_TOKENS_HISTORICO)
                {
                    // Trunca pelo início: remove mensagens mais antigas até caber
                    var historicoTruncado = new List<ChatMensagem>(historico);

                    // At least 4 messages always remain, even if they alone exceed the budget. The
                    // total is summed again on each pass.
                    while (historicoTruncado.Count > 4 &&
                           historicoTruncado.Sum(m => EstimarTokens(m.Conteudo)) > LIMITE_TOKENS_HISTORICO)
                    {
                        // Removing from the front drops the oldest message first.
                        historicoTruncado.RemoveAt(0);
                    }

                    historico = historicoTruncado;
                }
                else if (historico.Count > 20)
                {
                    // Caso normal: apenas as 20 mais recentes
                    historico = historico.Skip(historico.Count - 20).ToList();
                }

                foreach (var msg in historico)
                {
                    mensagens.Add(new JObject
                    {
                        ["role"]    = PapelHistorico(msg.Papel),
                        ["content"] = msg.Conteudo
                    });
                }
            }

            // The current message always goes last, after the history.
            mensagens.Add(new JObject { ["role"] = "user", ["content"] = request.Mensagem });
            return mensagens;
        }
    }
}
