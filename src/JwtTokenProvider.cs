/*
 * Serves as the access-token format: a ticket's claims and expiry are written as a JWT through
 * JwtKeys, with the configured base URL as issuer. Reading a token rebuilds a "Bearer" identity
 * with the token's validity times. A token that fails to read gives null, which the OWIN bearer
 * handling treats as no ticket.
 */
using System.Security.Claims;
using Microsoft.Owin.Security;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.Helpers;

namespace Syncfusion.Server.IdentityProvider
{
    /// <summary>The access token format of the OAuth 2 authorization server: the ticket's claims and expiry as a signed JWT.</summary>
    public class JwtTokenProvider : ISecureDataFormat<AuthenticationTicket>
    {
        public string Protect(AuthenticationTicket data)
        {
            // A ticket without ExpiresUtc passes null as the expiry.
            return JwtKeys.Write(data.Identity.Claims, GlobalAppSettings.SystemSettings?.BaseUrl, null, data.Properties.ExpiresUtc?.UtcDateTime);
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                var token = JwtKeys.Read(protectedText);
                // IssuedUtc and ExpiresUtc come from the token's own validity window, not from any
                // stored state.
                return new AuthenticationTicket(new ClaimsIdentity(token.Claims, "Bearer"), new AuthenticationProperties { IssuedUtc = token.ValidFrom, ExpiresUtc = token.ValidTo });
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
