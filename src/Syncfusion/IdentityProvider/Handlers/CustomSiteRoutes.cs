/*
 * Decides, before normal MVC routing, whether a request must go to setup or to an error page.
 * While no configuration file exists, requests go to the ServerConfiguration Startup action. When
 * system settings cannot be loaded, or report a false status, they go to Error ConnectionError.
 * Otherwise it returns null so later routes handle the request. Paths for assets, SignalR,
 * autodiscover, startup, server configuration and dashboard registration skip every check, and
 * cached settings are reloaded whenever their stored last-modified date is newer.
 */
using Syncfusion.Server.Base;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Syncfusion.IdentityProvider.Handlers
{
    public class CustomSiteRoutes : RouteBase
    {
        public override RouteData GetRouteData(HttpContextBase httpContext)
        {
            // The URL comes from HttpContext.Current, not from the httpContext argument, so this
            // only works inside a live ASP.NET request.
            var myUrl = HttpContext.Current.Request.Url;

            // The path is lowercased and tested for substrings anywhere in it, so
            // "/Content/Styles/a.css" and "/app/startup" both skip. A null result makes the route
            // table try the next route.
            if (myUrl.AbsolutePath.ToLower().Contains("/styles/")||
                myUrl.AbsolutePath.ToLower().Contains("/scripts/")||
                myUrl.AbsolutePath.ToLower().Contains("/bundles/")||
                myUrl.AbsolutePath.ToLower().Contains("/signalr/") ||
                myUrl.AbsolutePath.ToLower().Contains("/autodiscover/") ||
                myUrl.AbsolutePath.ToLower().Contains("/startup")||
                myUrl.AbsolutePath.ToLower().Contains("/serverconfiguration") ||
                myUrl.AbsolutePath.ToLower().Contains("/dashboards/register"))
            {
                return null;
            }


            MvcRouteHandler routeHandler = new MvcRouteHandler();

            // The route template only gives the RouteData an owner; controller and action are set
            // explicitly below.
            RouteData routeData = new RouteData(new Route("{controller}/{action}", routeHandler), routeHandler);


            // Every request that survives the exclusions above is sent to setup until the
            // configuration file exists.
            if (!GlobalAppSettings.IsConfigurationFileExists())
            {
                routeData.Values["controller"] = "ServerConfiguration";
                routeData.Values.Add("action", "Startup");
                return routeData;

            }
            // if the system settings is not loaded. Then initialize the system setttings.
            if ((GlobalAppSettings.SystemSettings == null || GlobalAppSettings.SystemSettings.SqlConfiguration == null || string.IsNullOrWhiteSpace(GlobalAppSettings.SystemSettings.SqlConfiguration.ConnectionString)) && GlobalAppSettings.IsConfigurationFileExists())
            {
                // When loading fails, the route data has no controller yet, so the error route is
                // filled in here and returned.
                if (!GlobalAppSettings.InitializeTenantSystemSettings())
                {
                    routeData.Values.Add("controller", "Error");
                    routeData.Values.Add("action", "ConnectionError");
                    return routeData;
                }
            }
            else
            {
                // check system configuration status
                if (GlobalAppSettings.GetSystemSettings().Status)
                {
                    // Init System Settings, if modified
                    if (GlobalAppSettings.GetSystemSettingsLastModifiedDate() > GlobalAppSettings.SystemSettings.LastModifiedDate)
                    {
                        // The reload result is ignored here; the request still falls through to
                        // null.
                        GlobalAppSettings.InitializeTenantSystemSettings();
                    }
                }
                else
                {
                    // A false Status leads to the same error page as a failed settings load.
                    routeData.Values.Add("controller", "Error");
                    routeData.Values.Add("action", "ConnectionError");
                    return routeData;

                }
            }
            // Null in the healthy case lets the regular routes handle the request.
            return null;
        }

        /// <summary>
        /// Returns null so this route never builds outgoing URLs; link generation falls to other
        /// routes.
        /// </summary>
        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            return null;

        }
    }
}
