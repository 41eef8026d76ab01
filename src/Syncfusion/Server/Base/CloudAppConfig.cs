/*
 * Each property reads the appSetting of its own name through Get on every access, so nothing is
 * cached and an absent key gives null.
 */
using System;
using System.Configuration;

namespace Syncfusion.Server.Base
{
    /// <summary>Web.config appSettings; each key is named as its property.</summary>
    public static class CloudAppConfig
    {
        public static string IdaAAdInstance => Get(nameof(IdaAAdInstance));

        public static string IdPUrl => Get(nameof(IdPUrl));

        public static string InternalAppClientId => Get(nameof(InternalAppClientId));

        public static string InternalAppClientSecret => Get(nameof(InternalAppClientSecret));

        public static string InternalAppDomains => Get(nameof(InternalAppDomains));

        /// <summary>
        /// Only "true" in any letter case turns this on; a missing key, "1" or "yes" read as false.
        /// </summary>
        public static bool IsSelfHosted => string.Equals(Get(nameof(IsSelfHosted)), "true", StringComparison.OrdinalIgnoreCase);

        public static string KcUserQueryParameter => Get(nameof(KcUserQueryParameter));

        public static string SyncfusionCloudHomeUrl => Get(nameof(SyncfusionCloudHomeUrl));

        public static string TenantAppURL => Get(nameof(TenantAppURL));

        /// <summary>
        /// ApiEndPoints.SiteUrl puts this segment before the tenant identifier. Slashes around it
        /// are trimmed there, and a blank value adds no segment.
        /// </summary>
        public static string TenantIdentifierPrefix => Get(nameof(TenantIdentifierPrefix));

        public static string TenantManagementUrl => Get(nameof(TenantManagementUrl));

        public static string BoldReportsLoginLogoUrl => Get(nameof(BoldReportsLoginLogoUrl));

        public static string SyncfusionLoginLogoUrl => Get(nameof(SyncfusionLoginLogoUrl));

        public static string AzureADResource => Get(nameof(AzureADResource));

        public static string AzureADAuthenticationEndpoint => Get(nameof(AzureADAuthenticationEndpoint));

        public static string AzureADAPIVersion => Get(nameof(AzureADAPIVersion));

        /// <summary>
        /// Because keys come from nameof, renaming a property changes the key it reads, so the
        /// Web.config key must be renamed along with it.
        /// </summary>
        private static string Get(string key) => ConfigurationManager.AppSettings[key];
    }
}
