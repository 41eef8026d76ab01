/*
 * Starts the MVC application and, after each request is authenticated, replaces the request
 * principal with a ServerPrincipal. It looks up the signed-in name as an email among the stored
 * users. When no user matches, or the lookup fails, the principal is anonymous.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.Logger;

namespace Syncfusion.Server.IdentityProvider
{
    /// <summary>
    /// The web application: registers routes, filters, Web API and views, and installs the request principal.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            // Clearing the engines first makes the case-insensitive engine the only one that
            // resolves views.
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new CaseInsensitiveViewEngine());
            GlobalConfiguration.Configure(WebApiConfig.Register);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }

        protected void Application_PostAuthenticateRequest(object sender, EventArgs e)
        {
            var context = HttpContext.Current;
            IIdentity identity = context.User?.Identity;
            ServerPrincipal principal = null;
            // The lookup is skipped for requests that are not signed in and while the
            // configuration file does not exist yet.
            if (identity != null && identity.IsAuthenticated && GlobalAppSettings.IsConfigurationFileExists())
            {
                try
                {
                    var user = new UserManagement().FindUserByEmail(identity.Name);
                    if (user != null)
                    {
                        principal = new ServerPrincipal(identity, user.UserId, user.Email);
                    }
                }
                catch (Exception ex)
                {
                    // A failed lookup is only logged, and the request goes on with the anonymous
                    // principal.
                    LogExtension.LogError(string.Empty, "Error in finding the signed-in user " + identity.Name, ex, MethodBase.GetCurrentMethod());
                }
            }
            // Every request ends with a principal. A GenericIdentity with an empty name is not
            // authenticated, so a signed-in name with no stored user counts as anonymous, with
            // Guid.Empty as its id.
            principal = principal ?? new ServerPrincipal(new GenericIdentity(string.Empty), Guid.Empty, null);
            context.User = principal;
            // The thread principal is set as well, so code that reads Thread.CurrentPrincipal sees
            // the same user as HttpContext.User.
            Thread.CurrentPrincipal = principal;
        }
    }
}
