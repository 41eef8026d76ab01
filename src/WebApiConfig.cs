/*
 * Registers Web API configuration, which here only enables CORS support.
 */
using System.Web.Http;

namespace Syncfusion.Server.IdentityProvider
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.EnableCors();
        }
    }
}
