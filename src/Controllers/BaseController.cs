using Syncfusion.Server.Base;
using Syncfusion.Server.IdentityProvider.ActionFilters;
using Syncfusion.Server.IdentityProvider.Models;
using System;
using System.Linq;
using System.Web.Mvc;
namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// BaseController
    /// </summary>
    [SslActionFilter]
    [SessionFilter]  
    public class BaseController : Controller
    {
        #region ---------------------PUBLIC------------------        
        #region **Constructor**
        /// <summary>
        /// Constructor
        /// </summary>
        public BaseController()
        {
         
        }

        #endregion

        /// <summary>
        /// Whether a return URL stays on this site or leads to one of its client sites: an internal application domain or a tenant's address.
        /// </summary>
        /// <param name="returnUrl">returnUrl, relative or absolute</param>
        /// <returns>true if the user may be sent there</returns>
        protected bool IsAllowedReturnUrl(string returnUrl)
        {
            // Relative values are resolved against the current request URL. Any scheme other than
            // http or https is refused, even if the host would match.
            if (returnUrl == null || !Uri.TryCreate(Request.Url, returnUrl, out Uri url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            {
                return false;
            }

            // The authority is the scheme, host and any non-default port. Path and query play no
            // part in the decision.
            string authority = url.GetLeftPart(UriPartial.Authority);
            // Configured domains have trailing slashes trimmed before an ordinal, case-insensitive
            // comparison. The tenant lookup runs only when neither earlier check matches.
            return string.Equals(authority, Request.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
                || new AccountModel().GetUrlList(CloudAppConfig.InternalAppDomains ?? string.Empty).Any(domain => string.Equals(domain.TrimEnd('/'), authority, StringComparison.OrdinalIgnoreCase))
                || new TenantInformationManagement().IsTenantAddress(authority);
        }
        #endregion
    }
}
