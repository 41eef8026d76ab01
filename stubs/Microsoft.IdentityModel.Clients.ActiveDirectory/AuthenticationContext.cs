// Stand-in for the ADAL 2 package Microsoft.IdentityModel.Clients.ActiveDirectory (not served here): only what this project calls.
using System;
using System.Collections.Concurrent;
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
        internal readonly ConcurrentDictionary<string, AuthenticationResult> Results = new();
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
        internal AuthenticationResult(string accessTokenType, string accessToken, DateTimeOffset expiresOn)
        {
            AccessTokenType = accessTokenType;
            AccessToken = accessToken;
            ExpiresOn = expiresOn;
        }

        public string AccessTokenType { get; }

        public string AccessToken { get; }

        public DateTimeOffset ExpiresOn { get; }
    }

    public class AdalException : Exception
    {
        public AdalException(string errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }

    public sealed class AuthenticationContext
    {
        private readonly TokenCache _tokenCache;

        public AuthenticationContext(string authority, TokenCache tokenCache)
        {
            Authority = authority;
            _tokenCache = tokenCache;
        }

        public string Authority { get; }

        // Client credentials grant against {authority}/oauth2/token, synchronous as in ADAL 2.
        public AuthenticationResult AcquireToken(string resource, ClientCredential clientCredential)
        {
            var key = resource + "|" + clientCredential.ClientId;
            if (_tokenCache != null && _tokenCache.Results.TryGetValue(key, out var cached) && cached.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(5))
            {
                return cached;
            }
            AuthenticationResult result;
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
                    var json = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(Authority.TrimEnd('/') + "/oauth2/token", form)));
                    var token = (string)json["access_token"];
                    if (string.IsNullOrEmpty(token))
                    {
                        throw new AdalException((string)json["error"] ?? "failed_to_acquire_token", (string)json["error_description"] ?? "The token response holds no access_token.");
                    }
                    result = new AuthenticationResult((string)json["token_type"] ?? "Bearer", token, DateTimeOffset.UtcNow.AddSeconds((double?)json["expires_in"] ?? 3600));
                }
            }
            catch (WebException ex)
            {
                var error = ParseError(ex.Response);
                throw new AdalException((string)error?["error"] ?? "failed_to_acquire_token", (string)error?["error_description"] ?? ex.Message, ex);
            }
            catch (Exception ex) when (!(ex is AdalException))
            {
                throw new AdalException("failed_to_acquire_token", ex.Message, ex);
            }
            if (_tokenCache != null)
            {
                _tokenCache.Results[key] = result;
            }
            return result;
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
