/*
 * Reads an Azure AD directory through its Graph API. Each public method hands Query a Graph path
 * and a callback that turns the HTTP status and body into an AdResponse. Query requests a
 * client-credentials token from the tenant's token endpoint and calls the Graph URL with it as a
 * bearer token. Any exception, whether from the token request, the call or the callback, is logged
 * with the instance's log context and returned as a failed response that carries the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;

namespace Syncfusion.Server.Base.ActiveDirectory
{
    public interface ISecurityFunctions
    {
        AdResponse TestAzureConnection(string tenantName, string clientId, string clientKey, string resource, string authenticationEndpoint, string apiVersion);

        AdResponse FindSpecificAzureUserDetailByGuid(Guid objectId, string tenantName, string clientId, string clientKey, string resource, string authenticationEndpoint, string apiVersion);
    }

    /// <summary>Reads the Azure AD directory through its Graph API with a client-credentials token.</summary>
    public class SecurityFunctions : ISecurityFunctions
    {
        /// <summary>
        /// Passed as the context of every error logged by this instance.
        /// </summary>
        private readonly string _logContext;

        public SecurityFunctions(string logContext)
        {
            _logContext = logContext;
        }

        public AdResponse TestAzureConnection(string tenantName, string clientId, string clientKey, string resource, string authenticationEndpoint, string apiVersion)
        {
            // "$top=1" asks for at most one user, so the test reads little. Any status other than
            // OK gives Status false with the response body as Message.
            return Query(tenantName, clientId, clientKey, resource, authenticationEndpoint, "/users?api-version=" + apiVersion + "&$top=1", (status, text) =>
                new AdResponse { Status = status == HttpStatusCode.OK, Message = status == HttpStatusCode.OK ? "Success" : text });
        }

        /// <summary>Status true with the user; Status true with an empty Users when the directory has no such
        /// user (so callers delete it); Status false with the error text as Data when the directory fails.</summary>
        public AdResponse FindSpecificAzureUserDetailByGuid(Guid objectId, string tenantName, string clientId, string clientKey, string resource, string authenticationEndpoint, string apiVersion)
        {
            return Query(tenantName, clientId, clientKey, resource, authenticationEndpoint, "/users/" + objectId + "?api-version=" + apiVersion, (status, text) =>
            {
                if (status == HttpStatusCode.NotFound)
                {
                    return new AdResponse { Status = true, Data = new Users(), Message = "User not found" };
                }
                if (status != HttpStatusCode.OK)
                {
                    return new AdResponse { Status = false, Data = text, Message = text };
                }
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    // The body is read through the data contracts. EmailId prefers
                    // userPrincipalName and falls back to mail when it is blank: an empty
                    // principal name with mail "a@x" gives "a@x".
                    var user = (AzureADUser)new DataContractJsonSerializer(typeof(AzureADUser)).ReadObject(stream);
                    return new AdResponse
                    {
                        Status = true,
                        Message = "Success",
                        Data = new Users
                        {
                            UserId = user.UserId,
                            EmailId = string.IsNullOrWhiteSpace(user.userPrincipalName) ? user.mail : user.userPrincipalName,
                            FirstName = user.givenName,
                            LastName = user.surname,
                            DisplayName = user.displayName
                        }
                    };
                }
            });
        }

        private AdResponse Query(string tenantName, string clientId, string clientKey, string resource, string authenticationEndpoint, string graphPath, Func<HttpStatusCode, string, AdResponse> read)
        {
            try
            {
                // The token address is the authentication endpoint without its trailing slash,
                // then the tenant, then "/oauth2/token". Endpoint "E/" and tenant "T" give
                // "E/T/oauth2/token".
                var token = HttpRequestHelper.RequestToken(authenticationEndpoint.TrimEnd('/') + "/" + tenantName + "/oauth2/token", new Dictionary<string, string>
                {
                    { "grant_type", "client_credentials" },
                    { "client_id", clientId },
                    { "client_secret", clientKey },
                    { "resource", resource }
                });
                // Without a token, the Graph call is never made, and the result is Status false
                // with empty Data.
                if (string.IsNullOrEmpty(token.Access_token))
                {
                    return new AdResponse { Status = false, Data = string.Empty, Message = "Unable to get an access token from Azure Active Directory." };
                }
                // The Graph address is the resource without its trailing slash, "/", the tenant
                // and then the path. Resource "R", tenant "T" and path "/users/<id>?api-version=V"
                // give "R/T/users/<id>?api-version=V". The status and body text go to the
                // callback.
                var status = HttpRequestHelper.Send(resource.TrimEnd('/') + "/" + tenantName + graphPath, "GET", "Bearer " + token.Access_token, null, null, out var text);
                return read(status, text);
            }
            catch (Exception ex)
            {
                // The Graph path is logged with the error to show which call failed.
                LogExtension.LogError(_logContext, "Error while reading Azure Active Directory", ex, MethodBase.GetCurrentMethod(), graphPath);
                return new AdResponse { Status = false, Data = ex.Message, Message = ex.Message };
            }
        }
    }
}
