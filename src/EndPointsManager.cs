/*
 * Central list of the URL base paths under /api/inovaralunos/ that the Nancy modules hand to their
 * base constructor, so each module's route keys are written relative to one of them. Every path
 * begins and ends with a slash, and the route keys in the modules start without one. Each property
 * is expression-bodied and returns the same literal on every read.
 */
namespace galnevex.API
{
    public class EndPointsManager
    {
        public const string Prefix = "";

        /// <summary>
        /// Root of every other path here; AnoLetivoModule mounts directly on it, so its route key
        /// carries the "anoletivo/" segment itself.
        /// </summary>
        public static string EntradaApiInovarAlunos => "/api/inovaralunos/";
        public static string EntradaAlunos          => "/api/inovaralunos/alunos/";
        public static string EntradaEscola          => "/api/inovaralunos/escola/";
        public static string EntradaCandidaturas    => "/api/inovaralunos/candidaturas/";

        public static string EntradaCandidaturasGestao => "/api/inovaralunos/candidaturas/gestao/";

        public static string EntradaCandidaturasAnalise => "/api/inovaralunos/candidaturas/analise/";
        public static string RegistoDiario => "/api/inovaralunos/registodiario/";
        public static string RegistoDiarioConsulta => "/api/inovaralunos/registodiario/consulta/";

        public static string EntradaAtividadesExtraGestao => "/api/inovaralunos/atividadesextra/gestao/";

        public static string AtividadesExtraHorario => "/api/inovaralunos/atividadesextra/horario/";
        public static string AtividadesExtraSumarios => "/api/inovaralunos/atividadesextra/sumarios/";
        public static string AtividadesExtraConsulta => "/api/inovaralunos/atividadesextra/consulta/";
        public static string AtividadesExtraAvaliacao => "/api/inovaralunos/atividadesextra/avaliacao/";
        public static string AtividadesExtraConfiguracoes => "/api/inovaralunos/atividadesextra/configuracoes/";

        /// <summary>
        /// The URL segment is the singular "percurso", so clients must call that form even though
        /// the property name is plural.
        /// </summary>
        public static string AtividadesExtraPercursos => "/api/inovaralunos/atividadesextra/percurso/";
        /// <summary>
        /// Sits directly under the root rather than under atividadesextra, although its module also
        /// attaches extra-activity limits to each period.
        /// </summary>
        public static string PeriodosLetivos => "/api/inovaralunos/periodosletivos/";
        
        public static string AtividadesExtraRelatorio    => "/api/inovaralunos/atividadesextra/relatorio/";
        public static string AtividadesExtraFaturacao    => "/api/inovaralunos/atividadesextra/faturacao/";
        public static string AtividadesExtraFaltas       => "/api/inovaralunos/atividadesextra/faltas/";

    }
}
