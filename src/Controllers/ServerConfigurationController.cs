using Syncfusion.Server.IdentityProvider.Helpers;
using System;
using System.Web.Mvc;
using Syncfusion.Server.IdentityProvider.Models;
using Syncfusion.Server.Base;
using Syncfusion.Server.IdentityProvider.ViewModels;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.Base.Resources.Storage;
using System.Net.Http;
using Newtonsoft.Json;

namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// The ServerConfigurationController deal with the Server Configuration operations
    /// </summary>
    public class ServerConfigurationController : BaseController
    {

        /// <summary>
        /// Action Method that redirects to the startup or home page of the tenant management site
        /// </summary>
        /// <returns>Redirect result</returns>
        public ActionResult StartUp()
        {
            string result = string.Empty;
            // Without a configuration file, the redirect goes to the tenant management startup
            // page.
            if (!GlobalAppSettings.IsConfigurationFileExists())
            {
                result = CloudAppConfig.TenantManagementUrl.TrimEnd('/') + "/startup";
            }
            else
            {
                // The refresh is requested before SystemSettings is read, so the BaseUrl used
                // below is current.
                ApiHandler.WebClientApiRequest(new object(), "/api/refresh-system-settings");
                // The trailing slash is trimmed so the path joins cleanly. For example, "/tenant/"
                // becomes "/tenant/homepage" after the BaseUrl.
                result = GlobalAppSettings.SystemSettings.BaseUrl + CloudAppConfig.TenantManagementUrl.TrimEnd('/') + "/homepage";
            }
            return new RedirectResult(result);
        }
    }
}
