/*
 * Lets only authenticated admin users reach a decorated action or controller. Unauthenticated
 * requests are redirected to the accounts login route, and authenticated users who are not admins
 * get the PermissionDenied view. Before these checks, it reads the optional clientId and
 * applicationId route values.
 */
using Syncfusion.Server.Base;
using Syncfusion.Server.IdentityProvider.Models;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;


namespace Syncfusion.Server.IdentityProvider.ActionFilters
{
    /// <summary>
    /// AppAdminActionFilter class represents the Application Admin ActionFilter related function
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class AppAdminActionFilter : ActionFilterAttribute
    {
        #region Public Methods

        /// <summary>
        /// OnActionExecuting Method for AppAdminActionFilter
        /// </summary>
        /// <param name="filterContext">filterContext</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // The cast runs before the authentication check, so the current user must be a
            // ServerPrincipal even on unauthenticated requests.
            var userId = ((ServerPrincipal)(filterContext).HttpContext.User).UserId;
            var clientId = new Guid();
            int applicationId = 0;
            if (((filterContext).RouteData.Values["clientId"]) == null)
            {
                clientId = Guid.Empty;
            }
            else
            {
                // If TryParse fails, clientId becomes Guid.Empty, the same as when the route value
                // is missing.
                Guid.TryParse(((filterContext).RouteData.Values["clientId"]).ToString(), out clientId);
            }
            if (((filterContext).RouteData.Values["applicationId"]) != null)
            {
                // Convert.ToInt32 throws on a non-numeric route value; if the value is absent,
                // applicationId stays 0.
                applicationId = Convert.ToInt32((filterContext).RouteData.Values["applicationId"]);
            }
            if (!(filterContext).HttpContext.User.Identity.IsAuthenticated)
            {
                // check authenticate
                filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary {
                    {"controller", "accounts"},
                    {"action", "login"}});
            }
            else if (!new GlobalAppSettings().IsAdmin(userId))
            {
                // if user is not an admin
                filterContext.Result = new ViewResult { ViewName = "../Home/PermissionDenied" };
            }
            // The base filter is called whether or not a result was set above.
            base.OnActionExecuting(filterContext);
        }

        #endregion Public Methods
    }
}
