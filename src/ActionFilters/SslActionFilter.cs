/*
 * Redirects non-local plain HTTP requests to HTTPS when the system settings mark the connection as
 * secure, and otherwise lets the action run. SslRequired is overwritten from
 * GlobalAppSettings.SystemSettings on each request, so any value set on the attribute is replaced.
 * When the settings are missing, no redirect happens. The redirect keeps the requested host, path
 * and query, changes the scheme and takes the port from the configured actual base URL. Each
 * branch logs its decision.
 */
using System;
using System.Web.Mvc;
using System.Web;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.Logger;
using System.Reflection;

namespace Syncfusion.Server.IdentityProvider.ActionFilters
{
    /// <summary>
    /// SslActionFilter class represents the SSL ActionFilter related function
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class SslActionFilter : ActionFilterAttribute
    {
        /// <summary>
        /// the SSLRequired is true or false
        /// </summary>
        public bool SslRequired { get; set; }

        #region Public Methods

        /// <summary>
        /// OnActionExecuting Method for SslAction Filter
        /// </summary>
        /// <param name="filterContext">filterContext</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            HttpRequestBase r = filterContext.HttpContext.Request;

            if (GlobalAppSettings.SystemSettings != null)
            {
                SslRequired = GlobalAppSettings.SystemSettings.IsSecureConnection;
                LogExtension.LogInfo(string.Empty, "SystemSettings is not null", MethodBase.GetCurrentMethod(), " SslRequired - " + SslRequired.ToString());
            }
            else
            {
                SslRequired = false;
                LogExtension.LogInfo(string.Empty,"SystemSettings is null", MethodBase.GetCurrentMethod(), " SslRequired - " + SslRequired.ToString());
            }

            UriBuilder builder = new UriBuilder(r.Url);
            // baseUri is null only when the settings are null, and that also forces SslRequired to
            // false, so the port lookup below always has a base URL.
            var baseUri = GlobalAppSettings.SystemSettings != null ? GlobalAppSettings.SystemSettings.ActualBaseUrl : null;

            // IsLocal exempts requests from the local machine, so those are served over HTTP even
            // when SSL is required.
            if (SslRequired && !r.IsSecureConnection && !r.IsLocal)
            {
                //Using this IF block formulate an Http Request as a https request
                builder.Scheme = Uri.UriSchemeHttps;
                // A base URL with explicit port 8443 gives 8443; one with no port gives its
                // scheme's default, and 443 is used only when Port reports 0.
                builder.Port = new Uri(baseUri).Port == 0 ? 443 : new Uri(baseUri).Port;
                filterContext.Result = new RedirectResult(builder.Uri.ToString());

                LogExtension.LogInfo(string.Empty,"Ssl Connection", MethodBase.GetCurrentMethod(), " SslRequired - " + SslRequired.ToString() + " IsSecureConnection - " + r.IsSecureConnection.ToString()+ " IsLocal - "+ r.IsLocal.ToString());

                // Returning here skips the base filter and the final log, so the action never runs
                // on the HTTP request.
                return;
            }

            base.OnActionExecuting(filterContext);

            LogExtension.LogInfo(string.Empty,"OnActionExecuting", MethodBase.GetCurrentMethod()," SslRequired : " + SslRequired.ToString() + " IsSecureConnection : " + r.IsSecureConnection.ToString()+" IsLocal : "+ r.IsLocal.ToString());
        }

        #endregion Public Methods
    }
}
