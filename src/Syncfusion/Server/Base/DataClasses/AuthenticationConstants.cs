/*
 * Shared constants for external sign-in: the claim types used to read a provider's identity,
 * TempData keys for the outcome and user-facing error texts. It also holds the avatar and
 * persistence details that ClaimsFactory turns into claims.
 */
using System.Security.Claims;

namespace Syncfusion.Server.Base.DataClasses
{
    public class UserClaimsDetail
    {
        public string AvatarUrl { get; set; }

        /// <summary>
        /// ClaimsFactory always writes this as an IsPersistent claim of "True" or "False".
        /// </summary>
        public bool IsPersistent { get; set; }
    }

    /// <summary>Claim types an external sign-in provider's identity is read with.</summary>
    public static class ExternalUserids
    {
        /// <summary>
        /// These alias the standard ClaimTypes URIs, so they match claims issued under those URIs,
        /// not short names such as "email".
        /// </summary>
        public const string UserNameIdentityClaimType = ClaimTypes.NameIdentifier;

        public const string EmailClaimType = ClaimTypes.Email;

        public const string SchemaFirstnameType = ClaimTypes.GivenName;

        public const string SchemaLastnameType = ClaimTypes.Surname;
    }

    /// <summary>TempData keys of an external sign-in's outcome.</summary>
    public static class AuthenticationConstants
    {
        public const string ResponseError = "ResponseError";

        public const string ResponseMessage = "ResponseMessage";
    }

    public static class Constants
    {
        public const string DisplayAccessDeniedError = "Access denied. You could not be signed in with this provider.";

        /// <summary>
        /// The two identifier messages differ: this one is for a missing claim of the configured
        /// type, and the next is for a claim that is present but has no value.
        /// </summary>
        public const string DisplayInvalidIdentifierError = "The sign-in provider did not return an email address for the configured identifier claim.";

        public const string DisplayInvalidIdentifierValueError = "The sign-in provider did not return a value for the configured email claim.";

        public const string UserWithEmailAlreadyExists = "A user with this email address already exists.";
    }
}
