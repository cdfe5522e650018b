/*
 * Holds the route strings for the InovarAlunos API as compile-time constants, all built by
 * prefixing the same "api/inovaralunos" root. Related features nest under a shared segment, such
 * as atividadesextra, candidaturas, sumarios or agse, so one route is often a prefix of another.
 * Every path is lowercase, which matters because InovarAlunosIdentityManager.ValidateUser
 * lowercases the request path before searching it for "negotiator" and "negotiator/refreshtoken".
 * Because these are const fields, their values are copied into each compiled caller.
 */
using System.Web;

namespace galnevex.API.InovarAlunos
{
    public class EndPointsManager
    {
        /// <summary>
        /// Prefix is empty, so every constant equals its literal, e.g. Sumarios is
        /// "api/inovaralunos/sumarios". A new Prefix reaches other assemblies only when they are
        /// rebuilt, because const values are copied in at compile time.
        /// </summary>
        public const string Prefix = "";

        /// <summary>
        /// Ends with a slash, as EntradaPessoal does, while the other routes do not; appending a
        /// segment to these two needs no extra separator, but appending to the others does.
        /// </summary>
        public const string EntradaApiInovarAlunos = Prefix + "api/inovaralunos/";
        /// <summary>
        /// ValidateUser searches the lowercased request path for the substring "negotiator". A path
        /// containing it, other than the refreshtoken one, gets an identity after only the API key
        /// check, so any new route containing that text gets the same treatment.
        /// </summary>
        public const string Negotiator = Prefix + "api/inovaralunos/negotiator";
        public const string EntradaAlunos = Prefix + "api/inovaralunos/alunos";
        public const string EntradaEscola = Prefix + "api/inovaralunos/escola";
        public const string EntradaCandidaturas = Prefix + "api/inovaralunos/candidaturas";
        /// <summary>
        /// Nested under EntradaCandidaturas, as EntradaCandidaturasAnalise is; a substring or
        /// StartsWith test for the shorter route also matches these longer ones.
        /// </summary>
        public const string EntradaCandidaturasGestao = Prefix + "api/inovaralunos/candidaturas/gestao";
        public const string EntradaCandidaturasAnalise = Prefix + "api/inovaralunos/candidaturas/analise";
        public const string RegistoDiario = Prefix + "api/inovaralunos/registodiario";
        public const string RegistoDiarioConsulta = Prefix + "api/inovaralunos/registodiario/consulta";
        public const string EntradaAtividadesExtraGestao = Prefix + "api/inovaralunos/atividadesextra/gestao";
        public const string AtividadesExtraHorario = Prefix + "api/inovaralunos/atividadesextra/horario";
        public const string AtividadesExtraSumarios = Prefix + "api/inovaralunos/atividadesextra/sumarios";
        public const string AtividadesExtraConsulta = Prefix + "api/inovaralunos/atividadesextra/consulta";
        public const string AtividadesExtraAvaliacao = Prefix + "api/inovaralunos/atividadesextra/avaliacao";
        public const string AtividadesExtraConfiguracoes = Prefix + "api/inovaralunos/atividadesextra/configuracoes";
        public const string AtividadesExtraImportacoes = Prefix + "api/inovaralunos/atividadesextra/importacoes";
        public const string AtividadesExtraPercursos = Prefix + "api/inovaralunos/atividadesextra/percurso";
        public const string PeriodosLetivos = Prefix + "api/inovaralunos/periodosletivos";
        public const string AtividadesExtraRelatorio = Prefix + "api/inovaralunos/atividadesextra/relatorio";
        public const string AtividadesExtraFaturacao = Prefix + "api/inovaralunos/atividadesextra/faturacao";
        public const string AtividadesExtraFaltas = Prefix + "api/inovaralunos/atividadesextra/faltas";
        public const string DL54Consulta = Prefix + "api/inovaralunos/dl54/consulta";
        public const string EntradaDiversos = Prefix + "api/inovaralunos/diversos";

        public const string DiversosAuxilios = Prefix + "api/inovaralunos/diversos/auxilios";
        public const string DiversosUtilizadores = Prefix + "api/inovaralunos/diversos/utilizadores";

        public const string GrelhaLetiva = Prefix + "api/inovaralunos/grelhaletiva";
        public const string EntradaTurmas = Prefix + "api/inovaralunos/turmas";
        public const string Sumarios = Prefix + "api/inovaralunos/sumarios";
        /// <summary>
        /// Nested under Sumarios, just as EntradaPrevistas sits under EntradaTurmas and PessoalSIOE
        /// under EntradaPessoal.
        /// </summary>
        public const string SumariosRecursos = Prefix + "api/inovaralunos/sumarios/recursos";
        public const string EntradaPrevistas = Prefix + "api/inovaralunos/turmas/previstas";
        public const string EntradaCronograma = Prefix + "api/inovaralunos/cronograma";
        public const string Localidades = Prefix + "api/inovaralunos/localidades";
        public const string EntradaOficios = Prefix + "api/inovaralunos/oficios";
        public const string EntradaRGPD = Prefix + "api/inovaralunos/rgpd";
        public const string PermissoesAcesso = Prefix + "api/inovaralunos/permissoes/acesso";
        public const string EntradaAreaDocente = Prefix + "api/inovaralunos/areadocente";
        public const string AreaDocenteAvaliacoes = Prefix + "api/inovaralunos/areadocente/avaliacoes";
        public const string GestaoSalas = Prefix + "api/inovaralunos/salas";
        public const string FaltasDocentes = Prefix + "api/inovaralunos/faltas/docentes";
        public const string EntradaContabilidadeRecibos = Prefix + "api/inovaralunos/contabilidade/recibos";
        public const string ConfigMsgAniversario = Prefix + "api/inovaralunos/configmsganiversario";
        public const string DataWareHouseChat = Prefix + "api/inovaralunos/datawarehouse/chat";
        public const string EntradaComportamentosAlunos = Prefix + "api/inovaralunos/comportamentos/alunos";
        public const string EntradaAGSE = Prefix + "api/inovaralunos/agse";
        public const string EntradaAGSEExportacao = Prefix + "api/inovaralunos/agse/exportacao";
        public const string EntradaPessoal = Prefix + "api/inovaralunos/pessoal/";
        public const string PessoalSIOE = Prefix + "api/inovaralunos/pessoal/sioe";
    }
}
