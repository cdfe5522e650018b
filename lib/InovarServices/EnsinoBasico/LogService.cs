using Dapper;
using InovarDal;
using System;

namespace InovarServices.EnsinoBasico
{
    /// <summary>The history log of what users did (each entry under the key of its kind).</summary>
    public class LogService
    {
        readonly string utilizador;

        public LogService(string user, string ip)
        {
            utilizador = UtilService.BuildBySubSonic(user, ip, 250);
        }

        public void SetLog(string chave, string mensagem)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("INSERT INTO LogHistorico (Chave, Mensagem, Utilizador, Data) VALUES (@chave, @mensagem, @utilizador, @data)",
                    new { chave, mensagem, utilizador, data = DateTime.Now });
            }
        }
    }

    public class BotaoImpressaoService
    {
        /// <summary>The certified report name of the menu's print button; null when it has none.</summary>
        public string Get_ButtonCertified(string nomeMenu)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<string>("SELECT NomeCertificado FROM BotaoImpressao WHERE NomeMenu = @nomeMenu", new { nomeMenu });
            }
        }
    }
}
