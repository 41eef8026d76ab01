// Stand-in for the ADAL 2 package Microsoft.IdentityModel.Clients.ActiveDirectory (not served here): only what this project calls.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class TokenCache
    {
    }

    public sealed class ClientCredential
    {
        public ClientCredential(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; }

        internal string ClientSecret { get; }
    }

    public sealed class AuthenticationResult
    {
        internal AuthenticationResult(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }

    public class AdalException : Exception
    {
        public AdalException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public sealed class AuthenticationContext
    {
        private readonly string _authority;

        public AuthenticationContext(string authority, TokenCache tokenCache)
        {
            // The token cache argument is dropped and the authority is not validated, so each
            // AcquireToken call posts a fresh request to {authority}/oauth2/token; ADAL instead
            // checks the given cache first and returns a cached token that has not expired.
            _authority = authority;
        }

        // Client credentials grant against {authority}/oauth2/token, synchronous as in ADAL 2.
        public AuthenticationResult AcquireToken(string resource, ClientCredential clientCredential)
        {
            try
            {
                using (var client = new WebClient())
                {
                    var form = new NameValueCollection
                    {
                        { "grant_type", "client_credentials" },
                        { "client_id", clientCredential.ClientId },
                        { "client_secret", clientCredential.ClientSecret },
                        { "resource", resource }
                    };
                    var json = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(_authority.TrimEnd('/') + "/oauth2/token", form)));
                    var token = (string)json["access_token"];
                    if (string.IsNullOrEmpty(token))
                    {
                        throw new AdalException((string)json["error_description"] ?? "The token response holds no access_token.");
                    }
                    return new AuthenticationResult(token);
                }
            }
            catch (WebException ex)
            {
                var error = ParseError(ex.Response);
                throw new AdalException((string)error?["error_description"] ?? ex.Message, ex);
            }
            catch (Exception ex) when (!(ex is AdalException))
            {
                throw new AdalException(ex.Message, ex);
            }
        }

        private static JObject ParseError(WebResponse response)
        {
            if (response == null)
            {
                return null;
            }
            try
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
