/*
 * Keeps the school's access key for the AI middleware and per-user sub-keys issued with it, both
 * in the InovarGlobal database. GetOrCreateSubKey reuses a user's unexpired sub-key; otherwise it
 * posts to the middleware with the access key and stores what comes back. Saving a new access key
 * clears every stored sub-key, so later calls request fresh ones.
 */
using Dapper;
using InovarDal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace galnevex.Integrations.MiddlewareAI
{
    public class MiddlewareAIAccessKey
    {
        public string Key { get; set; }
    }

    /// <summary>The school's access key to the AI middleware (one, replaced when saved again).</summary>
    public static class MiddlewareAIAccessKeyService
    {
        public static void SaveAccessKey(string key)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Row Id 1 holds the single access key; sub-keys issued under a previous key are
                // deleted in the same batch.
                db.Execute("INSERT OR REPLACE INTO MiddlewareAIAccessKey (Id, Chave) VALUES (1, @key); DELETE FROM MiddlewareAISubKey", new { key });
            }
        }

        public static MiddlewareAIAccessKey GetAccessKey()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<MiddlewareAIAccessKey>("SELECT Chave AS Key FROM MiddlewareAIAccessKey WHERE Id = 1").FirstOrDefault();
            }
        }
    }

    /// <summary>A user's own key to the middleware: issued by it with the school's access key, kept until it expires.</summary>
    public static class MiddlewareAISubKeyService
    {
        /// <summary>
        /// One client is shared by all calls; a request over 30 seconds throws out of
        /// GetOrCreateSubKey through .Result.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static string GetOrCreateSubKey(string utilizador, TimeSpan validade)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var guardada = db.ExecuteScalar<string>("SELECT Chave FROM MiddlewareAISubKey WHERE Utilizador = @utilizador AND Expira > @agora",
                    new { utilizador, agora = DateTime.Now });
                // Expiry is compared with local DateTime.Now, the same clock used when it was
                // stored.
                if (guardada != null) return guardada;

                var accessKey = MiddlewareAIAccessKeyService.GetAccessKey()?.Key;
                if (string.IsNullOrWhiteSpace(accessKey)) return null;
                var pedido = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.AppSettings["AIMiddleware:BaseUrl"].TrimEnd('/') + "/api/v1/subkeys")
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { name = utilizador, expiresInDays = (int)validade.TotalDays }), Encoding.UTF8, "application/json")
                };
                pedido.Headers.Add("X-API-Key", accessKey);
                var resposta = http.SendAsync(pedido).Result;
                // A missing access key, a failed status and a reply without a key all return null
                // and store nothing, so the next call tries again.
                if (!resposta.IsSuccessStatusCode) return null;
                var chave = JObject.Parse(resposta.Content.ReadAsStringAsync().Result)["key"]?.ToString();
                if (string.IsNullOrWhiteSpace(chave)) return null;
                db.Execute("INSERT OR REPLACE INTO MiddlewareAISubKey (Utilizador, Chave, Expira) VALUES (@utilizador, @chave, @expira)",
                    new { utilizador, chave, expira = DateTime.Now.Add(validade) });
                return chave;
            }
        }
    }
}
