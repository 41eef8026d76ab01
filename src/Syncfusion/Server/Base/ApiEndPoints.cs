/*
 * Builds the API addresses of a tenant site. Each public method appends its fixed API path to the
 * site root that SiteUrl derives from the DNS, the configured prefix and the tenant identifier.
 */
namespace Syncfusion.Server.Base
{
    /// <summary>API addresses on a tenant site: its DNS, then the tenant path (prefix/identifier) when it has one.</summary>
    public static class ApiEndPoints
    {
        public static string TenantTokenEndPoint(string dns, string tenantIdentifier) => SiteUrl(dns, tenantIdentifier) + "/api/token";

        public static string AddBulkUserEndPoint(string dns, string tenantIdentifier) => SiteUrl(dns, tenantIdentifier) + "/api/users/add";

        public static string MapAuthUserWithGroupsEndPoint(string dns, string tenantIdentifier) => SiteUrl(dns, tenantIdentifier) + "/api/users/map-groups";

        /// <summary>
        /// Trailing slashes are trimmed first, so no double slash appears, and a blank identifier
        /// leaves the bare DNS. Example: dns "host/", prefix "/t/" and identifier "a1" give
        /// "host/t/a1"; a blank prefix gives "host/a1".
        /// </summary>
        private static string SiteUrl(string dns, string tenantIdentifier)
        {
            var url = dns.TrimEnd('/');
            if (!string.IsNullOrWhiteSpace(tenantIdentifier))
            {
                var prefix = CloudAppConfig.TenantIdentifierPrefix;
                url += (string.IsNullOrWhiteSpace(prefix) ? string.Empty : "/" + prefix.Trim('/')) + "/" + tenantIdentifier;
            }
            return url;
        }
    }
}
