using System.Web.Mvc;
using System.Web;

namespace Syncfusion.Server.IdentityProvider.ActionFilters
{
    /// <summary>
    /// AntiForgeryTokenFilter Class represents the AntiForgeryToken related action filter function
    /// </summary>
    public sealed class AntiForgeryTokenFilter : FilterAttribute, IExceptionFilter
    {
        #region Public Methods

        /// <summary>
        /// OnException Method for AntiForgeryTokenFilter
        /// </summary>
        /// <param name="filterContext">filterContext</param>
        public void OnException(ExceptionContext filterContext)
        {
            // This is an exact type match, so subclasses of HttpAntiForgeryException are not
            // handled here. Any other exception is left for later filters.
            if (filterContext.Exception.GetType() == typeof(HttpAntiForgeryException))
            {
                // The view path is relative to the current controller's view folder.
                filterContext.Result = new ViewResult { ViewName = "../Error/OAuthAccessDenied" };

                //Prevent the exception from throwing up
                filterContext.ExceptionHandled = true;
            }
        }

        #endregion Public Methods
    }
}
