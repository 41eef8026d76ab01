using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;
using System.Web.Mvc;
namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// ErrorController class.
    /// </summary>
    public class ErrorController : BaseController
    {
        #region -----------PUBLIC-----------
       #region **Method**
        /// <summary>
        /// Method to return the view for 404 error
        /// </summary>
        /// <returns></returns>
        public ActionResult HttpError404()
        {
            // The shared ErrorPage view is filled from these ViewBag entries. The title carries
            // the branding name configured for the site.
            ViewBag.Title = "Page Not Found" + " - " + GlobalAppSettings.BrandingDisplayName;
            ViewBag.ErrorImage = "404.svg";
            ViewBag.ErrorHeader = "Page not found (404)";
            ViewBag.ErrorText1 = "Sorry! The page you’re looking for isn’t available.";
            ViewBag.ErrorText2 = "Please contact your site administrator for help.";
            ViewBag.ErrorType = "http_error_404";
            // The full view path is required because the action name differs from the shared
            // view's name.
            return View("~/Views/Error/ErrorPage.cshtml");
        }

        #region *HttpError500*
        /// <summary>
        /// Method to return the view for 500 error
        /// </summary>
        /// <returns></returns>
        public ActionResult HttpError500()
        {
            // This renders the view named after the action, with no ViewBag values set.
            return View();
        }
        #endregion       

        #region *VerifyAntiForgeryToken*
        /// <summary>
        /// This method is used to process the ValidateAntiForgeryToken exception
        /// </summary>
        /// <returns></returns>
        public ActionResult ValidateAntiForgeryToken()
        {           
            // Anti-forgery failures reuse the OAuth access-denied view. Unlike the OAuth action,
            // no Response or ErrorMessage is set here.
            return View("../Error/OAuthAccessDenied");
        }
        #endregion

        #region *LicenseExpired*
        /// <summary>
        /// Method to return the view for Licence expired
        /// </summary>
        /// <returns></returns>
        public ActionResult LicenseExpired()
        {
            // Unlike the 404 page, no ErrorText entries are set, so the view shows only the header
            // and image.
            ViewBag.Title = "License Expired" + " - " + GlobalAppSettings.BrandingDisplayName;
            ViewBag.ErrorImage = "license-expired.svg";
            ViewBag.ErrorHeader = "Your site license has expired";
            ViewBag.ErrorType = "license_expired";
            return View("~/Views/Error/ErrorPage.cshtml");
        }
        #endregion

        /// <summary>
        /// Method to return the connection error view
        /// </summary>
        /// <returns></returns>
        public ActionResult ConnectionError()
        {
            return View();
        }  
        /// <summary>
        /// Method to return the browser unsupported view
        /// </summary>
        /// <returns></returns>
        public ActionResult BrowserUnsupported()
        {
            return View();
        }
        #endregion
       #endregion        
    }
}
