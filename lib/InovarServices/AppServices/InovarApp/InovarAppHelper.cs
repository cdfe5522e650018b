/*
 * Reads an application's email settings from ConfiguracaoAplicacao and returns them as an
 * EmailConfig.
 */
using Dapper;
using InovarDal;
using InovarDal.DataStructRegular.ConfigTurmaComportamento;
using InovarMais.Core.Shared;
using System.Linq;

namespace InovarServices.AppServices.InovarApp
{
    public static class InovarAppHelper
    {
        /// <summary>The application's email settings (EmailRemetente, EmailDirecao).</summary>
        public static EmailConfig GetConfigEmail(AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Loads each setting of the app whose name starts with "Email" into a
                // name-to-value map. A duplicated name would make ToDictionary throw.
                var valores = db.Query<(string Nome, string Valor)>("SELECT Nome, Valor FROM ConfiguracaoAplicacao WHERE App = @app AND Nome LIKE 'Email%'",
                    new { app = (int)app }).ToDictionary(v => v.Nome, v => v.Valor);
                // A setting that is absent leaves its property null rather than empty.
                return new EmailConfig
                {
                    Remetente = valores.TryGetValue("EmailRemetente", out var remetente) ? remetente : null,
                    EmailDirecao = valores.TryGetValue("EmailDirecao", out var direcao) ? direcao : null
                };
            }
        }
    }
}
