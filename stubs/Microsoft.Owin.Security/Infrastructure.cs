// Stand-in for the Microsoft.Owin.Security package (not served here), namespace Microsoft.Owin.Security.Infrastructure: only what this project calls.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Web;
using System.Web.Configuration;

namespace Microsoft.Owin.Security.Infrastructure
{
    // Creates one handler per request; the handler may answer the request (InvokeAsync) or let it go on.
    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
            Options = options;
        }

        public TOptions Options { get; set; }

        public override async Task Invoke(IOwinContext context)
        {
            AuthenticationHandler<TOptions> handler = CreateHandler();
            handler.Initialize(Options, context);
            // Katana's middleware hooks the response side to the sending of headers and tears the
            // handler down after Next returns. Here Invoke does neither, so grant and challenge
            // run only when ApplyResponseAsync is called on the source registered in
            // BaseInitialize.
            if (!await handler.InvokeAsync())
            {
                await Next.Invoke(context);
            }
        }

        protected abstract AuthenticationHandler<TOptions> CreateHandler();
    }

    // Request side: InvokeAsync (endpoints), AuthenticateCoreAsync (read the ticket, once per request, on demand).
    // Response side, once after the application ran (or after an endpoint answered): ApplyResponseGrantAsync
    // (sign-in / sign-out, see Helper.LookupSignIn / LookupSignOut), then ApplyResponseChallengeAsync (Helper.LookupChallenge).
    public abstract class AuthenticationHandler : IAuthenticationSource
    {
        private Task<AuthenticationTicket> _authenticate;
        private AuthenticationOptions _baseOptions;

        protected IOwinContext Context { get; private set; }

        protected IOwinRequest Request => Context.Request;

        protected IOwinResponse Response => Context.Response;

        protected SecurityHelper Helper { get; private set; }

        AuthenticationDescription IAuthenticationSource.Description => _baseOptions.Description;

        internal void BaseInitialize(AuthenticationOptions options, IOwinContext context)
        {
            _baseOptions = options;
            Context = context;
            Helper = new SecurityHelper(context);
            AuthenticationManager.Sources(context).Add(this);
        }

        public Task<AuthenticationTicket> AuthenticateAsync() => _authenticate ?? (_authenticate = AuthenticateCoreAsync());

        protected abstract Task<AuthenticationTicket> AuthenticateCoreAsync();

        // True when the handler answered the request itself.
        public virtual Task<bool> InvokeAsync() => Task.FromResult(false);

        protected virtual Task ApplyResponseGrantAsync() => Task.FromResult(0);

        protected virtual Task ApplyResponseChallengeAsync() => Task.FromResult(0);

        async Task<AuthenticateResult> IAuthenticationSource.AuthenticateResultAsync()
        {
            AuthenticationTicket ticket = await AuthenticateAsync().ConfigureAwait(false);
            return ticket?.Identity == null ? null : new AuthenticateResult(ticket.Identity, ticket.Properties);
        }

        async Task IAuthenticationSource.ApplyResponseAsync()
        {
            await ApplyResponseGrantAsync();
            await ApplyResponseChallengeAsync();
        }
    }

    public abstract class AuthenticationHandler<TOptions> : AuthenticationHandler where TOptions : AuthenticationOptions
    {
        protected TOptions Options { get; private set; }

        internal void Initialize(TOptions options, IOwinContext context)
        {
            Options = options;
            BaseInitialize(options, context);
        }
    }

    public class SecurityHelper
    {
        private static readonly Lazy<bool> FormsEnabled = new Lazy<bool>(() =>
            ((AuthenticationSection)WebConfigurationManager.GetSection("system.web/authentication")).Mode == System.Web.Configuration.AuthenticationMode.Forms);

        private readonly IOwinContext _context;

        public SecurityHelper(IOwinContext context)
        {
            _context = context;
        }

        // The pending challenge if it names this type; a 401 without named types goes to Active middleware only,
        // and not when forms authentication will turn it into its login redirect (it runs first under IIS too).
        public AuthenticationResponseChallenge LookupChallenge(string authenticationType, AuthenticationMode authenticationMode)
        {
            AuthenticationResponseChallenge challenge = _context.Authentication.AuthenticationResponseChallenge;
            if (challenge == null || challenge.AuthenticationTypes.Length == 0)
            {
                var http = _context.Get<HttpContextBase>(typeof(HttpContextBase).FullName);
                // Katana's helper does not look at System.Web forms authentication. This one reads
                // the forms mode from web.config and takes the HttpContextBase from the OWIN
                // environment before it decides.
                bool formsRedirects = FormsEnabled.Value && !http.Response.SuppressFormsAuthenticationRedirect;
                return authenticationMode == AuthenticationMode.Active && !formsRedirects ? challenge ?? new AuthenticationResponseChallenge(null, null) : null;
            }
            return challenge.AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal) ? challenge : null;
        }

        // The pending sign-in of an identity of this type (with the sign-in's properties), or null.
        public AuthenticationResponseGrant LookupSignIn(string authenticationType)
        {
            AuthenticationResponseGrant grant = _context.Authentication.AuthenticationResponseGrant;
            ClaimsIdentity identity = grant?.Identities.FirstOrDefault(i => string.Equals(i.AuthenticationType, authenticationType, StringComparison.Ordinal));
            return identity == null ? null : new AuthenticationResponseGrant(new[] { identity }, grant.Properties);
        }

        public AuthenticationResponseRevoke LookupSignOut(string authenticationType, AuthenticationMode authenticationMode)
        {
            AuthenticationResponseRevoke revoke = _context.Authentication.AuthenticationResponseRevoke;
            if (revoke == null || revoke.AuthenticationTypes.Length == 0)
            {
                return authenticationMode == AuthenticationMode.Active ? revoke : null;
            }
            return revoke.AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal) ? revoke : null;
        }
    }

    public class AuthenticationTokenProvider
    {
        public Action<AuthenticationTokenCreateContext> OnCreate { get; set; }

        public Action<AuthenticationTokenReceiveContext> OnReceive { get; set; }

        public virtual void Create(AuthenticationTokenCreateContext context) => OnCreate?.Invoke(context);

        public virtual void Receive(AuthenticationTokenReceiveContext context) => OnReceive?.Invoke(context);
    }

    public class AuthenticationTokenCreateContext
    {
        private readonly ISecureDataFormat<AuthenticationTicket> _format;

        public AuthenticationTokenCreateContext(IOwinContext context, ISecureDataFormat<AuthenticationTicket> format, AuthenticationTicket ticket)
        {
            OwinContext = context;
            _format = format;
            Ticket = ticket;
        }

        public IOwinContext OwinContext { get; }

        public AuthenticationTicket Ticket { get; }

        public string Token { get; private set; }

        public void SetToken(string tokenValue) => Token = tokenValue;

        public string SerializeTicket() => _format.Protect(Ticket);
    }

    public class AuthenticationTokenReceiveContext
    {
        private readonly ISecureDataFormat<AuthenticationTicket> _format;

        public AuthenticationTokenReceiveContext(IOwinContext context, ISecureDataFormat<AuthenticationTicket> format, string token)
        {
            OwinContext = context;
            _format = format;
            Token = token;
        }

        public IOwinContext OwinContext { get; }

        public string Token { get; }

        public AuthenticationTicket Ticket { get; private set; }

        public void DeserializeTicket(string protectedData) => Ticket = _format.Unprotect(protectedData);
    }
}
