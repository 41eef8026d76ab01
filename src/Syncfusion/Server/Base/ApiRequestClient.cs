/*
 * Sends one request to a tenant API address through HttpRequestHelper, with the token as a Bearer
 * credential, and reports whether the status was 2xx along with the response text.
 */
using System.Net;
using System.Net.Http;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    /// <summary>Calls a tenant site's API with a bearer token and a JSON body.</summary>
    public class ApiRequestClient
    {
        private readonly string _endpoint;

        public ApiRequestClient(string endpoint)
        {
            _endpoint = endpoint;
        }

        public ApiResponse ApiRequestExecuter(Token token, string endpoint, HttpMethod method, string jsonData)
        {
            // A null endpoint argument falls back to the constructor's endpoint, and GET requests
            // send no body.
            var status = HttpRequestHelper.Send(endpoint ?? _endpoint, method.Method, "Bearer " + token.Access_token, "application/json", method == HttpMethod.Get ? null : jsonData, out var text);
            // Only statuses from 200 to 299 count as success.
            return new ApiResponse { ApiStatus = (int)status >= 200 && (int)status < 300, Data = text };
        }
    }
}
