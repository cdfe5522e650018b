using InovarMais.Core.Extensions;

namespace InovarServices.EnsinoBasico
{
    public partial class UtilService
    {
        /// <summary>
        /// The audit session text of a write: user and address, cut to the column's length.
        /// </summary>
        public static string BuildBySubSonic(string user, string ip, int maxLength)
        {
            return string.Format("{0} » {1}", user, ip).ToLeft(maxLength);
        }
    }
}
