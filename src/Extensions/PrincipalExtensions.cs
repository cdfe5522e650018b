/*
 * Extension that gathers the role claim values from every identity attached to a ClaimsPrincipal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace galnevex.API.Extensions
{
    public static class PrincipalExtensions
    {
        public static IEnumerable<string> GetRoles(this ClaimsPrincipal principal)
        {
            // Each identity is filtered by its own RoleClaimType, so identities that use different
            // role claim types all contribute their roles.
            return principal.Identities
                .SelectMany(i => i.Claims.Where(c => c.Type == i.RoleClaimType).Select(c => c.Value).ToList());
        }
    }
}
