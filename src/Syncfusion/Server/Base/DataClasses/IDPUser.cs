/*
 * A user record in the shape a tenant site's bulk user API takes, carrying identity, contact,
 * status flags, directory source and timestamps.
 */
using System;

namespace Syncfusion.Server.Base.DataClasses
{
    /// <summary>A user as sent to a tenant site's bulk user API.</summary>
    public class IDPUser
    {
        public Guid UserId { get; set; }

        public string Email { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string DisplayName { get; set; }

        public string Username { get; set; }

        public string ExternalProviderId { get; set; }

        public string Contact { get; set; }

        public string Picture { get; set; }

        /// <summary>
        /// IsActivated and IsActive are independent flags, and either can be true without the
        /// other.
        /// </summary>
        public bool IsActivated { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Records which kind of directory the account comes from, using the explicit DirectoryType
        /// values.
        /// </summary>
        public DirectoryType DirectoryTypeId { get; set; }

        public bool IsCloseRequest { get; set; }

        /// <summary>
        /// Any DateTime member that is never assigned holds DateTime.MinValue.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        public DateTime ActivationExpirationDate { get; set; }

        public DateTime LastResetAttempt { get; set; }
    }
}
