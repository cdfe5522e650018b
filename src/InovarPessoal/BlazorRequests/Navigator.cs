using galnevex.API.InovarAlunos.BlazorRequests;

namespace galnevex.API.InovarPessoal.BlazorRequests
{
    /// <summary>
    /// Static factories for the navigation requests of the staff pages.
    /// </summary>
    public class Navigator
    {
        #region Pessoal
        /// <summary>
        /// Pagina: Listar Freguesias SIOE
        /// </summary>
        public static BlazorRequestData SIOEFreguesias()
        {
            return new BlazorRequestData(Paths.SIOEFreguesias);
        }
        #endregion
    }

    public class Paths
    {
        /// <summary>
        /// Listar Freguesias SIOE
        /// </summary>
        public const string SIOEFreguesias = "pessoal.sioe.freguesias";

    }
}
