/*
 * Hands a request from this API to a Blazor front end through a one-time token kept in the
 * database. InitRequestAndGetURl looks up the caller's API session, stores the serialized request
 * data under a new GUID token and returns a Blazor URL that carries only that token and the target
 * URL. ValidateRequest must run after that; it reads and deletes the row for the token, so a token
 * yields data at most once. It then refreshes the session token and roles from the live session.
 */
using galnevex.Services.Blazor;
using galnevex.Services.Responses;
using InovarDal.DALENSINOBASICO;
using InovarDal.IdentOrmModel;
using InovarServices.EnsinoBasico;
using Newtonsoft.Json;
using ServiceStack.OrmLite;
using System;
using System.Data;

namespace galnevex.API.InovarAlunos.BlazorRequests
{
    public class Negotiator
    {
        /// <summary>
        /// Evaluated once, when the type is first used; the overloads below call GetBlazorUrl again
        /// rather than reading this field.
        /// </summary>
        public static readonly string BlazorUrl = GetBlazorUrl();

        public static string GetBlazorUrl()
        {
            return BlazorUrlManager.GetBlazorUrl();
        }

        public static string InitRequestAndGetURl(string baseUrl, BlazorRequestData requestData, int apiSessionID, string perfil = "")
        {
            return InitRequestAndGetURl(GetBlazorUrl(), baseUrl, requestData, apiSessionID, perfil);
        }

        public static string InitRequestAndGetURl(string blazorURL, string baseUrl, BlazorRequestData requestData, int apiSessionID, string perfil = "")
        {
            var api_session = galnevex.API.InovarAlunos.Security.InovarAlunosIdentityManager.TryGetSession(apiSessionID);

            // An unknown or expired session stores nothing and returns an empty string, which
            // callers get instead of a URL.
            if (api_session == null)
            {
                return string.Empty;
            }

            // A fresh GUID per call, so two requests from the same session get separate rows and
            // separate tokens.
            string token = Guid.NewGuid().ToString();

            // Set before serialization so the profile is stored in the saved payload.
            requestData.Perfil = perfil;

            SaveToBD(new BlazorRequest()
            {
                ApiSessionId = api_session.Id,
                JsonPayload = JsonConvert.SerializeObject(requestData),
                Token = token
            }, api_session.UserName, api_session.IP);

            // Only the target URL and token go into the link; the request data stays in the
            // database until ValidateRequest consumes it.
            return BlazorUrlManager.BuildUrl<BlazorNegotiate>(blazorURL, new BlazorNegotiate()
            {
                Url = baseUrl,
                Token = token
            });
        }

        public static Result<BlazorRequestData> ValidateRequest(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return Result<BlazorRequestData>.FromError("Empty token");
            }

            // Consumes the stored row; a second call with the same token finds nothing and returns
            // the "No db" error.
            var blazorRequest = GetAndDeleteFromBD(token);

            if (blazorRequest == null)
            {
                return Result<BlazorRequestData>.FromError("No db");
            }

            var api_session = galnevex.API.InovarAlunos.Security.InovarAlunosIdentityManager.TryGetSession(blazorRequest.ApiSessionId);
            var requestData = JsonConvert.DeserializeObject<BlazorRequestData>(blazorRequest.JsonPayload);

            // Token and user are not taken from the stored payload but rebuilt from the session on
            // each validation, replacing whatever was serialized.
            requestData.Token = galnevex.API.InovarAlunos.Security.InovarAlunosIdentityManager.GetToken(api_session);
            requestData.User = new BlazorUser
            {
                Perfis = galnevex.API.InovarAlunos.Security.InovarAlunosIdentityManager.GetRoles(api_session)
            };

            return Result<BlazorRequestData>.FromOk(requestData);
        }

        private static BlazorRequest GetAndDeleteFromBD(string token)
        {
            using (IDbConnection conn = InovarDal.IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var request = conn.FirstOrDefault<BlazorRequest>(x => x.Token == token);

                if (request == null)
                {
                    return null;
                }

                int deleted = conn.Delete<BlazorRequest>(x => x.Token == token);

                // The row is returned only if this call deleted it, so when two callers race on
                // one token, at most one gets data.
                return deleted > 0 ? request : null;
            }
        }

        private static void SaveToBD(BlazorRequest toSave, string user, string ip)
        {
            // Builds the session string passed to Save from the user name and IP.
            string session = UtilService.BuildBySubSonic(user, ip, 250);
            InovarDal.IdentDataConnection.Save(toSave, session);
        }

        public static string GetUrlManuaisAjudaInovarAlunos()
        {
            // Reads the manuals URL from the configuration row whose school key equals 1.
            return DB.Select(Configuracao.Columns.UrlManuais)
                .From(Configuracao.Schema)
                .Where(Configuracao.Columns.Fk_Escola).IsEqualTo(1)
                .ExecuteScalar<string>();
        }
    }
}
