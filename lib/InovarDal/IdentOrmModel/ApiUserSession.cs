/*
 * Holds an API user's session: its id, user, client IP, scope, access and refresh tokens, start
 * and expiry times, and role names.
 */
using System;
using System.Collections.Generic;

namespace InovarDal.IdentOrmModel
{
    public class ApiUserSession
    {
        public int Id { get; set; }
        public string SessionId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string IP { get; set; }
        public string Scope { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime Start { get; set; }
        public List<string> Roles { get; set; }
    }
}
