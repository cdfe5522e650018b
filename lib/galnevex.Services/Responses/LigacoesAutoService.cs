/*
 * Looks up, in the InovarGlobal database, the key stored for one origin and destination
 * application pair, with the two enum values cast to int as query parameters.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Shared;

namespace galnevex.Services.Responses
{
    /// <summary>The keys the applications send each other, kept in the database.</summary>
    public static class LigacoesAutoService
    {
        public static string GetMyKeyToSend(AppItem origem, AppItem destino)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // When no row matches or the column is NULL, the caller gets an empty string
                // instead of null.
                return db.ExecuteScalar<string>("SELECT Chave FROM LigacaoApp WHERE AppOrigem = @origem AND AppDestino = @destino",
                    new { origem = (int)origem, destino = (int)destino }) ?? "";
            }
        }
    }
}
