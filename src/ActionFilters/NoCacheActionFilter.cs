using System;
using System.Web.Mvc;

namespace Syncfusion.Server.IdentityProvider.ActionFilters
{
    /// <summary>
    /// Represents the no cache related action filter function
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class NoCacheActionFilter : OutputCacheAttribute
    {
        /// <summary>
        /// OnActionExecuting Method
        /// </summary>
        /// <param name="filterContext">filterContext</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            
            // Only forwards to OutputCacheAttribute. The cache behaviour comes from the properties
            // set where the attribute is applied.
            base.OnActionExecuting(filterContext);
        }
    }
}
