/*
 * Lightweight user summary with only id, email and names, plus a two-value status enum where
 * Active is 0 and Inactive 1.
 */
using System;

namespace Syncfusion.Server.Base.DataClasses
{
    public class Users
    {
        public Guid UserId { get; set; }

        public string EmailId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string DisplayName { get; set; }
    }

    public enum UserStatus
    {
        Active,
        Inactive
    }
}
