// Stand-in for the Microsoft.Owin.Security.Cookies package (not served here): only what this project calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions() : base("Cookies")
        {
            ExpireTimeSpan = TimeSpan.FromDays(14);
        }

        // Default ".AspNet." + AuthenticationType.
        public string CookieName { get; set; }

        // Kept as set; this passive cookie does not redirect to them.
        public PathString LoginPath { get; set; }

        public PathString LogoutPath { get; set; }

        public TimeSpan ExpireTimeSpan { get; set; }

        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }
    }

    public class CookieAuthenticationMiddleware : AuthenticationMiddleware<CookieAuthenticationOptions>
    {
        public CookieAuthenticationMiddleware(OwinMiddleware next, CookieAuthenticationOptions options) : base(next, options)
        {
            Options.CookieName = Options.CookieName ?? ".AspNet." + Options.AuthenticationType;
            Options.TicketDataFormat = Options.TicketDataFormat ?? new TicketDataFormat("Cookies." + Options.AuthenticationType);
        }

        protected override AuthenticationHandler<CookieAuthenticationOptions> CreateHandler() => new CookieAuthenticationHandler();
    }

    // The cookie holds the protected ticket: the identity's claims and the sign-in's properties.
    internal class CookieAuthenticationHandler : AuthenticationHandler<CookieAuthenticationOptions>
    {
        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            string cookie = Request.Cookies[Options.CookieName];
            AuthenticationTicket ticket = string.IsNullOrEmpty(cookie) ? null : Options.TicketDataFormat.Unprotect(cookie);
            // The cookie is read and checked for expiry but never reissued, while Katana's cookie
            // middleware by default (SlidingExpiration) renews it once more than half its lifetime
            // has passed.
            return Task.FromResult(ticket?.Properties.ExpiresUtc < DateTimeOffset.UtcNow ? null : ticket);
        }

        protected override Task ApplyResponseGrantAsync()
        {
            var cookieOptions = new CookieOptions { Path = Request.PathBase.HasValue ? Request.PathBase.Value : "/", HttpOnly = true, Secure = Request.IsSecure };
            AuthenticationResponseGrant signIn = Helper.LookupSignIn(Options.AuthenticationType);
            if (signIn != null)
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Issue and expiry times set by the caller are overwritten here with now and now
                // plus ExpireTimeSpan, whereas Katana keeps caller-set values and fills in only
                // the missing ones.
                var properties = new AuthenticationProperties(new Dictionary<string, string>(signIn.Properties.Dictionary)) { IssuedUtc = now, ExpiresUtc = now.Add(Options.ExpireTimeSpan) };
                if (properties.IsPersistent)
                {
                    cookieOptions.Expires = properties.ExpiresUtc.Value.UtcDateTime;
                }
                Response.Cookies.Append(Options.CookieName, Options.TicketDataFormat.Protect(new AuthenticationTicket(signIn.Identity, properties)), cookieOptions);
            }
            else if (Helper.LookupSignOut(Options.AuthenticationType, Options.AuthenticationMode) != null)
            {
                Response.Cookies.Delete(Options.CookieName, cookieOptions);
            }
            return Task.FromResult(0);
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(typeof(CookieAuthenticationMiddleware), options);
        }
    }
}
