using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.IdentityProvider.ActionFilters;
using Syncfusion.Server.UMS.Models;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// UserManagementController class: synchronizes the users imported from Azure Active Directory.
    /// </summary>
    public class UserManagementController : BaseController
    {
        /// <summary>
        /// Synchronizes the selected imported users with the directory; answers the message and the refreshed list.
        /// </summary>
        [AdminActionFilter]
        [HttpPost]
        public JsonResult SynchronizeAzureUsers(List<ActiveDirectoryUserImport> usersList)
        {
            var result = new AzureUserManagementModel().SynchronizeSelectedAzureUsers(usersList).First();
            return Json(new { Message = result.Key, UsersList = result.Value });
        }
    }
}
