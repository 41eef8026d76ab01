/*
 * Small sign-in data holders: a token with its ticket, the outcome of resending an activation
 * code, and the pending activation of a sign-in.
 */
using System;

namespace Syncfusion.Server.Base.DataClasses
{
    public class OAuthToken
    {
        public string Token { get; set; }

        public string Ticket { get; set; }
    }

    public class ReSendActivationCode
    {
        public string ActivationCode { get; set; }

        public bool Status { get; set; }
    }

    /// <summary>The pending account activation of a sign-in (model-bound, kept in Session).</summary>
    [Serializable]
    public class UserLoginValidator
    {
        /// <summary>
        /// The class is [Serializable], so it can be stored in a session state that serializes its
        /// values.
        /// </summary>
        public string Subdomain { get; set; }

        public Guid TenantId { get; set; }

        public string TenantEmail { get; set; }

        public string ActivationCode { get; set; }

        /// <summary>
        /// Two independent flags, both false until set.
        /// </summary>
        public bool IsAccountActivationMailAlreadySent { get; set; }

        public bool IsResendActivationCode { get; set; }

        public string CallBackUri { get; set; }
    }
}
