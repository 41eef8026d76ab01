/*
 * Makes blocking HTTP requests with HttpWebRequest and returns the status code with the full
 * response text, including for error statuses. RequestToken builds a form-encoded body, posts it
 * through Send, and parses a JSON token only from a 200 response.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    /// <summary>Plain synchronous HTTP calls to other servers.</summary>
    internal static class HttpRequestHelper
    {
        internal static HttpStatusCode Send(string url, string method, string authorization, string contentType, string body, out string responseText)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            if (!string.IsNullOrEmpty(authorization))
            {
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            }
            // A null body sends no content and no Content-Type; an empty string still sends a
            // zero-length body.
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType;
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            // Only WebExceptions that carry an HTTP response become a result; DNS, connection and
            // timeout failures still throw to the caller.
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // Error statuses such as 401 or 500 are returned like success, with the server's
                // error body in responseText.
                response = (HttpWebResponse)ex.Response;
            }
            // Disposing the response also closes its stream and frees the connection.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                responseText = reader.ReadToEnd();
                return response.StatusCode;
            }
        }

        /// <summary>OAuth 2 token request with a form body; the token's Access_token is null when refused.</summary>
        internal static Token RequestToken(string tokenUrl, IDictionary<string, string> form)
        {
            // Each key and value is percent-encoded; for example, grant_type=client_credentials
            // and scope="a b" give "grant_type=client_credentials&scope=a%20b".
            var body = string.Join("&", form.Select(p => Escape(p.Key) + "=" + Escape(p.Value)));
            var status = Send(tokenUrl, "POST", null, "application/x-www-form-urlencoded", body, out var text);
            // A non-200 status, or a body that deserializes to null, yields an empty Token whose
            // Access_token is null; malformed JSON throws.
            return status == HttpStatusCode.OK ? JsonConvert.DeserializeObject<Token>(text) ?? new Token() : new Token();
        }

        /// <summary>
        /// Null becomes an empty string, so a null value posts as "key=".
        /// </summary>
        private static string Escape(string value) => System.Uri.EscapeDataString(value ?? string.Empty);
    }
}
