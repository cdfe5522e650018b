/*
 * Manages API sessions stored as ApiUserSession rows. CreateSession saves a row with new GUID
 * access and refresh tokens. ValidateUser finds a row by its bearer token and builds an identity
 * plus role list from it. RefreshToken replaces both tokens on an existing row, and
 * ClearForSessionId deletes the row together with its BlazorRequest rows. A request is checked in
 * this order: the apikey header, then the negotiator path shortcut, then the token lookup with an
 * optional expiry test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http.Controllers;
using ServiceStack.OrmLite;
using InovarDal;
using Newtonsoft.Json;
using System.Web.Security;
using InovarMais.Core.Extensions;
using Dal = InovarDal;
using Perfis = InovarServices.AcessoMenusAlunos.Perfis;
using galnevex.Services.Extensions;
using galnevex.Services.CredentialManager;

namespace galnevex.API.InovarAlunos.Security
{
    public class InovarAlunosIdentityManager
    {
        /// <summary>
        /// Measured from the session's Start, not from the last refresh: 1440 minutes is 24 hours,
        /// after which RefreshToken refuses the session however often it was refreshed.
        /// </summary>
        private const int RefreshTokenMinutes = 1440;
        /// <summary>
        /// Lifetime of an access token, set from DateTime.Now both at creation and at each refresh.
        /// </summary>
        private const int TokenMinutes = 30;

        /// <summary>
        /// Read again on every access. When GetApiKey returns null, ?.Key yields null, so
        /// ValidateUser rejects every request: a non-blank header never equals null.
        /// </summary>
        internal static string ApiKey
        {
            get
            {
                return Service
                    .GetApiKey(ApiKeyKeys.AUTH_INOVARALUNOS_API.Id)
                    ?.Key;
            }
        }

        public static UserAndPerfis ValidateUser(HttpActionContext context)
        {
            // Contains is checked first because HttpHeaders.GetValues throws when the header is
            // absent; only the first value of a repeated header is used.
            var apiKey = context.Request.Headers.Contains("apikey") ? context.Request.Headers.GetValues("apikey").FirstOrDefault() : null;
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey != ApiKey)
            {
                return null;
            }

            // Lowercased so that mixed-case URLs still match. The refreshtoken test must come
            // first because that path also contains "negotiator"; if the order were swapped,
            // refresh calls would get the token-less negotiation identity.
            var path = context.Request.RequestUri.AbsolutePath.ToLower();
            var validateExpiration = true;
            if (path.Contains("negotiator/refreshtoken"))
            {
                validateExpiration = false;
            }
            else if (path.Contains("negotiator"))
            {
                // This identity has no UserId or Scope, and its Perfis are null;
                // InovarAuthenticationAttribute replaces null Perfis with an empty list.
                return new UserAndPerfis { User = new InovarAlunosIdentity { UserName = "negotiation", IsAuthenticated = true } };
            }

            var token = context.Request.Headers.Contains("bearer") ? context.Request.Headers.GetValues("bearer").FirstOrDefault() : null;
            var perfilHeader = context.Request.Headers.Contains("perfil") ? context.Request.Headers.GetValues("perfil").FirstOrDefault() : null;
            // The perfil header may arrive Base64-encoded; if so, it is decoded as UTF-8 text
            // before being stored as the identity's Perfil.
            if (perfilHeader.IsBase64())
            {
                perfilHeader = Encoding.UTF8.GetString(Convert.FromBase64String(perfilHeader));
            }

            return ValidateUser(token, perfilHeader, validateExpiration);
        }

        /// <summary>
        /// Returns null for a blank token, an unknown token or an expired session; otherwise it
        /// returns the identity together with the stored roles.
        /// </summary>
        private static UserAndPerfis ValidateUser(string token, string perfil, bool validateExpiration = true)
        {
            if(string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // The token must match the stored value exactly; if several rows match, the first
                // is used.
                var session = db.SelectParam<Dal.IdentOrmModel.ApiUserSession>(x => x.Token == token).FirstOrDefault();
                if (session == null)
                {
                    return null;
                }
                // Skipped on the refreshtoken path, so a client whose access token has expired can
                // still reach the refresh endpoint. Both sides use local DateTime.Now.
                if (validateExpiration && DateTime.Now > session.ExpiresAt)
                {
                    return null;
                }

                var user = new InovarAlunosIdentity
                {
                    UserName = session.UserName,
                    IP = session.IP,
                    UserId = session.UserId,
                    IsAuthenticated = true,
                    Scope = session.Scope,
                    Perfil = perfil,
                    SessionId = session.Id
                };

                var userPerfis = new UserAndPerfis
                {
                    User = user,
                    Perfis = session.Roles ?? new List<string>()
                };

                return userPerfis;
            }
        }

        /// <summary>
        /// A null session or null Roles gives an empty list rather than null.
        /// </summary>
        public static List<string> GetRoles(Dal.IdentOrmModel.ApiUserSession session)
        {
            return session?.Roles ?? new List<string>();
        }

        public static Token GetToken(Dal.IdentOrmModel.ApiUserSession session)
        {
            if (session == null)
            {
                return null;
            }

            return new Token
            {
                AcessToken = session.Token,
                RefreshToken = session.RefreshToken,
                ExpiresAt = session.ExpiresAt
            };
        }

        /// <summary>
        /// Whatever GetByIdParam returns is passed to the session overload, which maps null to an
        /// empty list.
        /// </summary>
        public static List<string> GetRoles(int apiSessionId)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var session = db.GetByIdParam<Dal.IdentOrmModel.ApiUserSession>(apiSessionId);
                return GetRoles(session);
            }
        }

        public static Token GetToken(int apiSessionId)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var session = db.GetByIdParam<Dal.IdentOrmModel.ApiUserSession>(apiSessionId);
                return GetToken(session);
            }
        }

        /// <summary>
        /// Ids of zero or less return null without querying.
        /// </summary>
        public static Dal.IdentOrmModel.ApiUserSession TryGetSession(int apiSessionId)
        {
            if(apiSessionId <= 0)
            {
                return null;
            }

            return IdentDataConnection.Select<Dal.IdentOrmModel.ApiUserSession>(x => x.Id == apiSessionId).FirstOrDefault();
        }

        /// <summary>
        /// The wrappers only fix the scope. Only the "InovarAlunos" scope gets roles in
        /// CreateSession, so the isInovar flag changes nothing for InovarPessoal, and
        /// InovarConsulta sessions are created without roles.
        /// </summary>
        public static Dal.IdentOrmModel.ApiUserSession InitSession_InovarAlunos(int userId, string userName, string ip, bool isInovar)
        {
            return InitSession(userId, userName, ip, "InovarAlunos", isInovar);
        }
        public static Dal.IdentOrmModel.ApiUserSession InitSession_InovarConsulta(int userId, string userName, string ip)
        {
            return InitSession(userId, userName, ip, "InovarConsulta", false);
        }
        public static Dal.IdentOrmModel.ApiUserSession InitSession_InovarPessoal(int userId, string userName, string ip, bool isInovar)
        {
            return InitSession(userId, userName, ip, "InovarPessoal", isInovar);
        }

        public static Dal.IdentOrmModel.ApiUserSession InitSession(int userId, string userName, string ip, string scope, bool isInovar = false)
        {
            return CreateSession(userId, userName, ip, scope, isInovar);
        }

        public static void ClearForSessionId(int apiSessionId)
        {
            using(var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                ClearForSessionId(db, apiSessionId);
            }
        }

        /// <summary>
        /// Non-positive ids are ignored. The session row is deleted first, then the BlazorRequest
        /// rows tied to it by ApiSessionId.
        /// </summary>
        private static void ClearForSessionId(System.Data.IDbConnection db, int apiSessionId)
        {
            if (apiSessionId <= 0)
            {
                return;
            }

            db.Delete<Dal.IdentOrmModel.ApiUserSession>(x => x.Id == apiSessionId);
            db.Delete<Dal.IdentOrmModel.BlazorRequest>(x => x.ApiSessionId == apiSessionId);
        }

        /// <summary>
        /// SessionId is a GUID of its own, separate from the access and refresh tokens.
        /// </summary>
        public static Dal.IdentOrmModel.ApiUserSession CreateSession(int userId, string userName, string ip, string scope, bool isInovar = false)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                return CreateSession(db, Guid.NewGuid().ToString(), userId, userName, ip, scope, isInovar);
            }
        }

        private static Dal.IdentOrmModel.ApiUserSession CreateSession(System.Data.IDbConnection db, string sessionId, int userId, string userName, string ip, string scope, bool isInovar = false)
        {
            // Roles by case: InovarAlunos with isInovar gets the Administrador and INOVAR
            // descriptions; InovarAlunos with a positive userId gets the ASP.NET role provider's
            // roles for userName; every other case stores null, which ValidateUser later turns
            // into an empty list.
            List<string> roles = null;
            if (scope == "InovarAlunos")
            {
                if (isInovar)
                {
                    roles = new List<string> {
                        Perfis.Administrador.GetDescription(),
                        Perfis.INOVAR.GetDescription()
                    };
                }
                else if (userId > 0)
                {
                    roles = new List<string>(Roles.GetRolesForUser(userName));
                }
            }

            var token = Guid.NewGuid().ToString();
            var refreshToken = Guid.NewGuid().ToString();
            var expires = DateTime.Now.AddMinutes(TokenMinutes);
            var session = new Dal.IdentOrmModel.ApiUserSession
            {
                SessionId = sessionId,
                UserId = userId,
                UserName = userName,
                IP = ip,
                Scope = scope,
                Token = token,
                RefreshToken = refreshToken,
                ExpiresAt = expires,
                Start = DateTime.Now,
                Roles = roles
            };

            db.Save(session, userName);
            return session;
        }

        public static Token RefreshToken(string refreshTk)
        {
            if (string.IsNullOrWhiteSpace(refreshTk))
            {
                return null;
            }

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var session = db.SelectParam<Dal.IdentOrmModel.ApiUserSession>(x => x.RefreshToken == refreshTk).FirstOrDefault();
                if (session == null)
                {
                    return null;
                }

                // Example: with Start at 08:00, a refresh at 07:59 the next day succeeds, while
                // one at 08:00 the next day returns null because the test uses <=.
                if (session.Start.AddMinutes(RefreshTokenMinutes) <= DateTime.Now)
                {
                    return null;
                }

                // Both tokens are replaced, so the old access and refresh tokens stop matching any
                // row; Start is left unchanged, so the 24-hour window is not extended.
                session.Token = Guid.NewGuid().ToString();
                session.ExpiresAt = DateTime.Now.AddMinutes(TokenMinutes);
                session.RefreshToken = Guid.NewGuid().ToString();

                db.Save(session);

                return new Token
                {
                    AcessToken = session.Token,
                    RefreshToken = session.RefreshToken,
                    ExpiresAt = session.ExpiresAt
                };
            }
        }

        /// <summary>
        /// Result of request validation: the identity plus the role names used to build the
        /// principal.
        /// </summary>
        public class UserAndPerfis
        {
            public InovarAlunosIdentity User { get; set; }
            public List<string> Perfis { get; set; }
        }

        /// <summary>
        /// Token pair returned to the client, with the access token's expiry.
        /// </summary>
        public class Token
        {
            public string AcessToken { get; set; }
            public string RefreshToken { get; set; }
            public DateTime ExpiresAt { get; set; }
        }
    }
}
