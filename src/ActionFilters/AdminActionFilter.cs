using Syncfusion.Server.Base;
using Syncfusion.Server.IdentityProvider.Models;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;


namespace Syncfusion.Server.IdentityProvider.ActionFilters
{
    /// <summary>
    /// AdminActionFilter class represents the Admin ActionFilter related function
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    
    public sealed class AdminActionFilter : ActionFilterAttribute
    {
        #region Public Methods

        /// <summary>
        /// OnActionExecuting Method for AdminActionFilter
        /// </summary>
        /// <param name="filterContext">filterContext</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Anonymous users go to the login page, so the admin check below only ever sees a
            // signed-in principal.
            if (!(filterContext).HttpContext.User.Identity.IsAuthenticated)
            {
                // check authenticate
                filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary {
                    {"controller", "accounts"},
                    {"action", "login"}});
            }
            else
            {
              

               //checking a login user is admin user or normal user

                if (!new GlobalAppSettings().IsAdmin(((ServerPrincipal)filterContext.HttpContext.User).UserId))
                {
                    // if user is normal user

                    filterContext.Result = new ViewResult { ViewName = "../Home/PermissionDenied" };
                }
            }
            // The base call runs even when a Result was set above. A Result set here stops the
            // action from running.
            base.OnActionExecuting(filterContext);
        }

        #endregion Public Methods
    }
}
