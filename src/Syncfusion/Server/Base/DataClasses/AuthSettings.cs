namespace Syncfusion.Server.Base.DataClasses
{
    /// <summary>An external sign-in provider (IdP_AuthSettings row); its Settings column holds the provider settings as JSON.</summary>
    public class AuthSettings
    {
        public AuthProvider AuthProvider { get; set; }

        public AuthProviderLocation AuthProviderLocation { get; set; }

        public bool IsEnabled { get; set; }

        public OIDCAuthSettings OIDCAuthSettings { get; set; }

        public OAuthAuthSettings OAuthAuthSettings { get; set; }
    }

    public class OIDCAuthSettings
    {
        public string Authority { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>The claim type that carries the user's email.</summary>
        public string Identifier { get; set; }
    }

    /// <summary>An OAuth 2 authorization-code provider; UserInfo* name the claims of the email and names.</summary>
    public class OAuthAuthSettings
    {
        public string Identifier { get; set; }

        public string AuthorizationEndpoint { get; set; }

        public string TokenEndpoint { get; set; }

        public string UserInfoEndpoint { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>Space-separated scopes.</summary>
        public string Scopes { get; set; }

        public string UserInfoEmail { get; set; }

        public string UserInfoFirstname { get; set; }

        public string UserInfoLastname { get; set; }
    }

    public enum AuthProvider
    {
        OpenIdConnect = 1,
        OAuth = 2
    }

    public enum AuthProviderLocation
    {
        Global = 0,
        Tenant = 1
    }

    public class SAMLSettings
    {
        public bool IsEnabled { get; set; }

        public string ApplicationId { get; set; }
    }
}
