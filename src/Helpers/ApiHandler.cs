/*
 * Posts an object as JSON to an address on the tenant management site and returns the raw response
 * text. Any failure is logged and gives null, so callers must check for null.
 */
using Newtonsoft.Json;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.Logger;
using System;
using System.Net;
using System.Reflection;
using System.Text;

namespace Syncfusion.Server.IdentityProvider.Helpers
{
    public static class ApiHandler
    {
        /// <summary>
        /// Posts the data as JSON to the tenant management site; returns the response text, or null on failure.
        /// </summary>
        public static string WebClientApiRequest(object data, string url)
        {
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The address is the base URL, then the tenant management path without its
                    // trailing slash, then url. A url such as "/tenant/add" should therefore start
                    // with "/".
                    return client.UploadString(GlobalAppSettings.SystemSettings.BaseUrl + CloudAppConfig.TenantManagementUrl.TrimEnd('/') + url, "POST", JsonConvert.SerializeObject(data));
                }
            }
            catch (Exception ex)
            {
                // WebClient throws on an error status too, so a rejected request also ends here
                // and gives null.
                LogExtension.LogError(string.Empty, "Error while requesting " + url, ex, MethodBase.GetCurrentMethod());
                return null;
            }
        }
    }
}
