/*
 * Handles the OAuth authorize and logout endpoints. It derives from Controller rather than
 * BaseController, so the SSL and session filters on BaseController do not apply here. Authorize
 * saves the client id in session and sends unauthenticated users to login with the current URL as
 * return address. For a signed-in, active user it reloads the user record and issues a fresh
 * cookie identity with rebuilt claims. Logout forwards to the Authorization controller's logout
 * with a target address. Exceptions in either action are logged and show the 500 error view.
 */
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;
using System;
using System.Reflection;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Filters;

namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// OAuthController class.
    /// </summary>  
    public class OAuthController : Controller
    {
        #region----------PRIVATE---------
        /// <summary>
        /// MVC creates a new controller for each request, so these helpers are built once per
        /// request.
        /// </summary>
        private readonly UserManagement _userManagement = new UserManagement();
        private readonly ClaimsFactory _claimsFactory = new ClaimsFactory();
        #endregion

        #region ---------- PUBLIC-------------
        #region**Method**
        /// <summary>
        /// Method for authorising the Navigator user session
        /// </summary>
        /// <returns></returns>
        public ActionResult Authorize()
        {  //Request["client_id"] - Paramename of app's <clientID></clientID>
            try
            {
                // When the request has no client_id, any value already in the session stays as it
                // is.
                if (Request["client_id"] != null)
                    Session["ClientId"] = Request["client_id"];

                //Check for Authentication status
                if (Response.StatusCode == 200)
                {
                    // This step runs only while the response status is still 200; any other status
                    // goes straight to the access-denied view.
                    var authenticationManager = HttpContext.GetOwinContext().Authentication;
                    if (HttpContext.User.Identity.IsAuthenticated == false)
                    {
                        // TempData keeps the full request URL for the next request only.
                        TempData["ReturnUrl"] = Request.Url;
                        // The "?" becomes "&" so the whole URL can travel inside a single
                        // ReturnUrl value; for example, "/path?client_id=a&state=b" becomes
                        // "/path&client_id=a&state=b".
                        var returnUrl = Request.RawUrl.Replace("?", "&");
                        return RedirectToAction("Login", "Authorization", new { ReturnUrl = returnUrl });
                    }
                    // The cookie ticket is read synchronously by blocking on the task; a null
                    // result leads to the login redirect below.
                    var currentUser = authenticationManager.AuthenticateAsync("Cookies").Result;                    
                    var existingIdentity = currentUser?.Identity;
                    if (existingIdentity == null)
                    {
                        TempData["ReturnUrl"] = Request.Url;
                        return RedirectToAction("login", "Authorization", new { ReturnUrl = Request.RawUrl.Replace("?", "&") });
                    }
                    else
                    {
                        /* Restarting the webproject and Navigator, if Navigator view the Client invalid page in the IDP so check again the user with the email address in the DB  */
                        var userDetailExist = _userManagement.FindUserByUserId(((ServerPrincipal)HttpContext.User).UserId);
                        // A missing or inactive user is not signed in again and falls through to
                        // the access-denied view.
                        if (userDetailExist != null && userDetailExist.IsActive)
                        {
                            
                            // IsPersistent is copied so the new cookie keeps the old one's
                            // persistent or session-only lifetime.
                            var claimsDetail = new UserClaimsDetail()
                            {
                                AvatarUrl = GlobalAppSettings.SystemSettings.BaseUrl + "/en-us/user/avatar?id=" + userDetailExist.UserId,
                                IsPersistent = currentUser.Properties.IsPersistent
                            };
                            var userIdentity = _claimsFactory.CreateIdentity(existingIdentity, userDetailExist, claimsDetail);
                            // A sign-in failure is only logged, and the flow goes on to the view
                            // below.
                            try
                            {
                                authenticationManager.SignIn(userIdentity);
                            }
                            catch (Exception ex)
                            {
                                LogExtension.LogError(string.Empty, "Error in siging in the identity", ex, MethodBase.GetCurrentMethod(), $"Id-{((ServerPrincipal)HttpContext.User).UserId}");
                            }
                        }
                    }                    
                }
                // Every path through the try block that does not redirect ends here, including
                // after a new sign-in.
                ViewBag.Response = "Bad Request";
                // An empty query string gives the generic message; any query, such as
                // "?client_id=a", gives "Application details not found."
                ViewBag.ErrorMessage = string.IsNullOrEmpty(Request.Url.Query) ? "We are unable to process your request." : "Application details not found.";
                return View("../Error/OAuthAccessDenied");                
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in Oauth", ex, MethodBase.GetCurrentMethod(), $"Id-{((ServerPrincipal)HttpContext.User).UserId}");
            }
            return View("../Error/HttpError500");
        }
        /// <summary>
        /// Method for Login required to sign in popup window.
        /// </summary>
        /// <returns></returns>
        public ActionResult Logout()
        {
            try
            {
                // redirect_uri is used first, then the referrer. A relative or malformed address,
                // or a missing referrer, throws and lands in the catch block.
                var redirectUrl = new Uri(HttpContext.Request["redirect_uri"] ?? HttpContext.Request.UrlReferrer.ToString());
                // The parsed address goes to the Authorization controller's logout as its
                // returnUrl route value.
                return RedirectToAction("Logout", "Authorization", new { returnUrl = redirectUrl });
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in Oauth logout", ex, MethodBase.GetCurrentMethod(), $"Id-{((ServerPrincipal)HttpContext.User).UserId}");
            }
            return View("../Error/HttpError500");
        }
       #endregion
        #endregion
    }
}
