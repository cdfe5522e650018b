/*
 * Holds the fixed path keys used to name screens when building Blazor requests.
 */
namespace galnevex.API.InovarAlunos.BlazorRequests
{
    /// <summary>
    /// Each value is a const, so it is compiled into every caller; changing a key means rebuilding
    /// any code that uses it.
    /// </summary>
    public class Paths
    {
        /// <summary>
        /// Most keys are lower-case, dot-separated segments, with a group first and then a
        /// sub-screen.
        /// </summary>
        public const string TurmasAtasDT = "turmas.atasDt";
        public const string TurmasAtasEEProfissional = "turmas.atasEEprof";
        public const string MsgAniversarioConfig = "configuracoes.regular.aniversario.config";
        public const string MsgAniversarioEnvios = "configuracoes.regular.aniversario.envios";
        public const string ConsultaMedidasDL54 = "consulta.medidasdl54";
        public const string AtividadesExtraGestao = "atividadesextra.gestao";
        public const string AtividadesExtraHorarioEvento = "atividadesextra.eventohorario";
        public const string ConsultaAtividadesExtra = "consulta.atividadesextra";
        public const string AtividadesExtraDocente = "atividadesextra.docente";
        public const string RegistoDiarioGestao = "registodiario.gestao";
        public const string RegistoDiarioDocente = "registodiario.docente";
        public const string ConsultaRegistoDiario = "consulta.registodiario";
        public const string CandidaturasGestao = "candidaturas.gestao";
        public const string CandidaturasBasicGestao = "candidaturasbasic.gestao";
        public const string CandidaturasResponder = "candidaturas.responder";
        /// <summary>
        /// Keys are compared as exact strings, so this key and CandidaturasResponder are distinct
        /// despite the shared prefix.
        /// </summary>
        public const string CandidaturasResponderSubFormulario = "candidaturas.respondersubformulario";
        /// <summary>
        /// Unlike most keys, this one has no dot and begins with a capital letter; keep its exact
        /// spelling.
        /// </summary>
        public const string AlunoIrmaos = "Irmaos";
        /// <summary>
        /// Also a single segment with no dot.
        /// </summary>
        public const string FaltasDocente = "faltasdocentes";
        public const string ComunicacoesOficios = "comunicacoes.oficios";
        public const string MarcacaoFaltasAlunos = "marcacao.faltasalunos";
        public const string TurmasTurnos = "turmas.turnos";
        public const string TurmasCronograma = "turmas.cronograma";
        public const string SumariosCronograma = "sumarios.cronograma";
        public const string TurmasObservacoes = "turmas.observacoes";
        public const string TurmasDocPublicos = "turmas.docpublicos";
        public const string DataWareHouseChat = "datawarehouse.chat";
        public const string SumariosCopiar = "sumarios.copiar";
        public const string SumariosRecursos = "sumarios.recursos";
        public const string ComportamentosAlunos = "comportamentos.alunos";
        public const string TurmasPrevistas = "turmas.previstas";
        public const string MenuEduConnect = "menu.educonnect";
       
    }
}
