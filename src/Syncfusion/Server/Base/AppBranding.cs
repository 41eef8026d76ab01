/*
 * Reads branding values from appSettings on each access; a missing key yields null, since
 * AppSettings returns null for absent keys.
 */
using System.Configuration;

namespace Syncfusion.Server.Base
{
    public static class AppBranding
    {
        public static class Syncfusion
        {
            public static string Identifier => ConfigurationManager.AppSettings["BrandingIdentifier"];
        }

        public static class BoldBI
        {
            public static string DisplayName => ConfigurationManager.AppSettings["BrandingDisplayName"];
        }
    }
}
