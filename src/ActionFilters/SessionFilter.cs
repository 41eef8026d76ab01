using Syncfusion.Server.IdentityProvider.Models;
using System;
using System.Web;
using System.Web.Mvc;


namespace Syncfusion.Server.IdentityProvider.ActionFilters
{

    /// <summary>
    /// Represents the Session related action filter function
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class SessionFilter : ActionFilterAttribute
    {
        /// <summary>
        /// OnActionExecuting Method
        /// </summary>
        /// <param name="filterContext">filterContext</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            //If the user is authenticate and session value is null get the session details by using this OnActionExecuting method
            if (HttpContext.Current !=null && HttpContext.Current.User !=null && HttpContext.Current.User.Identity !=null && HttpContext.Current.User.Identity.IsAuthenticated)
            {
                // Both session values are rebuilt when either one is missing. No Result is ever
                // set, so the action always runs.
                if (HttpContext.Current.Session["displayname"] == null || HttpContext.Current.Session["emailaddress"] == null)
                {
                    AccountModel account = new AccountModel();
                    account.UpdateSession(null);
                }
            }
        }
    }
}
