using Syncfusion.Server.IdentityProvider.ActionFilters;
using System.Web.Http;
namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// BaseApiController class.
    /// </summary>
    [SslActionFilter]    
    public class BaseApiController : ApiController
    {
        #region ----------------PUBLIC----------------
        #region **Constructors**
        /// <summary>
        /// Constructor.
        /// </summary>
        public BaseApiController()
        {

        }
        #endregion
        #endregion       
    }
}
