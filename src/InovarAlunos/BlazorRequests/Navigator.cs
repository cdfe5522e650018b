/*
 * Builds BlazorRequestData objects that name a front-end screen or action. Each static method
 * creates a new instance from a fixed dotted key, and the methods that take arguments attach them
 * with AddParameter, giving a name, the value and an explicit CLR type. Nothing is cached or
 * shared between calls, so two calls return two separate objects. The key string alone tells
 * requests apart, so it has to stay exactly as written, including its case.
 */
using galnevex.Services;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarServices.DALDTOs;
using InovarServices.ServicesInovarAlunos.DataRelated;

namespace galnevex.API.InovarAlunos.BlazorRequests
{
    /// <summary>
    /// Has only static factory methods and no fields; each method returns a new BlazorRequestData.
    /// </summary>
    public class Navigator
    {
        #region Solicitações

        /// <summary>
        /// A request with no parameters is just the key, here "atividadesextra.gestao"; most
        /// methods in this region follow this pattern.
        /// </summary>
        public static BlazorRequestData AtividadesExtraGestao()
        {
            return new BlazorRequestData("atividadesextra.gestao");
        }

        public static BlazorRequestData AtividadesExtraHorarioEvento()
        {
            return new BlazorRequestData("atividadesextra.eventohorario");
        }

        public static BlazorRequestData AtividadesExtraDocente()
        {
            return new BlazorRequestData("atividadesextra.docente");
        }

        public static BlazorRequestData RegistoDiarioGestao()
        {
            return new BlazorRequestData("registodiario.gestao");
        }

        public static BlazorRequestData RegistoDiarioDocente()
        {
            return new BlazorRequestData("registodiario.docente");
        }

        public static BlazorRequestData CandidaturasResponder()
        {
            return new BlazorRequestData("candidaturas.responder");
        }

        public static BlazorRequestData CandidaturasResponderSubFormulario()
        {
            return new BlazorRequestData("candidaturas.respondersubformulario");
        }

        public static BlazorRequestData CandidaturasGestao()
        {
            return new BlazorRequestData("candidaturas.gestao");
        }

        public static BlazorRequestData CandidaturasBasicGestao()
        {
            return new BlazorRequestData("candidaturasbasic.gestao");
        }

        public static BlazorRequestData ConsultaRegistoDiario()
        {
            return new BlazorRequestData("consulta.registodiario");
        }

        public static BlazorRequestData ConsultaAtividadesExtra()
        {
            return new BlazorRequestData("consulta.atividadesextra");
        }

        public static BlazorRequestData ConsultaMedidasDL54()
        {
            return new BlazorRequestData("consulta.medidasdl54");
        }

        public static BlazorRequestData FaltasDocente()
        {
            // This key has no dot, unlike the area.action form of its neighbours; match this exact
            // text wherever the key is resolved.
            return new BlazorRequestData("faltasdocentes");
        }

        public static BlazorRequestData TurmasTurnos()
        {
            return new BlazorRequestData("turmas.turnos");
        }

        /// <summary>
        /// A year-scoped request: the key "datawarehouse.chat" plus an int parameter "AnoLetivo".
        /// For example, DataWareHouseChat(2023) yields one parameter, AnoLetivo = 2023.
        /// </summary>
        public static BlazorRequestData DataWareHouseChat(int anoLetivo)
        {
            var req = new BlazorRequestData("datawarehouse.chat");
            req.AddParameter("AnoLetivo", anoLetivo, typeof(int));
            return req;
        }

        public static BlazorRequestData MenuEduConnect()
        {
            return new BlazorRequestData("menu.educonnect");
        }

        public static BlazorRequestData TurmasCronograma()
        {
            return new BlazorRequestData("turmas.cronograma");
        }

        public static BlazorRequestData SumariosCronograma()
        {
            return new BlazorRequestData("sumarios.cronograma");
        }

        public static BlazorRequestData MarcacaoFaltasAlunos()
        {
            return new BlazorRequestData("marcacao.faltasalunos");
        }

        public static BlazorRequestData TurmasDocumentosPublicos()
        {
            return new BlazorRequestData("turmas.docpublicos");
        }

        public static BlazorRequestData TurmasObservacoes()
        {
            return new BlazorRequestData("turmas.observacoes");
        }

        public static BlazorRequestData TurmasPrevistas()
        {
            return new BlazorRequestData("turmas.previstas");
        }

        public static BlazorRequestData ComunicacoesOficios()
        {
            return new BlazorRequestData("comunicacoes.oficios");
        }

        public static BlazorRequestData TurmasAtasDT()
        {
            // The key keeps the mixed case "atasDt", and TurmasAtasDTEEProfissional uses
            // "atasEEprof", so neither key can be derived by lowercasing the method name.
            return new BlazorRequestData("turmas.atasDt");
        }

        public static BlazorRequestData TurmasAtasDTEEProfissional()
        {
            return new BlazorRequestData("turmas.atasEEprof");
        }

        /// <summary>
        /// Sends all four values every time, each tagged with its declared type, so a reader can
        /// convert them back without guessing.
        /// </summary>
        public static BlazorRequestData SumariosCopiar(int idProfessor, int idAplicacao, int idTurma, System.DateTime dataHoraSumarioAtual)
        {
            var req = new BlazorRequestData("sumarios.copiar");
            req.AddParameter("IdProfessor", idProfessor, typeof(int));
            req.AddParameter("IdAplicacao", idAplicacao, typeof(int));
            req.AddParameter("IdTurma", idTurma, typeof(int));
            // The DateTime is passed exactly as given, with whatever Kind the caller set; no
            // time-zone conversion happens here.
            req.AddParameter("DataHoraSumarioAtual", dataHoraSumarioAtual, typeof(System.DateTime));
            return req;
        }

        /// <summary>
        /// Optional values are added only when set. The front end sees no parameter for null or
        /// empty strings, or when usaEvtaVia is false.
        /// </summary>
        public static BlazorRequestData SumariosRecursos(int idSumario, TipoSumarioEnum tipoSumario, int app, string keyAulasConjuntas = null, bool usaEvtaVia = false, string textoSumario = null, string evtaViaPreText = null)
        {
            // Example: SumariosRecursos(10, t, 2, usaEvtaVia: true, textoSumario: "") gives
            // IdSumario=10, TipoSumario=(int)t, App=2 and UsaEvtaVia=true, and skips TextoSumario
            // because the string is empty.
            var req = new BlazorRequestData("sumarios.recursos");
            req.AddParameter("IdSumario", idSumario, typeof(int));
            // The enum is sent as its underlying integer, so a reader gets a number, not the
            // member name.
            req.AddParameter("TipoSumario", (int)tipoSumario, typeof(int));
            req.AddParameter("App", app, typeof(int));
            if (!string.IsNullOrEmpty(keyAulasConjuntas))
            {
                req.AddParameter("KeyAulasConjuntas", keyAulasConjuntas, typeof(string));
            }
            if (usaEvtaVia)
            {
                // Only the literal true is ever sent, so the presence of the parameter is the
                // signal.
                req.AddParameter("UsaEvtaVia", true, typeof(bool));
            }
            if(!string.IsNullOrEmpty(textoSumario))
            {
                req.AddParameter("TextoSumario", textoSumario, typeof(string));
            }
            if (!string.IsNullOrEmpty(evtaViaPreText))
            {
                req.AddParameter("EvtaViaPreText", evtaViaPreText, typeof(string));
            }
            return req;
        }

        public static BlazorRequestData MsgAniversarioConfig()
        {
            // Longer, four-segment keys are used under configuracoes; the whole dotted string is
            // still a single key.
            return new BlazorRequestData("configuracoes.regular.aniversario.config");
        }

        public static BlazorRequestData MsgAniversarioEnvios(int anoLetivo)
        {
            var req = new BlazorRequestData("configuracoes.regular.aniversario.envios");
            // Like DataWareHouseChat and ComportamentosAlunos, this attaches only the school year
            // as an int named "AnoLetivo".
            req.AddParameter("AnoLetivo", anoLetivo, typeof(int));
            return req;
        }

        public static BlazorRequestData ComportamentosAlunos(int anoLetivo)
        {
            var req = new BlazorRequestData("comportamentos.alunos");
            req.AddParameter("AnoLetivo", anoLetivo, typeof(int));
            return req;
        }

        #endregion
    }
}
