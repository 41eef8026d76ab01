using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    /// <summary>The external sign-in providers of IdP_AuthSettings: global ones (no tenant) and those of a tenant.</summary>
    public class AuthenticationManagement
    {
        /// <summary>The global providers, or the tenant's when tenantId is given; only those of provider when given. Enabled ones first.</summary>
        public List<AuthSettings> GetAuthSettings(Guid? tenantId = null, AuthProvider? provider = null)
        {
            var text = "SELECT * FROM IdP_AuthSettings WHERE " + (tenantId.HasValue ? "TenantInfoId = @p0" : "TenantInfoId IS NULL")
                + (provider.HasValue ? " AND AuthProvider = @p1" : string.Empty) + " ORDER BY IsEnabled DESC, ModifiedDate DESC";
            return Read(new SqlQuery(text, tenantId, provider));
        }

        /// <summary>The enabled global OpenID Connect provider, or settings without one.</summary>
        public AuthSettings GetAuthSettingsForOIDCStartup()
        {
            return GetAuthSettings(null, AuthProvider.OpenIdConnect).FirstOrDefault(s => s.IsEnabled) ?? new AuthSettings { AuthProvider = AuthProvider.OpenIdConnect };
        }

        /// <summary>The enabled providers a tenant's login page offers: the tenant's own, then the global ones.</summary>
        public List<AuthSettings> GetAuthSettingsForTenantLogin(Guid tenantId)
        {
            return Read(new SqlQuery("SELECT * FROM IdP_AuthSettings WHERE IsEnabled = @p0 AND (TenantInfoId = @p1 OR TenantInfoId IS NULL) ORDER BY TenantInfoId IS NULL, ModifiedDate DESC", true, tenantId));
        }

        private static List<AuthSettings> Read(SqlQuery query)
        {
            return TenantInformationManagement.Read(query).Rows.Cast<DataRow>().Select(row =>
            {
                var provider = (AuthProvider)Convert.ToInt32(row["AuthProvider"]);
                var json = row["Settings"] == DBNull.Value ? "{}" : row["Settings"].ToString();
                return new AuthSettings
                {
                    AuthProvider = provider,
                    AuthProviderLocation = row["TenantInfoId"] == DBNull.Value ? AuthProviderLocation.Global : AuthProviderLocation.Tenant,
                    IsEnabled = Convert.ToBoolean(row["IsEnabled"]),
                    OIDCAuthSettings = provider == AuthProvider.OpenIdConnect ? JsonConvert.DeserializeObject<OIDCAuthSettings>(json) : null,
                    OAuthAuthSettings = provider == AuthProvider.OAuth ? JsonConvert.DeserializeObject<OAuthAuthSettings>(json) : null
                };
            }).ToList();
        }
    }
}
