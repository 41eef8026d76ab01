/*
 * Handles the signed-in landing page and a few helper endpoints; every action requires an
 * authenticated user. Index first checks that the system settings file can be read and sends the
 * user to the tenant-management startup page if it cannot. Otherwise it loads the user's tenants
 * and redirects to a single tenant's site or to the tenant-management homepage. Any failure is
 * logged and shows the 500 error view.
 */
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.IdentityProvider.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Mvc;

namespace Syncfusion.Server.IdentityProvider.Controllers
{

      /// <summary>
    /// HomeController class.
    /// </summary>
    [Authorize]
    public class HomeController : BaseController
    {
        #region----------PRIVATE---------
        /// <summary>
        /// To get the tenant informations
        /// </summary>
        private readonly TenantInformationManagement _tenantInformationManagement = new TenantInformationManagement();
        #endregion

        #region----------PUBLIC-----------

        /// <summary>
        /// Method for get the view for Home page.
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            List<TenantDetail> tenants = new List<TenantDetail>();
            // A null result means the configuration could not be loaded, which is taken as a
            // server that has not been set up, so the user goes to startup.
            SystemSettings systemSettings = new SystemSettingsSerializer().Deserialize(new GlobalAppSettings().GetConfigFilePath(true, false) + ServerSetup.Configuration, true);
            if ((systemSettings == null))
                return new RedirectResult(CloudAppConfig.TenantManagementUrl.TrimEnd('/') + "/startup");
            try
            {
                // The principal is cast to ServerPrincipal to read the user id; a failed cast or
                // lookup lands in the catch block.
                Guid userId = ((ServerPrincipal)HttpContext.User).UserId;
                tenants = _tenantInformationManagement.GetUserTenantList(userId);
                // These are the payment-pending and suspended statuses checked below.
                List<TenantStatus> tenantStatus = new List<TenantStatus>() { TenantStatus.inactive_pending_payment , TenantStatus.Suspended_PaymentFailed , 
                                                                             TenantStatus.Suspended_OnRequest, TenantStatus.Suspended_PaymentStopped, TenantStatus.Suspended_None};
                string url = Url.Action("Profilepage", "user");
                // Only a user with exactly one tenant in one of these statuses takes this branch;
                // zero tenants, two or more tenants, or one tenant with any other status all go to
                // the homepage.
                if (tenants.Count == 1 && (tenantStatus.Contains(tenants[0].TenantStatus)))
                {
                    if (tenants[0].TenantTypeId == 1 || tenants[0].TenantTypeId == 3)//shared; trial
                    {
                        // With DNS "X" and identifier "Y", the user is sent to "X/site/Y".
                        url = tenants[0].DNS + "/site/" + tenants[0].TenantIdentifier;
                    }
                    else //private tenant
                    {
                        url = CloudAppConfig.TenantManagementUrl.TrimEnd('/') + "/homepage";
                    }
                }
                else
                {
                    // TrimEnd keeps a configured base URL that ends in "/" from giving a double
                    // slash before "homepage".
                    url = CloudAppConfig.TenantManagementUrl.TrimEnd('/') + "/homepage";
                }
                LogExtension.LogInfo(string.Empty, "idp return url =" + url, MethodBase.GetCurrentMethod(), "");
                return new RedirectResult(url);
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in getting userdomain detail, Email - " + ((ServerPrincipal)HttpContext.User).UserEmail, ex, MethodBase.GetCurrentMethod(), string.Empty);
            }
            // Reached only when the try block threw.
            return View("../Error/HttpError500");
        }      

        /// <summary>
        /// Method for get the all activr group and users
        /// </summary>
        /// <returns></returns>
        public JsonResult GetAllActiveGroupsAndUsers()
        {            
           // This Json overload is called without JsonRequestBehavior.AllowGet, so MVC refuses to
           // return the result to GET requests.
           return Json(new Args<Dictionary<string, string>>(SearchManager.GetAllActiveGroupsAndUsers()));
        }
        /// <summary>
        /// Method for get the view for Premission denied page.
        /// </summary>
        /// <returns></returns>
        public ActionResult PermissionDenied()
        {
            return View();
        }

        #endregion
    }
}
