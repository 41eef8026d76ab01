/*
 * Client-credential settings for requesting a token, and the OAuth 2 token response whose property
 * names follow its JSON field names.
 */
using System;

namespace Syncfusion.Server.Base.DataClasses
{
    public enum TokenAuthenticationTypes
    {
        ClientCredentials
    }

    public class Authentication
    {
        public TokenAuthenticationTypes AuthenticationType { get; set; }

        public Guid ClientId { get; set; }

        public string ClientSecret { get; set; }

        public Uri Resource { get; set; }
    }

    /// <summary>An OAuth 2 token response (JSON names access_token, token_type, expires_in).</summary>
    public class Token
    {
        /// <summary>
        /// ApiRequestClient prefixes this with "Bearer " on each request.
        /// </summary>
        public string Access_token { get; set; }

        public string token_type { get; set; }

        /// <summary>
        /// The token lifetime in seconds, as the OAuth 2 response gives it.
        /// </summary>
        public long expires_in { get; set; }
    }
}
