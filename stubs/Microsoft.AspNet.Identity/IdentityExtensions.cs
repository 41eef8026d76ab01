// Stand-in for the Microsoft.AspNet.Identity.Core package (not served here): only what this project calls.
using System.Security.Claims;
using System.Security.Principal;

namespace Microsoft.AspNet.Identity
{
    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";
        public const string ExternalCookie = "ExternalCookie";
    }

    public static class IdentityExtensions
    {
        public static string GetUserName(this IIdentity identity)
        {
            return identity is ClaimsIdentity claims ? claims.FindFirst(claims.NameClaimType)?.Value ?? claims.Name : identity.Name;
        }
    }
}
