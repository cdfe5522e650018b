/*
 * Turns a chat model's raw text reply into a ChatResponse. ParsearResposta first replaces bare
 * Infinity/NaN tokens with null. ParseAiObject then finds a JSON object, either the whole text or
 * a balanced brace span in it, preferring spans that carry known response keys. Its type string
 * and payload sections are mapped by the Parse* helpers. NormalizeSpecialCases then rewrites
 * error-typed results that actually carry usable text or a clarification request. Any exception
 * raised along this path is caught and returned as an Erro response instead of propagating to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    internal sealed class ResponseParser
    {
        /// <summary>
        /// Maps the model's "tipo" string to a response type with a case-sensitive lookup. "Texto"
        /// is not listed, but it and any unknown string fall back to Texto when the response is
        /// built.
        /// </summary>
        private static readonly Dictionary<string, DW.Chat.ChatResponseType> _tiposResposta =
            new Dictionary<string, DW.Chat.ChatResponseType>
            {
                { "Grafico",          DW.Chat.ChatResponseType.Grafico },
                { "Tabela",           DW.Chat.ChatResponseType.Tabela },
                { "TextoComGrafico",  DW.Chat.ChatResponseType.TextoComGrafico },
                { "TextoComTabela",   DW.Chat.ChatResponseType.TextoComTabela },
                { "Relatorio",        DW.Chat.ChatResponseType.Relatorio },
                { "Exportacao",       DW.Chat.ChatResponseType.Exportacao },
                { "Erro",             DW.Chat.ChatResponseType.Erro },
                { "Scorecard",        DW.Chat.ChatResponseType.Scorecard },
            };

        /// <summary>
        /// Maps "tipoGrafico" strings to chart types. Barras is deliberately absent because
        /// ParseGrafico uses it as the fallback for missing or unknown values.
        /// </summary>
        private static readonly Dictionary<string, DW.Chat.ChatGraficoTipo> _tiposGrafico =
            new Dictionary<string, DW.Chat.ChatGraficoTipo>
            {
                { "BarrasHorizontais", DW.Chat.ChatGraficoTipo.BarrasHorizontais },
                { "Linhas",            DW.Chat.ChatGraficoTipo.Linhas },
                { "Pizza",             DW.Chat.ChatGraficoTipo.Pizza },
                { "Donut",             DW.Chat.ChatGraficoTipo.Donut },
                { "Area",              DW.Chat.ChatGraficoTipo.Area },
            };

        /// <summary>
        /// Matches Infinity or NaN, optionally negated, only right after a colon, an opening
        /// bracket or a comma plus at most one whitespace character. For example, `"v": -Infinity,`
        /// becomes `"v": null,` and then parses, while `"v":  NaN` with two spaces is left
        /// unchanged.
        /// </summary>
        private static readonly Regex _nonStandardNumericTokens = new Regex(
            @"(?<=[:\[,]\s?)-?(?:Infinity|NaN)\b",
            RegexOptions.Compiled);

        /// <summary>
        /// The out parameter is cleared first so every path assigns it, including the catch. It
        /// holds the raw "tipoExportacao" value only when the parsed object has that key and no
        /// later step threw.
        /// </summary>
        internal DW.Chat.ChatResponse ParsearResposta(string content, out string tipoExportacao)
        {
            tipoExportacao = null;

            try
            {
                // Thrown here so the catch below turns an empty reply into an Erro response like
                // any other failure.
                if (string.IsNullOrWhiteSpace(content))
                    throw new Exception("Resposta vazia do modelo.");

                // Pre-processa tokens numéricos não-padrão (Infinity, NaN) que o LLM
                // por vezes gera em contextos JSON inválidos. Substitui por null.
                content = _nonStandardNumericTokens.Replace(content, "null");

                JObject responseJson = ParseAiObject(content);
                // No JSON object could be found, so the reply is passed through as plain text.
                // This is the text after the Infinity/NaN substitution, not the untouched input.
                if (responseJson == null)
                    return new DW.Chat.ChatResponse { Tipo = DW.Chat.ChatResponseType.Texto, TextoResposta = content.Trim() };

                // Only the key's presence is checked. A "tipo" that is present but not in the map
                // still yields Texto.
                if (responseJson["tipo"] == null)
                    throw new Exception("Campo 'tipo' em falta na resposta do modelo.");

                bool temTabela    = responseJson["dadosTabela"]    != null;
                bool temGrafico   = responseJson["dadosGrafico"]   != null;
                bool temScorecard = responseJson["dadosScorecard"] != null;
                bool temRelatorio = responseJson["dadosRelatorio"] != null;
                // The object must carry at least one renderable field. Presence is tested per key,
                // so a key whose value is JSON null still satisfies it.
                if (responseJson["textoResposta"] == null && responseJson["erro"] == null && !temTabela && !temGrafico && !temScorecard && !temRelatorio)
                    throw new Exception("Campo 'textoResposta' ou 'erro' em falta na resposta do modelo.");

                tipoExportacao = responseJson["tipoExportacao"]?.ToString();

                string tipoStr = responseJson["tipo"]?.ToString() ?? "Texto";

                // Sugestoes stays null when "sugestoes" is missing or is not an array.
                DW.Chat.ChatResponse resultado = new DW.Chat.ChatResponse
                {
                    Tipo           = _tiposResposta.ContainsKey(tipoStr) ? _tiposResposta[tipoStr] : DW.Chat.ChatResponseType.Texto,
                    TextoResposta  = responseJson["textoResposta"]?.ToString(),
                    Erro           = responseJson["erro"]?.ToString(),
                    Sugestoes      = (responseJson["sugestoes"] as JArray)?.Select(s => s.ToString()).ToList()
                };

                JToken grafToken = responseJson["dadosGrafico"];
                // An explicit JSON null is skipped. A non-object value reaches ParseGrafico as
                // null through the cast, which leaves DadosGrafico null.
                if (grafToken != null && grafToken.Type != JTokenType.Null)
                    resultado.DadosGrafico = ParseGrafico(grafToken as JObject);

                JToken tabToken = responseJson["dadosTabela"];
                if (tabToken != null && tabToken.Type != JTokenType.Null)
                {
                    resultado.DadosTabela = ParseTabela(tabToken as JObject);
                    // The extra column lists are attached only when the table itself parsed, since
                    // they are stored on it.
                    if (resultado.DadosTabela != null)
                    {
                        // colunasDisponiveis vem na raiz da resposta;
                        // colunasOpcionais pode vir dentro do objeto dadosTabela ou na raiz
                        var colsDispArray = responseJson["colunasDisponiveis"] as JArray;
                        if (colsDispArray != null)
                        {
                            // Non-object entries are skipped and columns without a "chave" are
                            // dropped. This is stricter than the "colunas" handling in
                            // ParseTabela, which keeps every entry.
                            resultado.DadosTabela.ColunasDisponiveis = colsDispArray
                                .OfType<JObject>()
                                .Select(col => new DW.Chat.ChatTabelaColuna
                                {
                                    Nome       = col["nome"]?.ToString()       ?? "",
                                    Chave      = col["chave"]?.ToString()      ?? "",
                                    Alinhamento = col["alinhamento"]?.ToString() ?? "left",
                                })
                                .Where(c => !string.IsNullOrWhiteSpace(c.Chave))
                                .ToList();
                        }

                        // A "colunasOpcionais" array inside dadosTabela wins. The root one is used
                        // only when the nested key is missing or not an array.
                        JArray colsOptArray = (tabToken as JObject)?["colunasOpcionais"] as JArray
                                           ?? responseJson["colunasOpcionais"] as JArray;
                        if (colsOptArray != null)
                        {
                            resultado.DadosTabela.ColunasOpcionais = colsOptArray
                                .Select(t => t.ToString())
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .ToList();
                        }
                    }
                }

                JToken scorecardToken = responseJson["dadosScorecard"];
                if (scorecardToken != null && scorecardToken.Type != JTokenType.Null)
                    resultado.DadosScorecard = ParseScorecard(scorecardToken as JObject);

                JToken relatorioToken = responseJson["dadosRelatorio"];
                if (relatorioToken != null && relatorioToken.Type != JTokenType.Null)
                    resultado.DadosRelatorio = ParseRelatorio(relatorioToken as JObject);

                // Runs last because its type inference reads the payloads parsed above.
                NormalizeSpecialCases(resultado);
                return resultado;
            }
            catch (Exception ex)
            {
                // The exception message is prefixed, so for example an empty reply yields "Erro ao
                // interpretar resposta do AI: Resposta vazia do modelo.".
                return new DW.Chat.ChatResponse
                {
                    Tipo = DW.Chat.ChatResponseType.Erro,
                    Erro = "Erro ao interpretar resposta do AI: " + ex.Message
                };
            }
        }

        /// <summary>
        /// The steps run in a fixed order. The first step can clear Erro, which lets the later Tipo
        /// checks see an empty error. For example, Tipo Erro with erro `{"textoResposta":"Sim"}`
        /// and no text ends as Texto with TextoResposta "Sim" and Erro null.
        /// </summary>
        private static void NormalizeSpecialCases(DW.Chat.ChatResponse response)
        {
            if (response == null) return;

            // Alguns fluxos devolvem o texto final em 'erro' como payload JSON escapado
            // (ex.: {"tipo":"RespostaSimples","textoResposta":"Sim! ..."}).
            // Quando temos conteúdo útil, extrair a mensagem e converter para resposta normal.
            if (!string.IsNullOrWhiteSpace(response.Erro))
            {
                string erroBruto = response.Erro.Trim();
                // Only error strings that look like a JSON object are unpacked. Plain error
                // messages are left as they are.
                if (erroBruto.StartsWith("{"))
                {
                    try
                    {
                        JObject erroObj = JObject.Parse(erroBruto);
                        // The keys are tried in order: "mensagem", then "message", then "erro".
                        // The first one present is used.
                        string mensagemExtraida = erroObj["mensagem"]?.ToString() ?? erroObj["message"]?.ToString() ?? erroObj["erro"]?.ToString();

                        if (!string.IsNullOrWhiteSpace(response.TextoResposta))
                        {
                            // Já existe texto legítimo da resposta — erro é redundante, limpa-o
                            response.Erro = null;
                        }
                        else if (!string.IsNullOrWhiteSpace(erroObj["textoResposta"]?.ToString()))
                        {
                            // The answer itself came inside 'erro': it becomes the response's text.
                            response.TextoResposta = erroObj["textoResposta"].ToString();
                            response.Erro = null;
                        }
                        else if (!string.IsNullOrWhiteSpace(mensagemExtraida))
                        {
                            // The raw JSON is replaced by its readable message, and the response
                            // stays an error.
                            response.Erro = mensagemExtraida;
                        }
                        else
                        {
                            // Erro era só ruído de meta (erroType/actionRequired) sem mensagem útil → limpa
                            response.Erro = null;
                        }
                    }
                    catch
                    {
                        // Se não conseguirmos interpretar, mantém o valor original
                        // mas ao menos limpa o erro se já temos uma resposta válida
                        if (!string.IsNullOrWhiteSpace(response.TextoResposta))
                            response.Erro = null;
                    }
                }
            }

            // Evita respostas visualmente vazias quando o payload é tecnicamente válido
            // mas não traz campos que o frontend consegue renderizar.
            if (response.Tipo == DW.Chat.ChatResponseType.Erro &&
                !string.IsNullOrWhiteSpace(response.TextoResposta) &&
                string.IsNullOrWhiteSpace(response.Erro))
            {
                // The type comes from whichever payloads exist, so a table or chart is still shown
                // instead of an error banner.
                response.Tipo = InferNonErrorType(response);

                // Se continua em erro mas já veio texto, tratar como resposta de texto simples.
                if (response.Tipo == DW.Chat.ChatResponseType.Erro)
                    response.Tipo = DW.Chat.ChatResponseType.Texto;
            }

            // This also catches responses whose Erro was cleared by the first step while no text
            // existed. They get a fixed prompt to rephrase instead of rendering as empty.
            if (response.Tipo == DW.Chat.ChatResponseType.Erro &&
                string.IsNullOrWhiteSpace(response.TextoResposta) &&
                string.IsNullOrWhiteSpace(response.Erro))
            {
                response.Tipo = DW.Chat.ChatResponseType.Texto;
                response.TextoResposta = "Não foi possível obter uma resposta. Tenta reformular a pergunta.";
            }

            // Pedidos de esclarecimento devem ser interpretados como pergunta, não erro técnico.
            if (response.Tipo == DW.Chat.ChatResponseType.Erro &&
                string.Equals(response.Erro, "needs_disambiguation", StringComparison.OrdinalIgnoreCase))
            {
                // Erro holds exactly this marker, so the earlier steps skipped it. The response is
                // re-typed from its payloads and given a default question when no text came with
                // it.
                response.Tipo = InferNonErrorType(response);
                response.Erro = null;

                if (string.IsNullOrWhiteSpace(response.TextoResposta))
                    response.TextoResposta = "Foram encontrados vários resultados. Indique qual pretende consultar.";
            }
        }

        /// <summary>
        /// The precedence is table, then chart, then scorecard, then report. Text presence picks
        /// the combined variant only for tables and charts, and with no payloads the result is
        /// Texto.
        /// </summary>
        private static DW.Chat.ChatResponseType InferNonErrorType(DW.Chat.ChatResponse response)
        {
            if (response == null) return DW.Chat.ChatResponseType.Texto;

            if (response.DadosTabela != null)
                return string.IsNullOrWhiteSpace(response.TextoResposta)
                    ? DW.Chat.ChatResponseType.Tabela
                    : DW.Chat.ChatResponseType.TextoComTabela;

            if (response.DadosGrafico != null)
                return string.IsNullOrWhiteSpace(response.TextoResposta)
                    ? DW.Chat.ChatResponseType.Grafico
                    : DW.Chat.ChatResponseType.TextoComGrafico;

            if (response.DadosScorecard != null)
                return DW.Chat.ChatResponseType.Scorecard;

            if (response.DadosRelatorio != null)
                return DW.Chat.ChatResponseType.Relatorio;

            return DW.Chat.ChatResponseType.Texto;
        }

        /// <summary>
        /// The whole trimmed text is tried first. Otherwise the brace-span candidates, already
        /// sorted longest first, are tried twice: first for one with a known response key, then for
        /// any parseable object. For example, in `Aqui: {"x":{"y":1}} e {"tipo":"Tabela"}` the
        /// second span is chosen even though the first one is longer.
        /// </summary>
        private static JObject ParseAiObject(string content)
        {
            string normalized = (content ?? string.Empty).Trim();

            if (TryParseObject(normalized, out JObject parsed))
                return parsed;

            List<string> candidatos = ExtractJsonObjectCandidates(normalized);

            foreach (string candidato in candidatos)
            {
                if (TryParseObject(candidato, out parsed) && LooksLikeAiResponse(parsed))
                    return parsed;
            }

            foreach (string candidato in candidatos)
            {
                if (TryParseObject(candidato, out parsed))
                    return parsed;
            }

            return null;
        }

        /// <summary>
        /// Parse errors become false. JObject.Parse also throws when the top-level JSON is not an
        /// object, such as an array, so those are rejected too.
        /// </summary>
        private static bool TryParseObject(string content, out JObject parsed)
        {
            parsed = null;

            if (string.IsNullOrWhiteSpace(content))
                return false;

            try
            {
                parsed = JObject.Parse(content);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests only for key presence. A key with a JSON null value still counts.
        /// </summary>
        private static bool LooksLikeAiResponse(JObject obj)
        {
            return obj != null && (
                obj["tipo"] != null
                || obj["textoResposta"] != null
                || obj["erro"] != null
                || obj["dadosTabela"] != null
                || obj["dadosGrafico"] != null
                || obj["dadosScorecard"] != null
                || obj["dadosRelatorio"] != null
            );
        }

        /// <summary>
        /// Scans for top-level {...} spans and tracks string and escape state so braces inside
        /// quoted text are not counted. Nested objects are never separate candidates. An unclosed
        /// "{" yields nothing, and a stray "}" at depth zero is ignored. For example, `x {"a":"}"}
        /// y` yields the single candidate `{"a":"}"}`.
        /// </summary>
        private static List<string> ExtractJsonObjectCandidates(string content)
        {
            var candidatos = new List<string>();

            if (string.IsNullOrWhiteSpace(content))
                return candidatos;

            int depth = 0;
            int startIndex = -1;
            bool inString = false;
            bool isEscaped = false;

            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];

                // The character after a backslash inside a string is consumed here, so `\"` does
                // not end the string.
                if (isEscaped)
                {
                    isEscaped = false;
                    continue;
                }

                if (inString)
                {
                    if (c == '\\')
                    {
                        isEscaped = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }

                // Quotes outside any brace span also open a string, so braces inside prose quotes
                // are skipped as well.
                if (c == '"')
                {
                    inString = true;
                    continue;
                }

                if (c == '{')
                {
                    if (depth == 0)
                        startIndex = i;

                    depth++;
                    continue;
                }

                // The depth guard keeps unmatched closing braces from driving depth negative.
                if (c == '}' && depth > 0)
                {
                    depth--;

                    if (depth == 0 && startIndex >= 0)
                    {
                        // The span runs from the opening brace to this closing brace inclusive,
                        // hence the +1 in the length.
                        candidatos.Add(content.Substring(startIndex, i - startIndex + 1));
                        startIndex = -1;
                    }
                }
            }

            // Duplicate spans are removed with ordinal comparison and the rest are ordered longest
            // first, which sets the try order in ParseAiObject.
            return candidatos
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(candidate => candidate.Length)
                .ToList();
        }

        /// <summary>
        /// The defaults are: legend on, empty labels, and the Barras type for unknown tipoGrafico.
        /// Each dataset gets a fallback colour, and null data points become 0.0. A non-numeric
        /// point throws in ToObject&lt;double&gt;, which makes the whole reply an Erro response.
        /// </summary>
        private DW.Chat.ChatGrafico ParseGrafico(JObject obj)
        {
            if (obj == null) return null;

            string tipoGraficoStr = obj["tipoGrafico"]?.ToString() ?? "";
            var grafico = new DW.Chat.ChatGrafico
            {
                Titulo      = obj["titulo"]?.ToString(),
                Legenda  = obj["legenda"]?.ToObject<bool?>() ?? true,
                Labels      = obj["labels"]?.ToObject<List<string>>() ?? new List<string>(),
                TipoGrafico = _tiposGrafico.ContainsKey(tipoGraficoStr) ? _tiposGrafico[tipoGraficoStr] : DW.Chat.ChatGraficoTipo.Barras,
            };

            JArray datasetsArray = obj["datasets"] as JArray;
            if (datasetsArray != null)
            {
                grafico.Datasets.AddRange(datasetsArray.Select(ds => new DW.Chat.ChatGraficoDataset
                {
                    Nome = ds["nome"]?.ToString(),
                    Dados = (ds["dados"] as JArray)?.Select(tk =>
                        tk.Type == JTokenType.Null ? 0.0 : tk.ToObject<double>()
                    ).ToList() ?? new List<double>(),
                    Cor = ds["cor"]?.ToString() ?? "#3498DB"
                }));
            }

            return grafico;
        }

        /// <summary>
        /// Each row object becomes a property-name to string dictionary, and non-object rows are
        /// skipped. Nested values become their JSON text. Column entries are kept even without a
        /// "chave".
        /// </summary>
        private DW.Chat.ChatTabela ParseTabela(JObject obj)
        {
            if (obj == null) return null;

            var tabela = new DW.Chat.ChatTabela
            {
                Titulo = obj["titulo"]?.ToString(),
                TotalLinhas = obj["totalLinhas"]?.ToObject<int?>() ?? 0,
            };

            JArray colunasArray = obj["colunas"] as JArray;
            if (colunasArray != null)
            {
                tabela.Colunas.AddRange(colunasArray.Select(col => new DW.Chat.ChatTabelaColuna
                {
                    Nome = col["nome"]?.ToString(),
                    Chave = col["chave"]?.ToString(),
                    Alinhamento = col["alinhamento"]?.ToString() ?? "left"
                }));
            }

            JArray linhasArray = obj["linhas"] as JArray;
            if (linhasArray != null)
            {
                tabela.Linhas.AddRange(
                    linhasArray
                        .OfType<JObject>()
                        .Select(linhaObj => linhaObj.Properties().ToDictionary(p => p.Name, p => p.Value?.ToString()))
                );
            }

            // A missing or zero totalLinhas is replaced by the parsed row count. For example, an
            // absent total with 3 rows gives 3, while a total of 250 with 20 rows stays 250, since
            // the model may report more rows than it sends.
            if (tabela.TotalLinhas == 0)
                tabela.TotalLinhas = tabela.Linhas.Count;

            return tabela;
        }

        /// <summary>
        /// KPI label and value default to empty strings and the colour to the same default as chart
        /// datasets. Variacao and Icone stay null when absent.
        /// </summary>
        private DW.Chat.ChatScorecard ParseScorecard(JObject obj)
        {
            if (obj == null) return null;

            var scorecard = new DW.Chat.ChatScorecard
            {
                Titulo = obj["titulo"]?.ToString(),
            };

            JArray kpisArray = obj["kpis"] as JArray;
            if (kpisArray != null)
            {
                scorecard.Kpis.AddRange(kpisArray.Select(k => new DW.Chat.ChatScorecardKpi
                {
                    Label   = k["label"]?.ToString() ?? "",
                    Valor   = k["valor"]?.ToString() ?? "",
                    Variacao = k["variacao"]?.ToString(),
                    Cor     = k["cor"]?.ToString() ?? "#3498DB",
                    Icone   = k["icone"]?.ToString(),
                }));
            }

            return scorecard;
        }

        /// <summary>
        /// A missing date becomes the local DateTime.Now at parse time. A date string that cannot
        /// be converted throws and turns the whole reply into an Erro response.
        /// </summary>
        private DW.Chat.ChatRelatorio ParseRelatorio(JObject obj)
        {
            if (obj == null) return null;

            var relatorio = new DW.Chat.ChatRelatorio
            {
                Titulo   = obj["titulo"]?.ToString() ?? "Relatório",
                Descricao = obj["descricao"]?.ToString(),
                Periodo  = obj["periodo"]?.ToString() ?? string.Empty,
                GeradoEm = obj["geradoEm"]?.ToObject<DateTime?>() ?? DateTime.Now,
            };

            JArray secoesArray = obj["secoes"] as JArray;
            if (secoesArray != null)
            {
                // Non-object entries in "secoes" are skipped before each section is parsed.
                relatorio.Secoes.AddRange(secoesArray.OfType<JObject>().Select(ParseRelatorioSecao).Where(secao => secao != null));
            }

            return relatorio;
        }

        /// <summary>
        /// A section reuses the chart and table parsers, so each of Grafico and Tabela is null when
        /// its key is missing or not an object.
        /// </summary>
        private DW.Chat.ChatRelatorioSecao ParseRelatorioSecao(JObject obj)
        {
            if (obj == null) return null;

            return new DW.Chat.ChatRelatorioSecao
            {
                Titulo = obj["titulo"]?.ToString() ?? string.Empty,
                Texto  = obj["texto"]?.ToString(),
                Grafico = ParseGrafico(obj["grafico"] as JObject),
                Tabela = ParseTabela(obj["tabela"] as JObject),
            };
        }
    }
}
