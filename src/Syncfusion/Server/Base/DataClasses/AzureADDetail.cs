/*
 * Azure AD connection details. Tenant, client id and key are per-instance values, while resource,
 * endpoint and API version are static and read from appSettings on each access.
 */
namespace Syncfusion.Server.Base.DataClasses
{
    public class AzureADDetail
    {
        public static string Resource => CloudAppConfig.AzureADResource;

        public static string AuthenticationEndpoint => CloudAppConfig.AzureADAuthenticationEndpoint;

        public static string APIVersion => CloudAppConfig.AzureADAPIVersion;

        public string TenantName { get; set; }

        public string ClientId { get; set; }

        public string ClientKey { get; set; }
    }
}
