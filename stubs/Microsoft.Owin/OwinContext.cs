// Stand-in for the Microsoft.Owin package (not served here): only what this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }

        IAuthenticationManager Authentication { get; }

        T Get<T>(string key);

        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        string Method { get; }

        string Scheme { get; }

        bool IsSecure { get; }

        HostString Host { get; }

        PathString PathBase { get; }

        PathString Path { get; }

        Uri Uri { get; }

        NameValueCollection Query { get; }

        NameValueCollection Headers { get; }

        RequestCookieCollection Cookies { get; }

        string ContentType { get; }

        Task<NameValueCollection> ReadFormAsync();
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }

        string ContentType { get; set; }

        ResponseCookieCollection Cookies { get; }

        void AppendHeader(string name, string value);

        void Redirect(string location);

        void Write(string text);
    }

    // One per request, kept in HttpContext.Items; the environment also holds the HttpContextBase under its type's full name.
    public class OwinContext : IOwinContext
    {
        private const string ItemKey = "owin.Context";

        private OwinContext(HttpContextBase httpContext)
        {
            Environment = new Dictionary<string, object>(StringComparer.Ordinal) { { typeof(HttpContextBase).FullName, httpContext } };
            Request = new OwinRequest(httpContext.Request);
            Response = new OwinResponse(httpContext.Response);
            Authentication = new AuthenticationManager(this);
        }

        public IOwinRequest Request { get; }

        public IOwinResponse Response { get; }

        public IAuthenticationManager Authentication { get; }

        private IDictionary<string, object> Environment { get; }

        public T Get<T>(string key) => Environment.TryGetValue(key, out object value) && value is T typed ? typed : default(T);

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }

        public static OwinContext For(HttpContextBase httpContext)
        {
            OwinContext context = Find(httpContext.Items);
            if (context == null)
            {
                context = new OwinContext(httpContext);
                httpContext.Items[ItemKey] = context;
            }
            return context;
        }

        internal static OwinContext Find(IDictionary items) => items[ItemKey] as OwinContext;
    }

    internal class OwinRequest : IOwinRequest
    {
        private readonly HttpRequestBase _request;

        public OwinRequest(HttpRequestBase request)
        {
            _request = request;
        }

        public string Method => _request.HttpMethod;

        public string Scheme => _request.Url.Scheme;

        public bool IsSecure => _request.IsSecureConnection;

        public HostString Host => new HostString(_request.Url.Authority);

        public PathString PathBase => new PathString(_request.ApplicationPath.TrimEnd('/'));

        public PathString Path => new PathString(_request.Path.Substring(_request.ApplicationPath.TrimEnd('/').Length));

        public Uri Uri => _request.Url;

        public NameValueCollection Query => _request.Unvalidated.QueryString;

        public NameValueCollection Headers => _request.Unvalidated.Headers;

        public RequestCookieCollection Cookies => new RequestCookieCollection(_request.Unvalidated.Cookies);

        public string ContentType => _request.ContentType;

        public Task<NameValueCollection> ReadFormAsync() => Task.FromResult(_request.Unvalidated.Form);
    }

    internal class OwinResponse : IOwinResponse
    {
        private readonly HttpResponseBase _response;

        public OwinResponse(HttpResponseBase response)
        {
            _response = response;
            Cookies = new ResponseCookieCollection(response.Cookies);
        }

        public int StatusCode
        {
            get => _response.StatusCode;
            set => _response.StatusCode = value;
        }

        public string ContentType
        {
            get => _response.ContentType;
            set => _response.ContentType = value;
        }

        public ResponseCookieCollection Cookies { get; }

        public void AppendHeader(string name, string value) => _response.AppendHeader(name, value);

        // Replaces whatever the application wrote so far with a redirect.
        public void Redirect(string location)
        {
            _response.ClearContent();
            _response.StatusCode = 302;
            _response.RedirectLocation = location;
        }

        public void Write(string text) => _response.Write(text);
    }

    public class RequestCookieCollection
    {
        private readonly HttpCookieCollection _cookies;

        public RequestCookieCollection(HttpCookieCollection cookies)
        {
            _cookies = cookies;
        }

        public string this[string key] => _cookies[key]?.Value;
    }

    public class CookieOptions
    {
        public string Domain { get; set; }

        public string Path { get; set; }

        public DateTime? Expires { get; set; }

        public bool Secure { get; set; }

        public bool HttpOnly { get; set; }
    }

    public class ResponseCookieCollection
    {
        private readonly HttpCookieCollection _cookies;

        public ResponseCookieCollection(HttpCookieCollection cookies)
        {
            _cookies = cookies;
        }

        public void Append(string key, string value, CookieOptions options)
        {
            var cookie = new HttpCookie(key, value) { Path = options.Path ?? "/", Secure = options.Secure, HttpOnly = options.HttpOnly };
            if (options.Domain != null)
            {
                cookie.Domain = options.Domain;
            }
            if (options.Expires.HasValue)
            {
                cookie.Expires = options.Expires.Value;
            }
            _cookies.Set(cookie);
        }

        public void Delete(string key, CookieOptions options)
        {
            Append(key, string.Empty, new CookieOptions { Domain = options.Domain, Path = options.Path, Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
        }
    }
}
