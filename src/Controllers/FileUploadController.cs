/*
 * Sends file-upload requests on to the FileUpload model.
 */
using System.Web;
using Syncfusion.Server.IdentityProvider.Models;

namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// FileUploadController 
    /// </summary>
    public class FileUploadController : BaseController
    {
        #region -----------PUBLIC---------       
        #region **Method**

        /// <summary>
        /// Method Upload
        /// </summary>
        public void Upload()
        {
            // The action returns void, so MVC adds no result of its own; the response holds only
            // what this call writes into the current context.
            new FileUpload().ProcessRequest(System.Web.HttpContext.Current);            
        }

        #endregion

        #endregion
    }
}
