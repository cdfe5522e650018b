/*
 * Checks a chat response for coherence with the last tool run. When the last named tool is
 * search_entity and its JSON result reports needs_disambiguation, or total_matches above 1, the
 * response should ask the user to choose. If it does not look like a clarification request, a
 * warning is produced. Clarification is recognised by response type, error code, suggestions
 * mentioning a student number, or known Portuguese phrases anywhere in the response's visible
 * text. Check is the only entry point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DW.Chat;
using Newtonsoft.Json.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    /// <summary>
    /// Only ToolName and RawResult are read by the guard.
    /// </summary>
    internal sealed class ToolExecutionInfo
    {
        internal string ToolName { get; set; }
        internal JObject Arguments { get; set; }
        internal string RawResult { get; set; }
    }

    internal static class SemanticGuardEngine
    {
        /// <summary>
        /// Matched as case-insensitive substrings, with accented and unaccented variants listed
        /// separately.
        /// </summary>
        private static readonly string[] _clarificationTerms = new[]
        {
            "vários resultados", "varios resultados", "qual deles", "qual delas",
            "especifique", "especifica", "refina", "refine",
            "encontrei mais do que", "quer dizer", "pretende dizer",
            "confirme", "confirma", "indique qual", "escolha",
            "ajudar melhor", "nomes semelhantes", "resultados encontrados",
            "aqui estão", "encontrei dois", "encontrei três", "encontrei vários",
            "nenhum deles corresponde", "nenhuma delas corresponde"
        };

        /// <summary>
        /// Only the last execution with a non-blank tool name is inspected, so earlier
        /// search_entity calls are ignored. The result is never null: missing input gives an empty
        /// list, and blanks and case-insensitive duplicates are removed.
        /// </summary>
        internal static List<string> Check(List<ToolExecutionInfo> toolExecutions, ChatResponse response)
        {
            List<string> warnings = new List<string>();
            if (toolExecutions == null || toolExecutions.Count == 0 || response == null)
            {
                return warnings;
            }
            ToolExecutionInfo lastExecution = toolExecutions.LastOrDefault(t => !string.IsNullOrWhiteSpace(t.ToolName));
            if (lastExecution == null)
            {
                return warnings;
            }
            if (string.Equals(lastExecution.ToolName, "search_entity", StringComparison.OrdinalIgnoreCase))
            {
                warnings.AddRange(CheckDisambiguationNeeded(lastExecution, response));
            }
            return warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// A missing or unparseable result gives totalMatches 0 and a false flag, so no warning is
        /// raised. With total_matches 2 and a plain answer containing no clarification signal, one
        /// warning is returned.
        /// </summary>
        private static IEnumerable<string> CheckDisambiguationNeeded(ToolExecutionInfo execution, ChatResponse response)
        {
            JObject result = TryParseObject(execution.RawResult);
            int totalMatches = result?["total_matches"]?.ToObject<int?>() ?? 0;
            bool needsDisambiguation = result?["needs_disambiguation"]?.ToObject<bool?>() == true;
            if ((needsDisambiguation || totalMatches > 1) && !LooksLikeClarification(response))
            {
                return new[] { "Aviso de coerência: a pesquisa de identificação devolveu vários resultados, mas a resposta final não parece pedir clarificação ao utilizador." };
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// The checks run from cheapest to costliest, and any single positive is enough.
        /// </summary>
        private static bool LooksLikeClarification(ChatResponse response)
        {
            if (response == null)
            {
                return false;
            }
            if (response.Tipo == ChatResponseType.ClarificationNeeded || response.Tipo == ChatResponseType.Clarification)
            {
                return true;
            }
            if (string.Equals(response.Erro, "needs_disambiguation", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (SugestoesContemNumerosDeAluno(response))
            {
                return true;
            }
            return ContainsAny(GetResponseSurfaceText(response), _clarificationTerms);
        }

        /// <summary>
        /// A suggestion containing "nº", "n.º" or "número" is taken as asking the user to pick a
        /// student by number.
        /// </summary>
        private static bool SugestoesContemNumerosDeAluno(ChatResponse response)
        {
            if (response?.Sugestoes == null)
            {
                return false;
            }
            return response.Sugestoes.Any(s => s != null && (s.IndexOf("nº", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("n.º", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("número", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Blank text or a null term list gives false.
        /// </summary>
        private static bool ContainsAny(string text, IEnumerable<string> terms)
        {
            if (string.IsNullOrWhiteSpace(text) || terms == null)
            {
                return false;
            }
            return terms.Any(t => text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Joins every user-visible string with " | ": answer text, error, suggestions, table title
        /// and column names and keys, chart title, labels and dataset names, and scorecard title
        /// and KPI labels. This lets a single substring search cover all of them.
        /// </summary>
        private static string GetResponseSurfaceText(ChatResponse response)
        {
            List<string> texts = new List<string>();
            if (response == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(response.TextoResposta))
            {
                texts.Add(response.TextoResposta);
            }
            if (!string.IsNullOrWhiteSpace(response.Erro))
            {
                texts.Add(response.Erro);
            }
            if (response.Sugestoes != null)
            {
                texts.AddRange(response.Sugestoes.Where(v => !string.IsNullOrWhiteSpace(v)));
            }
            if (response.DadosTabela != null)
            {
                if (!string.IsNullOrWhiteSpace(response.DadosTabela.Titulo))
                {
                    texts.Add(response.DadosTabela.Titulo);
                }
                if (response.DadosTabela.Colunas != null)
                {
                    texts.AddRange(response.DadosTabela.Colunas.SelectMany(c => new[] { c.Nome, c.Chave }).Where(v => !string.IsNullOrWhiteSpace(v)));
                }
            }
            if (response.DadosGrafico != null)
            {
                if (!string.IsNullOrWhiteSpace(response.DadosGrafico.Titulo))
                {
                    texts.Add(response.DadosGrafico.Titulo);
                }
                if (response.DadosGrafico.Labels != null)
                {
                    texts.AddRange(response.DadosGrafico.Labels.Where(v => !string.IsNullOrWhiteSpace(v)));
                }
                if (response.DadosGrafico.Datasets != null)
                {
                    texts.AddRange(response.DadosGrafico.Datasets.Select(d => d.Nome).Where(v => !string.IsNullOrWhiteSpace(v)));
                }
            }
            if (response.DadosScorecard != null)
            {
                if (!string.IsNullOrWhiteSpace(response.DadosScorecard.Titulo))
                {
                    texts.Add(response.DadosScorecard.Titulo);
                }
                if (response.DadosScorecard.Kpis != null)
                {
                    texts.AddRange(response.DadosScorecard.Kpis.Select(k => k.Label).Where(v => !string.IsNullOrWhiteSpace(v)));
                }
            }
            return string.Join(" | ", texts);
        }

        /// <summary>
        /// Any parse failure, including valid JSON that is not an object, such as an array, returns
        /// null instead of throwing.
        /// </summary>
        private static JObject TryParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                return JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
