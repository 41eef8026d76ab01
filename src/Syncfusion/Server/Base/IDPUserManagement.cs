using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Helpers;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.Base.Utilities;

namespace Syncfusion.Server.Base
{
    /// <summary>A user across the tenants: activation mail, tenant membership and the tenant databases' copies of the user.</summary>
    public class IDPUserManagement
    {
        /// <summary>Mails the user a link to /accounts/activate with a signed token of the activation code, tenant and subdomain.
        /// isActivate asks for the user's email verification; isUrlProtocol, when given, is the scheme of the link.</summary>
        public bool SendSelfActivationMail(User user, string subdomain, Guid tenantId, string activationCode, string callBackUri, bool isActivate, string isUrlProtocol)
        {
            try
            {
                var claims = new List<Claim>
                {
                    new Claim(ActivationClaims.ActivationCode, activationCode),
                    new Claim(ActivationClaims.TenantId, tenantId.ToString()),
                    new Claim(ActivationClaims.Scope, isActivate ? "verify:user_email" : "activate:tenant"),
                    new Claim(ActivationClaims.Email, user.Email),
                    new Claim(ActivationClaims.Subdomain, subdomain ?? string.Empty)
                };
                var root = (string.IsNullOrWhiteSpace(CloudAppConfig.IdPUrl) ? GlobalAppSettings.SystemSettings.BaseUrl : CloudAppConfig.IdPUrl).TrimEnd('/');
                if (!string.IsNullOrWhiteSpace(isUrlProtocol) && root.Contains("://"))
                {
                    root = isUrlProtocol.TrimEnd(':', '/') + root.Substring(root.IndexOf("://", StringComparison.Ordinal));
                }

                var link = root + "/accounts/activate?token=" + Uri.EscapeDataString(JwtKeys.Write(claims))
                    + (string.IsNullOrWhiteSpace(callBackUri) ? string.Empty : "&returnUrl=" + Uri.EscapeDataString(callBackUri));
                var settings = GlobalAppSettings.SystemSettings;
                var model = new EmailTemplateModel(TenantType.IdentityProvider)
                {
                    BaseUrl = settings.BaseUrl,
                    IdPUrl = CloudAppConfig.IdPUrl,
                    OrganizationName = settings.OrganizationName,
                    DisplayName = user.DisplayName,
                    UserName = user.Username,
                    ActivationUrl = link,
                    ActivationExpirationDate = Convert.ToDateTime(TenantInformationManagement.Read(new SqlQuery("SELECT ActivationExpirationDate FROM IdP_User WHERE Id = @p0", user.UserId)).Rows[0][0]).ToString(settings.DateFormat)
                };
                var html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(GlobalAppSettings.GetEmailTemplatesPath(new EmailTemplatePath().ActivationCodeTemplate), model);
                GlobalAppSettings.SendCustomMail(user.Email, html, settings.OrganizationName + ": New account activation", MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "");
                return true;
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error while sending the activation mail", ex, MethodBase.GetCurrentMethod(), " Email - " + user?.Email);
                return false;
            }
        }

        /// <summary>The tenants the user with this email is an active member of.</summary>
        public List<TenantDetail> GetUserTenants(string email)
        {
            return TenantInformationManagement.ReadDetails(new SqlQuery(TenantInformationManagement.DetailQuery +
                "JOIN IdP_TenantUser tu ON tu.TenantInfoId = ti.Id JOIN IdP_User u ON u.Id = tu.UserId " +
                "WHERE u.Email = @p0 COLLATE NOCASE AND u.IsDeleted = @p1 AND tu.IsActive = @p2 AND ti.IsDeleted = @p1", email, false, true));
        }

        /// <summary>Activates the tenant database's copy of the user.</summary>
        public bool ActivateUserInTenant(string email, TenantDetail tenant, DateTime modifiedDate)
        {
            return new SqliteDataProvider(tenant.ConnectionString).ExecuteNonQuery(new SqlQuery(
                "UPDATE IdP_User SET IsActive = @p0, IsActivated = @p0, ModifiedDate = @p1 WHERE Email = @p2 COLLATE NOCASE", true, modifiedDate, email)).Status;
        }

        /// <summary>Writes the columns to the user's copy in every tenant database of the user; true when all succeed.</summary>
        public bool UpdateUserInTenants(string email, List<UpdateColumn> columns)
        {
            var where = new List<ConditionColumn> { new ConditionColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.Email, Condition = Condition.Equal, Value = email } };
            var query = new SqliteQueryBuilder().UpdateRowInTable(GlobalAppSettings.DBColumns.DB_User.DB_TableName, columns, where);
            return GetUserTenants(email).Select(tenant => new SqliteDataProvider(tenant.ConnectionString).ExecuteNonQuery(query).Status).ToList().All(status => status);
        }

        /// <summary>Whether the user (by email, or by id when given) is an active member of the tenant information (OAuth client) tenantId.</summary>
        public bool IsUserHasTenantAccess(Guid tenantId, string email, Guid? userId = null)
        {
            var query = userId.HasValue
                ? new SqlQuery("SELECT 1 FROM IdP_TenantUser tu JOIN IdP_User u ON u.Id = tu.UserId WHERE tu.TenantInfoId = @p0 AND tu.IsActive = @p1 AND u.IsDeleted = @p2 AND u.Id = @p3", tenantId, true, false, userId.Value)
                : new SqlQuery("SELECT 1 FROM IdP_TenantUser tu JOIN IdP_User u ON u.Id = tu.UserId WHERE tu.TenantInfoId = @p0 AND tu.IsActive = @p1 AND u.IsDeleted = @p2 AND u.Email = @p3 COLLATE NOCASE", tenantId, true, false, email);
            return TenantInformationManagement.Read(query).Rows.Count > 0;
        }
    }
}
