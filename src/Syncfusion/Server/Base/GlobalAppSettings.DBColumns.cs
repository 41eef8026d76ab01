/*
 * Collects table and column names as constants, so queries and row readers such as User.FromRow
 * refer to columns by one shared spelling. Each nested class covers one table and holds its table
 * name in DB_TableName. Renaming a constant changes every query built from it, but not the schema
 * itself.
 */
namespace Syncfusion.Server.Base
{
    public partial class GlobalAppSettings
    {
        /// <summary>Table and column names of App_Data/schema.sql.</summary>
        public static class DBColumns
        {
            /// <summary>
            /// Columns of the user table. User.FromRow reads most of them, while IsAdmin,
            /// LastResetAttempt, PasswordChangedDate, CloseRequestDate and LastLogin have no User
            /// property.
            /// </summary>
            public static class DB_User
            {
                public const string DB_TableName = "IdP_User";
                public const string Id = "Id";
                public const string UserName = "UserName";
                public const string FirstName = "FirstName";
                public const string LastName = "LastName";
                public const string DisplayName = "DisplayName";
                public const string Email = "Email";
                public const string Contact = "Contact";
                public const string Password = "Password";
                public const string Picture = "Picture";
                public const string DirectoryTypeId = "DirectoryTypeId";
                public const string ExternalProviderId = "ExternalProviderId";
                /// <summary>
                /// GlobalAppSettings reads this flag and IsCloseRequest through ReadUserFlag with
                /// literal column names, not these constants, so a rename must update both places.
                /// </summary>
                public const string IsAdmin = "IsAdmin";
                public const string IsActive = "IsActive";
                public const string IsActivated = "IsActivated";
                public const string IsDeleted = "IsDeleted";
                public const string IsCloseRequest = "IsCloseRequest";
                public const string ActivationCode = "ActivationCode";
                public const string ActivationExpirationDate = "ActivationExpirationDate";
                public const string ResetPasswordCode = "ResetPasswordCode";
                public const string LastResetAttempt = "LastResetAttempt";
                public const string PasswordChangedDate = "PasswordChangedDate";
                public const string CloseRequestDate = "CloseRequestDate";
                public const string LastLogin = "LastLogin";
                public const string CreatedDate = "CreatedDate";
                public const string ModifiedDate = "ModifiedDate";
            }

            /// <summary>
            /// GetUserTimeZone reads TimeZone from this table by UserId using literal names rather
            /// than these constants.
            /// </summary>
            public static class DB_UserPreference
            {
                public const string DB_TableName = "IdP_UserPreference";
                public const string Id = "Id";
                public const string UserId = "UserId";
                public const string Language = "Language";
                public const string Notifications = "Notifications";
                public const string TimeZone = "TimeZone";
                public const string ModifiedDate = "ModifiedDate";
            }

            /// <summary>
            /// Holds token and ticket values with a modification date; unlike the other tables
            /// listed here, it has no Id constant.
            /// </summary>
            public static class DB_OAuthToken
            {
                public const string DB_TableName = "IdP_OAuthToken";
                public const string Token = "Token";
                public const string Ticket = "Ticket";
                public const string ModifiedDate = "ModifiedDate";
            }

            /// <summary>
            /// Links users to tenant information rows; IsActive here marks the membership, separate
            /// from the user's own IsActive column.
            /// </summary>
            public static class DB_TenantUser
            {
                public const string DB_TableName = "IdP_TenantUser";
                public const string Id = "Id";
                public const string UserId = "UserId";
                /// <summary>
                /// Joined as tu.TenantInfoId in the membership queries of IDPUserManagement.
                /// </summary>
                public const string TenantInfoId = "TenantInfoId";
                public const string IsActive = "IsActive";
            }
        }
    }
}
