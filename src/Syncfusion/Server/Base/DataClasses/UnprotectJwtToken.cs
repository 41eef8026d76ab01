/*
 * Plain property holder with no logic: it carries the tenant id as a Guid and every other value as
 * a string, each settable by any caller.
 */
using System;

namespace Syncfusion.Server.Base.DataClasses
{
    /// <summary>The values of a validated activation token.</summary>
    public class UnprotectJwtToken
    {
        public string ActivationCode { get; set; }

        public Guid TenantId { get; set; }

        public string TokenKey { get; set; }

        public string Scope { get; set; }

        public string Email { get; set; }

        public string Subdomain { get; set; }
    }
}
