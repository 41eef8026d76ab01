// Stand-in for the Microsoft.AspNet.WebApi.Cors package (not served here): only what this project calls.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Cors;

namespace System.Web.Http.Cors
{
    /// <summary>
    /// Web API's own EnableCorsAttribute throws when origins is null or empty; here that gives an
    /// empty list, which allows no origin.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EnableCorsAttribute : Attribute
    {
        private readonly string[] _origins, _headers, _methods;

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            _origins = Split(origins);
            _headers = Split(headers);
            _methods = Split(methods);
        }

        private static string[] Split(string list)
        {
            return (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
        }

        internal bool Allows(string origin, HttpMethod method)
        {
            return (_origins.Contains("*") || _origins.Contains(origin, StringComparer.OrdinalIgnoreCase))
                && (_methods.Contains("*") || _methods.Contains(method.Method, StringComparer.OrdinalIgnoreCase));
        }

        internal void AddHeaders(HttpResponseMessage response, string origin, HttpMethod method, string requestHeaders)
        {
            response.Headers.TryAddWithoutValidation("Access-Control-Allow-Origin", _origins.Contains("*") ? "*" : origin);
            // Allow-Methods and Allow-Headers go on every allowed response here, while the Web API
            // CORS package sends them only in preflight answers.
            response.Headers.TryAddWithoutValidation("Access-Control-Allow-Methods", _methods.Contains("*") ? method.Method : string.Join(",", _methods));
            var headers = _headers.Contains("*") ? requestHeaders : string.Join(",", _headers);
            if (!string.IsNullOrEmpty(headers))
            {
                response.Headers.TryAddWithoutValidation("Access-Control-Allow-Headers", headers);
            }
        }
    }

    // Answers preflight requests and adds the CORS headers for actions or controllers carrying EnableCorsAttribute.
    internal class CorsMessageHandler : DelegatingHandler
    {
        private readonly HttpConfiguration _config;

        public CorsMessageHandler(HttpConfiguration config)
        {
            _config = config;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var origin = Header(request, "Origin");
            if (origin == null)
            {
                return await base.SendAsync(request, cancellationToken);
            }
            var requested = Header(request, "Access-Control-Request-Method");
            var preflight = request.Method == HttpMethod.Options && requested != null;
            var method = preflight ? new HttpMethod(requested) : request.Method;
            var policy = FindPolicy(request, method);
            var allowed = policy != null && policy.Allows(origin, method);
            var response = preflight && policy != null
                ? request.CreateResponse(allowed ? HttpStatusCode.OK : HttpStatusCode.BadRequest)
                : await base.SendAsync(request, cancellationToken);
            if (allowed)
            {
                policy.AddHeaders(response, origin, method, Header(request, "Access-Control-Request-Headers"));
            }
            return response;
        }

        private static string Header(HttpRequestMessage request, string name)
        {
            return request.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
        }

        private EnableCorsAttribute FindPolicy(HttpRequestMessage request, HttpMethod method)
        {
            var routeData = request.GetRouteData() ?? _config.Routes.GetRouteData(request);
            if (routeData == null)
            {
                return null;
            }
            using (var probe = new HttpRequestMessage(method, request.RequestUri))
            {
                probe.SetConfiguration(_config);
                probe.SetRouteData(routeData);
                try
                {
                    var controller = _config.Services.GetHttpControllerSelector().SelectController(probe);
                    var action = _config.Services.GetActionSelector().SelectAction(new HttpControllerContext(_config, routeData, probe) { ControllerDescriptor = controller });
                    return action.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault() ?? controller.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault();
                }
                catch (HttpResponseException)
                {
                    return null;
                }
            }
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration)
        {
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(httpConfiguration));
        }
    }
}
