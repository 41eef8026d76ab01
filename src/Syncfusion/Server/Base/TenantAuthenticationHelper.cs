/*
 * Requests a client-credentials token by posting the client id and secret to the address in
 * Resource. Any exception is logged with the resource as details and turned into an empty Token.
 * Callers therefore get no exception and must check the token themselves.
 */
using System.Collections.Generic;
using System.Reflection;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;

namespace Syncfusion.Server.Base
{
    /// <summary>Gets an access token from a tenant site's token endpoint.</summary>
    public class TenantAuthenticationHelper
    {
        public Token GenerateToken(Authentication authentication)
        {
            try
            {
                return HttpRequestHelper.RequestToken(authentication.Resource.AbsoluteUri, new Dictionary<string, string>
                {
                    { "grant_type", "client_credentials" },
                    { "client_id", authentication.ClientId.ToString() },
                    { "client_secret", authentication.ClientSecret }
                });
            }
            catch (System.Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error while getting the tenant token", ex, MethodBase.GetCurrentMethod(), authentication.Resource?.ToString());
                return new Token();
            }
        }
    }
}
