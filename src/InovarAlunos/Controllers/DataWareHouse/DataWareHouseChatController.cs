/*
 * Answers chat-style questions about student data held in an in-memory data warehouse. Each
 * request loads the warehouse for the requested school year and, when it can, the one for the year
 * before. The question then goes to the AI middleware service, or to the local
 * DataWareHouseChatService with a limited-mode warning when the AI service failed to build or is
 * not configured. Other endpoints return context counts, formatted reports and diagnostics: a
 * fixed sample scorecard, AI status, loop logs and how far student numbers overlap between the two
 * years.
 */
using DW;
using DW.Chat;
using galnevex.API.Services.InovarAlunos.DataWareHouse;
using InovarDal.DataAcessFactorys;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.GLOBAL_;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers.DataWareHouse
{
    /// <summary>
    /// Controller do Chat Inteligente de Análise do DataWareHouse.
    /// Expõe endpoints para interação com o agente de IA e também
    /// endpoints com os dados puros (sem IA) para debug e integração.
    /// </summary>
    [RoutePrefix("api/inovaralunos/datawarehouse/chat")]
    public class DataWareHouseChatController : BaseApiController
    {
        // =====================================================================
        // SERVIÇOS (criados uma vez por construção do controller)
        // =====================================================================

        private readonly AIMiddlewareService _aiService;
        /// <summary>
        /// Holds the inner exception message, or else the outer one, when the AI service failed to
        /// build. It stays null after a successful construction and is reported by the context and
        /// debug endpoints.
        /// </summary>
        private readonly string _aiInitError;
        private readonly DataWareHouseRelatorioService _relatorioService = new DataWareHouseRelatorioService();

        /// <summary>
        /// The AI service is built once per controller instance. A failure is caught so the
        /// controller still builds, and the endpoints fall back to the local service.
        /// </summary>
        public DataWareHouseChatController()
        {
            try
            {
                _aiService = new AIMiddlewareService();
            }
            catch (Exception ex)
            {
                _aiService = null;
                _aiInitError = ex.InnerException?.Message ?? ex.Message;
            }
        }

        /// <summary>
        /// Processa a pergunta pelo chat.
        /// Aceita POST com body JSON activando o agente de IA.
        /// </summary>
        [HttpPost]
        [Route("")]
        public async Task<IHttpActionResult> Chat(DW.Chat.ChatRequest request)
        {
            // A null body or a blank message is rejected with 400 before any warehouse is loaded.
            if (request == null || string.IsNullOrWhiteSpace(request.Mensagem))
            {
                return BadRequest("Request inválido.");
            }

            try
            {
                // This throws if the current-year warehouse cannot load. The catch below turns
                // that into an ERRO response with HTTP 200, so the client shows it inside the
                // chat.
                var scope   = LoadWarehouses(request.AnoLetivo);
                ChatResponse response;

                // Both checks are needed, because the instance can exist and still not be
                // configured.
                if (_aiService != null && _aiService.IsConfigured)
                {
                    response = await _aiService.ProcessarAsync(scope.Atual, scope.Anterior, request, UserIdentity.UserId);
                }
                else
                {
                    // The local fallback is given only the current-year warehouse; the previous
                    // year loaded in scope is not passed to it.
                    var chatService = new DataWareHouseChatService(scope.Atual, request);
                    response = chatService.ProcessarPergunta();

                    // Avisos may come back null, so a list is created before Insert is called on
                    // it.
                    if (response.Avisos == null)
                        response.Avisos = new List<string>();

                    // Inserting at index 0 places the limited-mode warning ahead of any warnings
                    // the local service produced.
                    response.Avisos.Insert(0, "Modo limitado: análise por IA não disponível. Confirme a access key do AI Middleware (api/middlewareai/accesskey) e AIMiddleware:BaseUrl para activar o agente completo.");
                }

                return Ok(response);
            }
            catch (Exception ex)
            {
                var errMsg = ex.Message;
                // The inner message is appended after a separator, for example "X | Detalhe: Y".
                if (ex.InnerException != null) errMsg += " | Detalhe: " + ex.InnerException.Message;

                return Ok(new ChatResponse
                {
                    Tipo = ChatResponseType.ERRO,
                    Erro = "Erro ao processar pergunta: " + errMsg
                });
            }
        }

        /// <summary>
        /// Contexto geral do DataWareHouse (anos lectivos disponíveis, total de alunos, etc.)
        /// </summary>
        [HttpGet]
        [Route("contexto")]
        public IHttpActionResult GetContexto(int anoLetivo)
        {
            try
            {
                // The current year must load here; a failure reaches the catch and returns 500,
                // unlike the chat endpoint.
                var scope = LoadWarehouses(anoLetivo);
                var request = new DW.Chat.ChatRequest { AnoLetivo = anoLetivo };
                var chatService = new DataWareHouseChatService(scope.Atual, request);
                var contexto = chatService.ObterContexto();

                // This is true only when the previous-year warehouse loaded and holds at least one
                // student. A missing warehouse or an empty list gives false, and the counts below
                // fall back to 0.
                bool hasWarehouseAnterior = scope.Anterior?.Students?.Any() == true;
                int totalAlunosAnterior = scope.Anterior?.Students?.Count ?? 0;
                int totalTurmasAnterior = scope.Anterior?.Turmas?.Count ?? 0;

                return Ok(new
                {
                    AnoLetivo            = contexto.AnoLetivo,
                    TotalAlunos          = contexto.TotalAlunos,
                    TotalTurmas          = contexto.TotalTurmas,
                    Disciplinas          = contexto.Disciplinas,
                    Turmas               = contexto.Turmas,
                    PeriodosDisponiveis  = contexto.PeriodosDisponiveis,
                    AiConfigured         = _aiService?.IsConfigured ?? false,
                    AiError              = _aiInitError,
                    // Comparação com ano anterior
                    AnoLetivoAnterior        = anoLetivo - 1,
                    TotalAlunosAnterior      = totalAlunosAnterior,
                    TotalTurmasAnterior      = totalTurmasAnterior,
                    ComparacaoDisponivel     = hasWarehouseAnterior
                });
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Gera um relatório formatado na resposta.
        /// </summary>
        [HttpGet]
        [Route("relatorio")]
        public IHttpActionResult GetRelatorio(string tipo = "resumo", int anoLetivo = 0)
        {
            try
            {
                // The tipo parameter defaults to "resumo". The report's title is copied into
                // TextoResposta so the chat shows a text line next to the structured report.
                var scope = LoadWarehouses(anoLetivo);
                var relatorio = _relatorioService.GerarRelatorio(scope.Atual, tipo);
                var response = new ChatResponse
                {
                    Tipo = ChatResponseType.RELATORIO,
                    TextoResposta = relatorio.Titulo,
                    DadosRelatorio = relatorio
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                var errMsg = ex.Message;
                if (ex.InnerException != null) errMsg += " | Detalhe: " + ex.InnerException.Message;

                return Ok(new ChatResponse
                {
                    Tipo = ChatResponseType.ERRO,
                    Erro = "Erro ao gerar relatório: " + errMsg
                });
            }
        }

        /// <summary>
        /// DEBUG: retorna um scorecard de teste hardcoded (9.ºA) para validar o frontend.
        /// </summary>
        [HttpGet]
        [Route("debug/scorecard")]
        public IHttpActionResult GetDebugScorecard()
        {
            // This returns fixed data and reads no warehouse, so the frontend scorecard rendering
            // can be checked without real data.
            var response = new ChatResponse
            {
                Tipo          = ChatResponseType.SCORECARD,
                TextoResposta = "Resumo da turma 9.ºA — 1.º Período.",
                DadosScorecard = new ChatScorecard
                {
                    Titulo = "9.ºA — Visão Geral",
                    Kpis   = new List<ChatScorecardKpi>
                    {
                        new ChatScorecardKpi { Label = "Total Alunos",          Valor = "28",   Cor = "#3498DB", Icone = "group"        },
                        new ChatScorecardKpi { Label = "Taxa de Sucesso",       Valor = "71%",  Cor = "#27AE60", Icone = "check_circle", Variacao = "+4% vs período anterior" },
                        new ChatScorecardKpi { Label = "Alunos em Risco",       Valor = "8",    Cor = "#E74C3C", Icone = "warning",      Variacao = "+2 vs período anterior" },
                        new ChatScorecardKpi { Label = "Disciplina de Risco",   Valor = "Mat.", Cor = "#E74C3C", Icone = "school"       },
                        new ChatScorecardKpi { Label = "Faltas Injustificadas", Valor = "34",   Cor = "#E67E22", Icone = "event_busy"   }
                    }
                },
                Sugestoes = new List<string>
                {
                    "Quais alunos têm negativa a Matemática no 9.ºA?",
                    "Mostrar faltas por aluno no 9.ºA",
                    "Comparar 9.ºA com 9.ºB"
                }
            };

            return Ok(response);
        }

        /// <summary>
        /// DEBUG: verificar se AI Middleware está configurado e inicializado.
        /// </summary>
        [HttpGet]
        [Route("debug/ai")]
        public IHttpActionResult GetDebugAi()
        {
            // Reports the state captured by the constructor without trying to build the service
            // again.
            return Ok(new
            {
                AiServiceInstantiated = _aiService != null,
                AiServiceConfigured   = _aiService?.IsConfigured ?? false,
                Error                 = _aiInitError
            });
        }

        /// <summary>
        /// DEBUG: últimos registos de DW_AI_LOOP_DETECTADO no LogPermanente.
        /// </summary>
        [HttpGet]
        [Route("debug/loops")]
        public IHttpActionResult GetDebugLoops(int top = 10)
        {
            // Reads the loop-diagnostics log entries, newest first, capped at top (10 by default).
            var logs = InovarDal.DataAcessFactorys.LogPermanenteFactory
                .GetAll(AgentLoop.LoopDiagnosticsLogType)
                .OrderByDescending(l => l.CreatedOn)
                .Take(top)
                .Select(l => new
                {
                    createdOn = l.CreatedOn,
                    createdBy = l.CreatedBy,
                    details   = TryParseJson(l.LogValue)
                });

            return Ok(logs);
        }

        /// <summary>
        /// Returns a JObject when the text parses as a JSON object. Any failure, including JSON
        /// that is not an object, returns the original string, so details holds either structured
        /// data or raw text.
        /// </summary>
        private static object TryParseJson(string raw)
        {
            try { return Newtonsoft.Json.Linq.JObject.Parse(raw); }
            catch { return raw; }
        }

        /// <summary>
        /// DEBUG: números dos alunos carregados por ano — para diagnosticar join alunos×turmas.
        /// </summary>
        [HttpGet]
        [Route("debug/numeros")]
        public IHttpActionResult GetDebugNumeros(int anoLetivo)
        {
            try
            {
                // With allowMissingAtual set, a current year that fails to load gives null instead
                // of throwing, and the null-conditionals below handle it.
                var scope    = LoadWarehouses(anoLetivo, true);
                var atual    = scope.Atual;
                var anterior = scope.Anterior;

                // Normalizador: trim + remove leading zeros + uppercase
                Func<string, string> norm = n =>
                {
                    long tmp;
                    // Numeric values lose their padding, so " 00123 " becomes "123". Anything else
                    // is trimmed and upper-cased, so "a12" becomes "A12". Input is never blank,
                    // because blank numbers are filtered out first.
                    return long.TryParse(n.Trim(), out tmp) ? tmp.ToString() : n.Trim().ToUpperInvariant();
                };

                // Students with a blank Number are dropped, and a missing warehouse or student
                // list gives an empty list.
                var numsAtual = (atual?.Students?.Where(s => !string.IsNullOrWhiteSpace(s.Number)).Select(s => s.Number) ?? Enumerable.Empty<string>()).ToList();
                var numsAnter = (anterior?.Students?.Where(s => !string.IsNullOrWhiteSpace(s.Number)).Select(s => s.Number) ?? Enumerable.Empty<string>()).ToList();

                // Putting the values in hash sets removes duplicates, so the overlap counts
                // distinct numbers, not students.
                var numsAtualNorm = numsAtual.Select(norm).ToHashSet();
                var numsAnterNorm = numsAnter.Select(norm).ToHashSet();
                var intersectNorm = numsAtualNorm.Intersect(numsAnterNorm).Count();

                return Ok(new
                {
                    anoSolicitado = anoLetivo,
                    anoAnterior   = anoLetivo - 1,
                    atual = new
                    {
                        totalStudents        = atual?.Students?.Count ?? 0,
                        studentsComNumero    = numsAtual.Count,
                        primeiros20          = numsAtual.OrderBy(n => n).Take(20).ToList(),
                        primeiroNumero       = numsAtual.FirstOrDefault()
                    },
                    anterior = new
                    {
                        totalStudents        = anterior?.Students?.Count ?? 0,
                        studentsComNumero    = numsAnter.Count,
                        primeiros20          = numsAnter.OrderBy(n => n).Take(20).ToList(),
                        primeiroNumero       = numsAnter.FirstOrDefault()
                    },
                    comparacao = new
                    {
                        numerosComuns        = intersectNorm,
                        numerosComunsExatos  = numsAtual.ToHashSet().Intersect(numsAnter).Count()
                    }
                });
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Tipos de relatório disponíveis.
        /// </summary>
        [HttpGet]
        [Route("relatorio/tipos")]
        public IHttpActionResult GetRelatorioTipos()
        {
            // Each key/value entry of the available report types becomes an object with tipo and
            // descricao.
            var tipos = DataWareHouseRelatorioService.TiposDisponiveis
                .Select(kv => new { tipo = kv.Key, descricao = kv.Value })
                .ToList();

            return Ok(tipos);
        }

        /// <summary>
        /// Holds the cache-lookup keys together with the two loaded warehouses; Anterior is null
        /// when the previous year could not load.
        /// </summary>
        private sealed class WarehouseScope
        {
            public string NifEscola { get; set; }
            public bool EscolaAcores { get; set; }
            public WareHouse Atual { get; set; }
            public WareHouse Anterior { get; set; }
        }

        /// <summary>
        /// For year N it loads N as Atual and N - 1 as Anterior. A load error for Atual propagates
        /// unless allowMissingAtual is set, while Anterior is always optional.
        /// </summary>
        private static WarehouseScope LoadWarehouses(int anoLetivo, bool allowMissingAtual = false)
        {
            // The school NIF and the Azores flag are both looked up with the fixed argument 1 and
            // are passed as keys to every cache read.
            string nifEscola = EscolaService.GetNIFEscola(1, AppItem.ENSINO_PROFISSIONAL);
            bool escolaAcores = new EscolaService().VerificaEscolaAcores(1);

            return new WarehouseScope
            {
                NifEscola = nifEscola,
                EscolaAcores = escolaAcores,
                Atual = allowMissingAtual
                    ? TryLoadWarehouse(anoLetivo, escolaAcores, nifEscola)
                    : DataWareHouseMemoryCache.GetWH(anoLetivo, escolaAcores, nifEscola),
                Anterior = TryLoadWarehouse(anoLetivo - 1, escolaAcores, nifEscola)
            };
        }

        /// <summary>
        /// Any exception from the cache read is swallowed and turned into null.
        /// </summary>
        private static WareHouse TryLoadWarehouse(int anoLetivo, bool escolaAcores, string nifEscola)
        {
            try
            {
                return DataWareHouseMemoryCache.GetWH(anoLetivo, escolaAcores, nifEscola);
            }
            catch
            {
                return null;
            }
        }
    }
}
