/*
 * Answers one data warehouse question by running a model-and-tools conversation against a chat
 * completions proxy, for at most eight rounds per call. Each round posts the whole message history
 * with the tool definitions and retries transient HTTP failures. When the model asks for tools,
 * the calls run in parallel through the dispatcher with a cache kept for the run, and their
 * results are appended to the history for the next round. A round without tool calls is parsed
 * into the final response, which is then filled with rows and columns from the last plain query,
 * flagged for truncation and checked by the reconciliation and semantic guards. Two early exits
 * exist: the same set of tool calls repeated three rounds in a row ends the run with an error and
 * a diagnostic log entry, and a tool result carrying the direct prefix is returned as the answer.
 */
using DW;
using DW.Chat;
using galnevex.API.Services.InovarAlunos.DataWareHouse.Generic;
using galnevex.API.Services.InovarAlunos.DataWareHouse.Tools;
using InovarDal.DataAcessFactorys;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    /// <summary>
    /// Loop iterativo com LLM + tools. Mantém o histórico de mensagens em memória
    /// durante esta invocação (até 8 iterações).
    /// </summary>
    internal sealed class AgentLoop
    {
        // ── HTTP ──────────────────────────────────────────────────────────────

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(4) };

        // Códigos HTTP que justificam retry automático (congestão/gateway transitório).
        // Os restantes códigos de erro são tratados como falha permanente.
        private static readonly HashSet<int> _transientStatusCodes = new HashSet<int> { 429, 500, 502, 503, 504 };
        // Backoff entre tentativas: 2ª tentativa após 1s, 3ª após 3s. Total máx. ~4s extra.
        private static readonly int[] _retryDelaysMs = { 1000, 3000 };

        // Campos de ordenação que produzem resultados de performance.
        private static readonly HashSet<string> _performanceOrderByFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "taxa_sucesso", "taxa_negativas", "total_negativas", "media_notas",
            "media_faltas_just", "media_faltas_injust"
        };

        /// <summary>
        /// Collaborators set once in the constructor and shared by every RunAsync call on this
        /// instance; all per-run state lives in locals of RunAsync.
        /// </summary>
        private readonly ToolDispatcher _toolDispatcher;
        private readonly ResponseParser _responseParser;
        private readonly CsvExporter _csvExporter;

        /// <summary>
        /// LOG_TYPE do registo de diagnóstico gravado em DW_AI_LOGS quando é detetado um ciclo.
        /// </summary>
        internal const string LoopDiagnosticsLogType = "DW_AI_LOOP_DETECTADO";

        internal AgentLoop(ToolDispatcher toolDispatcher, ResponseParser responseParser, CsvExporter csvExporter)
        {
            _toolDispatcher = toolDispatcher;
            _responseParser = responseParser;
            _csvExporter    = csvExporter;
        }

        // ── Execução ──────────────────────────────────────────────────────────

        internal async Task<ChatResponse> RunAsync(
            WareHouse wh, WareHouse whAnterior,
            JArray messages, string currentUserMessage,
            string baseUrl, string apiKey, string modelId)
        {
            // Trailing slashes are trimmed from the base, so a base given with or without a final
            // "/" produces the same endpoint with no double slash.
            string url = $"{baseUrl.TrimEnd('/')}/api/v1/chat/completions";

            // One cache for the whole run, shared by all rounds and by the tool tasks that run at
            // the same time, which is why it is a concurrent dictionary; the dispatcher reads and
            // fills it in ExecuteWithCache.
            var toolCache = new ConcurrentDictionary<string, string>();
            // Only the first truncated tool result is recorded, and truncatedFrom keeps its
            // original row count for the final response.
            bool anyTruncated = false;
            int? truncatedFrom = null;
            var allToolCallArgs = new List<Tuple<string, JObject>>();
            var allToolExecutions = new List<ToolExecutionInfo>();
            // Signature of the previous round's tool calls and the number of consecutive rounds
            // that repeated it, used to detect cycles.
            string previousIterationSignature = null;
            int consecutiveRepeats = 0;

            // Set at the start of each round, so it counts rounds that have started, including the
            // one that returns, and is reported as ChamadasModelo.
            int completedIter = 0;

            // Modelo usado na última resposta e tokens acumulados em todas as iterações.
            string modeloUsado = null;
            // Token counts are summed over all rounds, and a key missing from a proxy reply adds
            // zero.
            int tokensPrompt = 0;
            int tokensResposta = 0;

            // If the eighth round still asks for tools, the loop ends and the iteration limit
            // error below is returned.
            for (int iter = 0; iter < 8; iter++)
            {
                completedIter = iter + 1;

                // The payload is rebuilt every round, but messages is the same array and grows in
                // place with assistant and tool messages, so each post carries the full history so
                // far. The caller's array ends up holding that history too.
                var payload = new JObject
                {
                    ["messages"]    = messages,
                    ["tools"]       = ToolDispatcher.ToolDefinitions,
                    ["maxTokens"]   = 4000,
                    ["modelId"]     = modelId,
                    ["temperature"] = 0.1
                };

                // ── POST com retry automático em 429/5xx transitórios ─────────────
                HttpResponseMessage httpResponse = null;
                string body = null;
                // Up to three attempts, one more than the delay table holds. For example, 503,
                // 503, 503 waits 1000 ms, then 3000 ms, and keeps the third response with no wait
                // after it.
                for (int attempt = 0; attempt <= _retryDelaysMs.Length; attempt++)
                {
                    // A new request message is built for each attempt because HttpClient does not
                    // send the same request message twice.
                    var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
                    // The key goes on each request rather than on the shared static client, so
                    // calls with different keys do not interfere.
                    httpRequest.Headers.Add("X-API-Key", apiKey);
                    httpRequest.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    httpResponse = await _http.SendAsync(httpRequest);
                    // The body is read before the status check so that an error body can be put
                    // into the error text.
                    body = await httpResponse.Content.ReadAsStringAsync();

                    // Stops retrying on success or on any status outside the transient set; for
                    // example 400 ends at once, while 429 is retried.
                    if (httpResponse.IsSuccessStatusCode || !_transientStatusCodes.Contains((int)httpResponse.StatusCode))
                        break;

                    if (attempt < _retryDelaysMs.Length)
                        await Task.Delay(_retryDelaysMs[attempt]);
                }

                // This error is returned as it is, without the usage counters gathered in earlier
                // rounds.
                if (!httpResponse.IsSuccessStatusCode)
                    return new ChatResponse { Tipo = ChatResponseType.Erro,
                        Erro = $"Erro HTTP {(int)httpResponse.StatusCode}: {body}" };

                // ── Parse do JSON devolvido pelo proxy ────────────────────────────
                var jsonResult   = JObject.Parse(body);
                // The finish reason chooses the branch below, and the proxy's camelCase keys are
                // read directly.
                var finishReason = jsonResult["finishReason"]?.ToString();
                var content      = jsonResult["content"]?.ToString() ?? "";
                var toolCalls    = jsonResult["toolCalls"] as JArray;

                // O proxy devolve camelCase; use SEMPRE essas chaves (sem fallbacks).
                modeloUsado     = jsonResult["modelId"]?.ToString();
                tokensPrompt   += jsonResult["promptTokens"]?.ToObject<int>() ?? 0;
                tokensResposta += jsonResult["completionTokens"]?.ToObject<int>() ?? 0;

                // Both the "tool_calls" finish reason and a non-empty array are required; tool
                // calls with any other finish reason are treated as the final answer.
                if (finishReason == "tool_calls" && toolCalls != null && toolCalls.Count > 0)
                {
                    // Assistant message com tool_calls
                    messages.Add(new JObject {
                        ["role"]       = "assistant",
                        ["content"]    = content,
                        ["tool_calls"] = toolCalls
                    });

                    // Deteção de ciclo: serializar args por (nome, JSON normalizado) — normaliza a formatação do proxy
                    // e previne falsos "ciclos" por whitespace.
                    var currentIterationSignature = string.Join("|", toolCalls.Select(tc =>
                    {
                        // Each call becomes "name:args". The entries are sorted and joined with
                        // "|", so the same calls in a different order give the same signature.
                        var name = tc["function"]?["name"]?.ToString() ?? "";
                        var argsStr = tc["function"]?["arguments"]?.ToString() ?? "{}";
                        // Reformatting the parsed arguments removes whitespace differences;
                        // arguments that do not parse are compared as raw text.
                        try { argsStr = JObject.Parse(argsStr).ToString(Formatting.None); } catch { }
                        return name + ":" + argsStr;
                    }).OrderBy(s => s));

                    // Rounds with signatures S, S, S give repeat counts 1 and then 2, so the third
                    // identical round in a row ends the run before its tools execute.
                    if (currentIterationSignature == previousIterationSignature)
                    {
                        consecutiveRepeats++;
                        if (consecutiveRepeats >= 2)
                        {
                            // The diagnostic records the repeated round's content and calls
                            // together with the latest executions, before the error is returned.
                            LogLoopDiagnostics(currentUserMessage, content, toolCalls, allToolExecutions, modeloUsado);
                            var cicloResponse = new ChatResponse
                            {
                                Tipo = ChatResponseType.Erro,
                                Erro = "Ciclo detectado no processamento — as mesmas ferramentas foram chamadas repetidamente. Tente reformular a pergunta. [diag] modelo="
                                    + (modeloUsado ?? "?")
                                    + " | repetida=" + currentIterationSignature
                                    + " | resultado_anterior=" + TruncateForLog(UltimoResultado(allToolExecutions), 400)
                            };
                            return ComConsumo(cicloResponse, tokensPrompt, tokensResposta, completedIter);
                        }
                    }
                    else
                    {
                        // Any change in the signature resets the count, so only uninterrupted
                        // repeats end the run.
                        consecutiveRepeats = 0;
                    }
                    previousIterationSignature = currentIterationSignature;

                    // Set when a tool result carries the direct prefix; it ends the run once this
                    // round's loop finishes.
                    ChatResponse directResponse = null;

                    // Execução das tools em paralelo (ordem preservada por Task.WhenAll)
                    var tasks = toolCalls.Select(tc =>
                    {
                        // The call id is echoed in the tool message so that the model can pair
                        // each result with its request.
                        var tcId   = tc["id"]?.ToString();
                        var fnName = tc["function"]?["name"]?.ToString();
                        // Turns string-encoded arrays and objects into real JSON before the
                        // arguments are recorded and passed to the dispatcher.
                        // Arguments that are not a JSON object reach the tool as none, so its
                        // validation answers the model instead of the run failing.
                        JObject argsObj;
                        try { argsObj = JObject.Parse(tc["function"]?["arguments"]?.ToString() ?? "{}"); } catch { argsObj = new JObject(); }
                        var args   = NormalizarArgumentos(argsObj);

                        // This lambda runs on the calling thread while ToArray enumerates, so the
                        // list is never written concurrently and keeps the order of toolCalls.
                        allToolCallArgs.Add(Tuple.Create(fnName ?? "", args));

                        // Only the dispatcher call runs on the thread pool; an exception there
                        // surfaces from Task.WhenAll below.
                        return Task.Run(() =>
                        {
                            string result = _toolDispatcher.ExecuteWithCache(wh, whAnterior, fnName, args, currentUserMessage, toolCache);
                            return new { tcId, fnName, args, result };
                        });
                    }).ToArray();

                    // WhenAll returns the results in the order of the tasks, so the tool messages
                    // follow the order of the calls.
                    var results = await Task.WhenAll(tasks);

                    // Results are handled in call order, and the break below leaves later results
                    // out of both the execution list and the history.
                    foreach (var execResult in results)
                    {
                        // Alimentar os guards com esta execução
                        allToolExecutions.Add(new ToolExecutionInfo
                        {
                            ToolName = execResult.fnName,
                            Arguments = execResult.args,
                            RawResult = execResult.result
                        });

                        // ── __DIRETO__: resposta direta da tool ─────────────
                        // O marcador __DIRETO__: é detetado e deserializado para ChatResponse.
                        if (execResult.result != null && execResult.result.StartsWith(DwTool.DirectPrefix))
                        {
                            // If deserialization fails, the result is handled as ordinary tool
                            // output further down.
                            try { directResponse = JsonConvert.DeserializeObject<ChatResponse>(execResult.result.Substring(DwTool.DirectPrefix.Length)); }
                            catch { }
                            // The direct response ends the loop without adding a tool message for
                            // this call, since the run returns right after the loop.
                            if (directResponse != null) break;
                        }

                        // Detectar truncação do resultado da tool para diagnóstico no fim do turno.
                        if (!anyTruncated && execResult.result != null)
                        {
                            // Results that are not JSON objects are skipped silently when looking
                            // for truncation flags.
                            try
                            {
                                var rowsJson = JObject.Parse(execResult.result);
                                if (rowsJson["truncated"]?.ToObject<bool>() == true)
                                {
                                    anyTruncated = true;
                                    // The flags are read from the raw tool output, not from the
                                    // version trimmed for the history, so they reflect only the
                                    // tool's own truncation.
                                    truncatedFrom = rowsJson["truncated_from"]?.ToObject<int?>();
                                }
                            }
                            catch { }
                        }

                        // Reduzir o tamanho do resultado da tool antes de o injetar no
                        // histórico da conversa.
                        string resultToSend = TruncateToolResult(execResult.result);
                        // Each processed result is added as a tool message bound to its call id,
                        // in the reduced form produced by TruncateToolResult.
                        messages.Add(new JObject {
                            ["role"]         = "tool",
                            ["tool_call_id"] = execResult.tcId,
                            ["content"]      = resultToSend
                        });
                    }

                    if (directResponse != null)
                        return ComConsumo(directResponse, tokensPrompt, tokensResposta, completedIter);
                }
                else
                {
                    // The parser returns the response and, through the out parameter, the file
                    // name used for the CSV export.
                    var resposta = _responseParser.ParsearResposta(content, out string ficheiroCsv);

                    // Exportação CSV das respostas em tabela
                    if (resposta.Tipo == ChatResponseType.Tabela && wh != null)
                    {
                        // Export only runs for table answers when a warehouse is present, and it
                        // works from the warehouse and file name rather than from the response
                        // rows.
                        try { resposta.FicheiroExportacao = _csvExporter.GerarExportacao(wh, ficheiroCsv); }
                        catch { } // Silencia falha de exportação para não bloquear a resposta
                    }

                    // Replaces the model's table rows and columns with the last non-aggregated
                    // query_data or search_entity result, when there is one.
                    EnriquecerTabelaProgressiva(resposta, allToolExecutions);

                    // The truncation flags of the final response come from whichever tool result
                    // truncated first during the run.
                    if (anyTruncated)
                    {
                        resposta.Truncado = true;
                        resposta.TruncadoDesde = truncatedFrom;
                    }

                    // Guard: reconciliação dos argumentos das tools
                    var dateWarnings = ReconciliationEngine.Check(allToolCallArgs);
                    // The reconciliation guard sees the arguments of every tool call from all
                    // rounds, not just the last one.
                    if (dateWarnings.Any()) resposta.Avisos.AddRange(dateWarnings);

                    // Guard: verificações semânticas sobre as execuções e a resposta
                    var semanticWarnings = SemanticGuardEngine.Check(allToolExecutions, resposta);
                    // Semantic checks get every execution and the final response, and their
                    // warnings are appended after the reconciliation warnings.
                    if (semanticWarnings.Any()) resposta.Avisos.AddRange(semanticWarnings);

                    return ComConsumo(resposta, tokensPrompt, tokensResposta, completedIter);
                }
            }

            // Reached only when all eight rounds asked for tools without a direct response or a
            // detected cycle.
            return ComConsumo(
                new ChatResponse {
                    Tipo = ChatResponseType.Erro,
                    Erro = "Limite de iterações de tools atingido. Tente uma pergunta mais específica."
                },
                tokensPrompt: tokensPrompt,
                tokensResposta: tokensResposta,
                chamadasModelo: completedIter
            );
        }

        /// <summary>
        /// Preenche as linhas e colunas da Tabela a partir da última execução
        /// não agregada de query_data/search_entity.
        /// </summary>
        private static void EnriquecerTabelaProgressiva(ChatResponse response, List<ToolExecutionInfo> allToolExecutions)
        {
            // Só enriquecemos resultados Tabela dos queries dinâmicos
            // (query_data / search_entity). Outras tools ignoram.
            if (response?.DadosTabela == null || allToolExecutions == null) return;

            // Scans backwards for the most recent query_data or search_entity call with no
            // non-empty group_by or aggregations. For executions [plain query_data, query_data
            // with group_by], the plain one is chosen.
            ToolExecutionInfo lastExec = null;
            for (var i = allToolExecutions.Count - 1; i >= 0; i--)
            {
                var exec = allToolExecutions[i];
                if (exec.ToolName != "query_data" && exec.ToolName != "search_entity") continue;

                // Ignora execuções agregadas (group_by/aggregations)
                var groupByArr = exec.Arguments?["group_by"] as JArray;
                var aggregationsArr = exec.Arguments?["aggregations"] as JArray;
                var hadGroupBy = groupByArr != null && groupByArr.Any();
                var hadAggregations = aggregationsArr != null && aggregationsArr.Any();

                if (!hadGroupBy && !hadAggregations)
                {
                    lastExec = exec;
                    break;
                }
            }
            if (lastExec == null) return;

            try
            {
                // A null raw result becomes "{}", which has no rows, so the table is left as the
                // model gave it.
                var rowsJson = JObject.Parse(lastExec.RawResult ?? "{}");
                // query_data devolve "rows"; search_entity devolve "matches".
                var rowsArr = (rowsJson["rows"] ?? rowsJson["matches"]) as JArray;
                // An empty or missing row array leaves the model's table untouched.
                if (rowsArr == null || !rowsArr.Any()) return;

                // Array items that are not objects are dropped. Each value becomes a string, with
                // null turned into "", and the keys are looked up case-insensitively.
                var rowsConverted = rowsArr.OfType<JObject>().Select(r =>
                    r.Properties().ToDictionary(p => p.Name,
                                                p => p.Value?.ToString() ?? "",
                                                StringComparer.OrdinalIgnoreCase)).ToList();

                response.DadosTabela.Linhas = rowsConverted;
                response.DadosTabela.TotalLinhas = rowsConverted.Count;

                // ── Enriquecimento de Colunas ─────────────
                var entityName = lastExec.Arguments?["entity"]?.ToString()?.ToLowerInvariant() ?? "";

                // The essential columns for the entity replace the model's columns only when the
                // list is not empty.
                var essenciais = EntityColumnMeta.GetEssentialColunas(entityName);
                if (essenciais.Any()) response.DadosTabela.Colunas = essenciais;

                // For the "resumo" entity, the preset depends on the dimensao filter value and on
                // whether the ordering uses a performance field, and it is given the existing
                // "chave" column. A null preset keeps the columns chosen above.
                if (string.Equals(entityName, "resumo", StringComparison.OrdinalIgnoreCase))
                {
                    var dimensaoArg = GetDimensaoFromArgs(lastExec.Arguments);
                    var performanceOrder = HasPerformanceOrderBy(lastExec.Arguments?["order_by"] as JArray);
                    var chaveCol = response.DadosTabela.Colunas
                        .FirstOrDefault(c => string.Equals(c.Chave, "chave", StringComparison.OrdinalIgnoreCase));

                    var resumoPreset = EntityColumnMeta.GetResumoColunasPreset(
                        dimensaoArg,
                        performanceOrder,
                        chaveCol);
                    if (resumoPreset != null)
                        response.DadosTabela.Colunas = resumoPreset;
                }

                // Colunas disponíveis: campos das linhas + colunas opcionais com valores
                var existingChaves = new HashSet<string>(response.DadosTabela.Colunas.Select(c => c.Chave), StringComparer.OrdinalIgnoreCase);
                // Every key seen in any row, in the order first seen, is a candidate for the
                // available columns.
                var allAggregationAliases = rowsConverted.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var colunas = new List<ChatTabelaColuna>();
                var addedChaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var alias in allAggregationAliases)
                {
                    // Keys already shown or marked internal are skipped, and a key is offered only
                    // if at least one row has a non-blank value for it; a key that is blank in
                    // every row is not offered.
                    if (existingChaves.Contains(alias) || EntityColumnMeta.EhCampoInterno(alias))
                        continue;
                    bool hasValue = false;
                    foreach (var row in rowsConverted)
                        if (row.TryGetValue(alias, out var v) && !string.IsNullOrWhiteSpace(v)) { hasValue = true; break; }
                    if (hasValue)
                    {
                        var meta = EntityColumnMeta.ToColuna(alias);
                        if (meta != null) { colunas.Add(meta); addedChaves.Add(alias); }
                    }
                }
                // Optional columns named in the response get the same value test, and addedChaves
                // prevents a column that the first pass already added from being added twice.
                var opcionaisChaves = response.DadosTabela.ColunasOpcionais;
                if (opcionaisChaves != null)
                {
                    foreach (var alias in opcionaisChaves)
                    {
                        if (string.IsNullOrWhiteSpace(alias) || existingChaves.Contains(alias) || addedChaves.Contains(alias) || EntityColumnMeta.EhCampoInterno(alias))
                            continue;
                        bool hasValue = false;
                        foreach (var row in rowsConverted)
                            if (row.TryGetValue(alias, out var v) && !string.IsNullOrWhiteSpace(v)) { hasValue = true; break; }
                        if (hasValue)
                        {
                            var meta = EntityColumnMeta.ToColuna(alias);
                            if (meta != null) { colunas.Add(meta); addedChaves.Add(alias); }
                        }
                    }
                }
                // Replaces whatever ColunasDisponiveis held with the columns found here.
                response.DadosTabela.ColunasDisponiveis = colunas;

                // As colunas opcionais foram consumidas
                response.DadosTabela.ColunasOpcionais = new List<string>();
            }
            catch { /* ignora parse errors */ }
        }

        /// <summary>
        /// Extrai o valor de filtro "dimensao" dos argumentos.
        /// </summary>
        private static string GetDimensaoFromArgs(JObject args)
        {
            // Returns the value of the first filter whose field is "dimensao", compared
            // case-insensitively, or null when there is no filters array or no such filter.
            var filters = args?["filters"] as JArray;
            if (filters == null) return null;
            foreach (var f in filters.OfType<JObject>())
            {
                var field = f["field"]?.ToString();
                if (string.Equals(field, "dimensao", StringComparison.OrdinalIgnoreCase))
                    return f["value"]?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Deteta se order_by inclui campos de performance para preset de colunas resumo.
        /// </summary>
        private static bool HasPerformanceOrderBy(JArray orderBy)
        {
            if (orderBy == null) return false;
            // True if any order_by entry names a performance field; entries without a field
            // compare as "" and never match.
            return orderBy.OfType<JObject>().Any(o => _performanceOrderByFields.Contains(o["field"]?.ToString() ?? ""));
        }

        /// <summary>
        /// Reduz o payload de um tool_result (máx. 200 linhas / 60000 caracteres)
        /// antes de o injetar no histórico do modelo.
        /// </summary>
        private static string TruncateToolResult(string result)
        {
            // Results of up to 60000 characters pass unchanged, and null passes through as null.
            if (result == null || result.Length <= 60_000) return result;
            try
            {
                var rowsJson = JObject.Parse(result);
                var rowsArr = rowsJson["rows"] as JArray;
                // Row trimming only applies to JSON with more than 200 rows and keeps the first
                // 200. For example, 500 rows give truncated_from 500 and returned_rows 200, and
                // the trimmed JSON is not measured again.
                if (rowsArr != null && rowsArr.Count > 200)
                {
                    var originalCount = rowsArr.Count;
                    while (rowsArr.Count > 200)
                        rowsArr.RemoveAt(rowsArr.Count - 1);
                    rowsJson["truncated"] = true;
                    rowsJson["truncated_from"] = originalCount;
                    rowsJson["returned_rows"] = rowsArr.Count;
                    return rowsJson.ToString(Formatting.None);
                }
            }
            catch { /* resultado sem rows — corte mecânico */ }

            // Long results that do not parse, have no rows array or have 200 rows or fewer are cut
            // at 60000 characters plus a marker, which leaves text that is no longer valid JSON.
            return result.Substring(0, 60_000) + "... [TRUNCATED]";
        }

        /// <summary>
        /// Changes the given object in place and returns it. Only top-level string values whose
        /// first non-space character is "[" or "{" are parsed, so a string such as
        /// "[{\"field\":\"ano\"}]" becomes a real array. A value that fails to parse stays a
        /// string.
        /// </summary>
        private static JObject NormalizarArgumentos(JObject args)
        {
            var keys = args.Properties().ToList();
            foreach (var prop in keys)
            {
                if (prop.Value.Type == JTokenType.String)
                {
                    var raw = prop.Value.ToString().TrimStart();
                    if (raw.Length == 0) continue;
                    if (raw[0] == '[' || raw[0] == '{')
                    {
                        try { prop.Value = JToken.Parse(raw); } catch { /* ignora */ }
                    }
                }
            }
            return args;
        }

        /// <summary>
        /// Overwrites the usage fields instead of adding to them, and a null response passes
        /// through unchanged.
        /// </summary>
        private static ChatResponse ComConsumo(ChatResponse resposta, int tokensPrompt, int tokensResposta, int chamadasModelo)
        {
            if (resposta == null) return null;
            resposta.TokensPrompt = tokensPrompt;
            resposta.TokensResposta = tokensResposta;
            resposta.ChamadasModelo = chamadasModelo;
            return resposta;
        }

        /// <summary>
        /// Devolve o RawResult da última execução de tool, ou um marcador se não houver nenhum
        /// (ex.: ciclo detectado logo na 1ª iteração).
        /// </summary>
        private static string UltimoResultado(List<ToolExecutionInfo> allToolExecutions)
        {
            // A cycle found when no tool has run yet returns a fixed marker text instead of null.
            var last = allToolExecutions.LastOrDefault();
            return last != null ? last.RawResult : "(nenhuma execução registada)";
        }

        /// <summary>
        /// Grava um diagnóstico de ciclo em DW_AI_LOGS (LOG_TYPE específico) para
        /// análise posterior. Best-effort: qualquer falha aqui é silenciada.
        /// </summary>
        private static void LogLoopDiagnostics(string userMessage, string assistantContent, JArray repeatedToolCalls, List<ToolExecutionInfo> allToolExecutions, string modeloUsado)
        {
            try
            {
                // Keeps the last three executions at most: with five executions, the first two are
                // skipped.
                var lastExecs = allToolExecutions
                    .Skip(Math.Max(0, allToolExecutions.Count - 3))
                    .Select(e => new JObject
                    {
                        ["tool"] = e.ToolName,
                        ["args"] = e.Arguments,
                        ["result_preview"] = TruncateForLog(e.RawResult, 600)
                    })
                    .ToArray();

                // O corpo serializado é limitado a 7900 caracteres.
                var diag = new JObject
                {
                    ["pergunta"] = TruncateForLog(userMessage, 300),
                    ["modelo_usado"] = modeloUsado,
                    ["assistant_content"] = TruncateForLog(assistantContent, 300),
                    ["tool_calls_repetidas"] = repeatedToolCalls,
                    ["historico_recente"] = new JArray(lastExecs)
                };
                // The limit applies after serialization, so a long body may be cut in the middle
                // of the JSON.
                var corpo = TruncateForLog(diag.ToString(Formatting.None), 7900);

                // Stored with source "DW-AI" and the cycle log type so that these entries can be
                // filtered apart from other logs.
                LogPermanenteFactory.Save("DW-AI", corpo, LoopDiagnosticsLogType);
            }
            catch { /* diagnóstico é best-effort */ }
        }

        private static string TruncateForLog(string s, int maxChars)
        {
            // Null and empty strings are returned unchanged, and a cut string is maxChars long
            // plus the appended marker.
            if (string.IsNullOrEmpty(s) || s.Length <= maxChars) return s;
            return s.Substring(0, maxChars) + "…[cortado]";
        }
    }
}
