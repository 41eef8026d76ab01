/*
 * Activates tenants and their owners in the service database after registration. UnprotectJwtToken
 * reads the claims of a signed activation token, and FindTenantByActivationCode checks a code
 * against a tenant information. The activate methods update the user, tenant and tenant
 * information rows and report success as a bool rather than throwing.
 */
using System;
using System.Data;
using System.Linq;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Helpers;

namespace Syncfusion.Server.Base
{
    /// <summary>Activation of a registered tenant and its owner.</summary>
    public class TenantRegistrationManagement
    {
        /// <summary>The values of a signed activation token; a malformed, forged or expired token throws ArgumentException.</summary>
        public UnprotectJwtToken UnprotectJwtToken(string token)
        {
            // The exception filter lets an ArgumentException pass unchanged. Every other failure,
            // including a bad tenant id in Guid.Parse, is wrapped in an ArgumentException with the
            // original as inner exception.
            try
            {
                var jwt = JwtKeys.Read(token);
                // The first claim of a type wins and an absent claim gives null. The exceptions
                // are a missing tenant id, which becomes Guid.Empty, and a missing scope, which
                // becomes an empty string.
                string Claim(string type) => jwt.Claims.FirstOrDefault(c => c.Type == type)?.Value;
                var tenantId = Claim(ActivationClaims.TenantId);
                return new UnprotectJwtToken
                {
                    ActivationCode = Claim(ActivationClaims.ActivationCode),
                    TenantId = string.IsNullOrEmpty(tenantId) ? Guid.Empty : Guid.Parse(tenantId),
                    TokenKey = Claim(ActivationClaims.TokenKey),
                    Scope = Claim(ActivationClaims.Scope) ?? string.Empty,
                    Email = Claim(ActivationClaims.Email),
                    Subdomain = Claim(ActivationClaims.Subdomain)
                };
            }
            catch (Exception ex) when (!(ex is ArgumentException))
            {
                throw new ArgumentException("The activation token is not valid.", nameof(token), ex);
            }
        }

        /// <summary>The tenant information whose activation code this is, or null.</summary>
        public TenantInfo FindTenantByActivationCode(string activationCode, Guid tenantInfoId)
        {
            // Both the id and the code must match; the full details are then read with a second
            // query.
            var rows = TenantInformationManagement.Read(new SqlQuery("SELECT Id FROM IdP_TenantInfo WHERE Id = @p0 AND ActivationCode = @p1", tenantInfoId, activationCode)).Rows;
            return rows.Count == 0 ? null : new TenantInformationManagement().GetTenantDetails(tenantInfoId);
        }

        public bool ActivateUser(Guid userId)
        {
            // @p0 fills both flags, so IsActive and IsActivated are both set true.
            return GlobalAppSettings.DataProvider.ExecuteNonQuery(new SqlQuery("UPDATE IdP_User SET IsActive = @p0, IsActivated = @p0, ModifiedDate = @p1 WHERE Id = @p2", true, DateTime.UtcNow, userId)).Status;
        }

        /// <summary>Activates the tenant and makes its owner a member of the owner's tenant informations of it.</summary>
        public bool ActivateTenant(Guid tenantId, Guid userId)
        {
            var provider = GlobalAppSettings.DataProvider;
            // When the tenant update fails, nothing else is written.
            if (!provider.ExecuteNonQuery(new SqlQuery("UPDATE IdP_Tenant SET IsActive = @p0 WHERE Id = @p1", true, tenantId)).Status)
            {
                return false;
            }

            // NOT EXISTS skips informations the user already belongs to, so calling this again
            // adds no duplicate membership rows.
            var infos = TenantInformationManagement.Read(new SqlQuery("SELECT ti.Id FROM IdP_TenantInfo ti WHERE ti.TenantId = @p0 AND ti.UserId = @p1 " +
                "AND NOT EXISTS (SELECT 1 FROM IdP_TenantUser tu WHERE tu.TenantInfoId = ti.Id AND tu.UserId = @p1)", tenantId, userId));
            // All stops at the first failed insert and returns false, while earlier inserts and
            // the tenant update stay. With no rows to add it returns true.
            return infos.Rows.Cast<DataRow>().All(row => provider.ExecuteNonQuery(new SqlQuery(
                "INSERT INTO IdP_TenantUser (Id, UserId, TenantInfoId, IsActive) VALUES (@p0, @p1, @p2, @p3)", Guid.NewGuid(), userId, row["Id"].ToString(), true)).Status);
        }

        public bool ActivateTenantInformation(Guid tenantInfoId, TenantType tenantType)
        {
            return GlobalAppSettings.DataProvider.ExecuteNonQuery(new SqlQuery("UPDATE IdP_TenantInfo SET TenantStatus = @p0, TenantTypeId = @p1, IsActive = @p2, ModifiedDate = @p3 WHERE Id = @p4",
                TenantStatus.IsVerified, tenantType, true, DateTime.UtcNow, tenantInfoId)).Status;
        }
    }

    /// <summary>Claim names of the activation token.</summary>
    internal static class ActivationClaims
    {
        /// <summary>
        /// Claim types that UnprotectJwtToken looks up in the activation token.
        /// </summary>
        internal const string ActivationCode = "activation_code";
        internal const string TenantId = "tenant_id";
        internal const string TokenKey = "token_key";
        internal const string Scope = "scope";
        internal const string Email = "email";
        internal const string Subdomain = "subdomain";
    }
}
