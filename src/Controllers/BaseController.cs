using Syncfusion.Server.IdentityProvider.ActionFilters;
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
        #endregion
    }
}
