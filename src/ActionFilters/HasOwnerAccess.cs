using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.IdentityProvider.Models;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Syncfusion.Server.IdentityProvider.ActionFilters
{
    /// <summary>
    /// Represents the HasOwner related action filter function
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class HasOwnerAccess : ActionFilterAttribute
    {
        /// <summary>
        /// Gets or sets the TenantInfoId.
        /// </summary>
        public string TenantInfoId { get; set; }

        /// <summary>
        /// OnActionExecuting Method
        /// </summary>
        /// <param name="filterContext">filterContext</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if ((filterContext).HttpContext.User.Identity.IsAuthenticated)
            {
                Guid userId = ((ServerPrincipal)(filterContext).HttpContext.User).UserId;
                // The tenant id is read from the "Id" route value, not from the TenantInfoId
                // property.
                var tenantInfoId = (filterContext).HttpContext.Request.RequestContext.RouteData.Values["Id"];
                //If the tenantInfo is not owned by the user return view access is denied
                if (tenantInfoId != null && Guid.TryParse(tenantInfoId.ToString(), out Guid tenantId))
                {
                    var tenantInfo = new TenantInformationManagement().GetTenantDetails(tenantId);
                    // Access is denied unless the tenant exists, has an owner, is owned by the
                    // current user, and has TenantTypeId 3 or 4.
                    if (tenantInfo == null || tenantInfo.User == null || (userId != tenantInfo.User.UserId) || (tenantInfo.TenantTypeId != 3 && tenantInfo.TenantTypeId != 4))
                    {
                       
                        // A view without a layout is used, so the page can render on its own.
                        filterContext.Result = new ViewResult { ViewName = "../Error/AccessDeniedWithoutLayout" };
                    }
                }
                else
                {
                    //if the tenant information id is null, empty or not an id display the Error 404 page
                    filterContext.Result = new ViewResult { ViewName = "../Error/HttpError404" };
                }
            }
            else
            {
                
                // Anonymous users are redirected before any tenant lookup takes place.
                filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary {
                    {"controller", "accounts"},
                    {"action", "login"}});
            }
            // Setting Result above is enough to stop the action; the base call does not undo it.
            base.OnActionExecuting(filterContext);
        }
    }
}
