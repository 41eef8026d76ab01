/*
 * Data holders for a directory import: one user record with its local and directory ids and an
 * import outcome, plus an empty Groups type.
 */
using System;

namespace Syncfusion.Server.Base.DataClasses
{
    /// <summary>A user imported from Azure AD, as listed for synchronization.</summary>
    public class ActiveDirectoryUserImport
    {
        public Guid UserId { get; set; }

        /// <summary>
        /// The user's id in the directory, kept separate from the local UserId.
        /// </summary>
        public Guid ActiveDirectoryUserId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string FullName { get; set; }

        public string EmailId { get; set; }

        public UserStatus Status { get; set; }

        /// <summary>
        /// IsDuplicated is a plain flag, false unless it is set.
        /// </summary>
        public bool IsDuplicated { get; set; }

        public string DisplayMessage { get; set; }
    }

    public class Groups
    {
    }
}
