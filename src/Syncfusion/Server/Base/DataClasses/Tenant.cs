using System;

namespace Syncfusion.Server.Base.DataClasses
{
    /// <summary>A client site of the sign-in service (IdP_TenantInfo row; TenantInfoId is its OAuth client id).</summary>
    public class TenantInfo
    {
        public Guid TenantInfoId { get; set; }

        public Tenant Tenant { get; set; }

        public User User { get; set; }

        public string ClientSecret { get; set; }

        public string ConnectionString { get; set; }

        public int TenantTypeId { get; set; }

        public TenantStatus TenantStatus { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsActivationDueExpired { get; set; }

        public bool IsTrialExpired { get; set; }
    }

    /// <summary>An IdP_Tenant row: where a client site lives.</summary>
    public class Tenant
    {
        public Guid TenantId { get; set; }

        public string TenantIdentifier { get; set; }

        public string DNS { get; set; }

        public string CustomDomain { get; set; }
    }

    /// <summary>A tenant as listed for a user; Id is the tenant information id, TenantId the IdP_Tenant id.</summary>
    public class TenantDetail
    {
        public Guid Id { get; set; }

        public Guid TenantId { get; set; }

        public string TenantIdentifier { get; set; }

        public string Subdomain { get; set; }

        public string DNS { get; set; }

        public int TenantTypeId { get; set; }

        public TenantStatus TenantStatus { get; set; }

        internal string ConnectionString { get; set; }
    }

    public enum TenantStatus
    {
        IsVerificationPending = 0,
        IsVerified = 1,
        inactive_pending_payment = 2,
        Suspended_PaymentFailed = 3,
        Suspended_OnRequest = 4,
        Suspended_PaymentStopped = 5,
        Suspended_None = 6
    }

    public enum TenantType
    {
        IdentityProvider = 0
    }
}
