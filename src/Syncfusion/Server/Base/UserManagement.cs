/*
 * Stores and reads user accounts in the user table and their preferences in the preference table.
 * Generic updates and inserts are built by the IQueryBuilder and run on the IDataProvider, both
 * given in the constructor or taken from GlobalAppSettings. Those methods return the provider's
 * Status. Hand-written reads go through Read and statements through Execute, which both throw the
 * provider's exception on failure. Deleting is soft: the row stays, flagged deleted and inactive,
 * and the finders prefer non-deleted rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Encryption;
using Col = Syncfusion.Server.Base.GlobalAppSettings.DBColumns.DB_User;
using Pref = Syncfusion.Server.Base.GlobalAppSettings.DBColumns.DB_UserPreference;

namespace Syncfusion.Server.Base
{
    public class UserManagement
    {
        /// <summary>
        /// The 62 characters used by GenerateRandomCode; changing the count changes its rejection
        /// limit.
        /// </summary>
        private const string CodeCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private static readonly Regex EmailFormat = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        private readonly IQueryBuilder _queryBuilder;
        private readonly IDataProvider _dataProvider;

        /// <summary>
        /// Uses the global query builder and data provider as they are at construction.
        /// </summary>
        public UserManagement() : this(GlobalAppSettings.QueryBuilder, GlobalAppSettings.DataProvider)
        {
        }

        public UserManagement(IQueryBuilder queryBuilder, IDataProvider dataProvider)
        {
            _queryBuilder = queryBuilder;
            _dataProvider = dataProvider;
        }

        public bool ActivateUser(Guid userId, string password)
        {
            var columns = new List<UpdateColumn>
            {
                new UpdateColumn { ColumnName = Col.IsActivated, Value = true },
                new UpdateColumn { ColumnName = Col.IsActive, Value = true },
                new UpdateColumn { ColumnName = Col.ModifiedDate, Value = DateTime.UtcNow }
            };
            // "NaN" keeps the current password, so only the flags and date change. Any other
            // value, even empty, is hashed by PasswordHash and stored with a new change date.
            if (password != "NaN")
            {
                columns.Add(new UpdateColumn { ColumnName = Col.Password, Value = PasswordHash.HashPassword(password) });
                columns.Add(new UpdateColumn { ColumnName = Col.PasswordChangedDate, Value = DateTime.UtcNow });
            }

            return UpdateUserProfileDetails(columns, userId);
        }

        public bool AddOrUpdateUserPreferenceDetails(List<UpdateColumn> columns, Guid userId)
        {
            var where = new List<ConditionColumn> { new ConditionColumn { ColumnName = Pref.UserId, Condition = Condition.Equal, Value = userId } };
            // Acts as an upsert. An existing preference row for the user is updated with the given
            // columns; otherwise a row is inserted with a new Id, the UserId and those columns.
            if (Read(new SqlQuery($"SELECT {Pref.Id} FROM {Pref.DB_TableName} WHERE {Pref.UserId} = @p0", userId)).Rows.Count > 0)
            {
                return _dataProvider.ExecuteNonQuery(_queryBuilder.UpdateRowInTable(Pref.DB_TableName, columns, where)).Status;
            }

            var values = new Dictionary<string, object> { { Pref.Id, Guid.NewGuid() }, { Pref.UserId, userId } };
            // A column named like Id or UserId overwrites the generated value.
            columns.ForEach(c => values[c.ColumnName] = c.Value);
            return _dataProvider.ExecuteNonQuery(_queryBuilder.AddToTable(Pref.DB_TableName, values)).Status;
        }

        public bool AddUser(User user, out DateTime actualCreatedDate, out string errorMessage)
        {
            // An unset CreatedDate (DateTime.MinValue) becomes the current UTC time. That time is
            // also returned to the caller and used for an unset ModifiedDate.
            actualCreatedDate = user.CreatedDate == DateTime.MinValue ? DateTime.UtcNow : user.CreatedDate;
            errorMessage = string.Empty;
            // A blank email skips the check. The check ignores case and deleted users, so a
            // deleted user's email can be reused. A failing lookup throws instead of returning
            // false.
            if (!string.IsNullOrWhiteSpace(user.Email) && IsExistingEmail(user.Email))
            {
                errorMessage = "A user with the email address " + user.Email + " already exists.";
                return false;
            }

            if (user.UserId == Guid.Empty)
            {
                // The new id is written back into the passed user, so the caller sees it.
                user.UserId = Guid.NewGuid();
            }

            // Username falls back to Email, directory type 0 becomes Local, and an unset
            // activation expiry is stored as NULL. Password is stored as given, whereas
            // ActivateUser hashes it.
            var values = new Dictionary<string, object>
            {
                { Col.Id, user.UserId },
                { Col.UserName, user.Username ?? user.Email },
                { Col.FirstName, user.FirstName },
                { Col.LastName, user.LastName },
                { Col.DisplayName, user.DisplayName },
                { Col.Email, user.Email },
                { Col.Contact, user.Contact },
                { Col.Password, user.Password },
                { Col.Picture, user.Picture },
                { Col.DirectoryTypeId, user.DirectoryTypeId == 0 ? DirectoryType.Local : user.DirectoryTypeId },
                { Col.ExternalProviderId, user.ExternalProviderId },
                { Col.IsActive, user.IsActive },
                { Col.IsActivated, user.IsActivated },
                { Col.IsDeleted, user.IsDeleted },
                { Col.ActivationCode, user.ActivationCode },
                { Col.ActivationExpirationDate, user.ActivationExpirationDate == DateTime.MinValue ? (object)null : user.ActivationExpirationDate },
                { Col.CreatedDate, actualCreatedDate },
                { Col.ModifiedDate, user.ModifiedDate == DateTime.MinValue ? actualCreatedDate : user.ModifiedDate }
            };
            var result = _dataProvider.ExecuteNonQuery(_queryBuilder.AddToTable(Col.DB_TableName, values));
            // On failure, the provider exception's message becomes errorMessage.
            errorMessage = result.Exception?.Message ?? string.Empty;
            return result.Status;
        }

        /// <summary>
        /// Records one login with the current UTC time; a failed insert throws.
        /// </summary>
        public void AddUserToken(Guid userId, string ipAddress, string token, string domain, DirectoryType directoryType)
        {
            Execute(new SqlQuery(
                "INSERT INTO IdP_UserLogin (Id, UserId, IpAddress, Token, Domain, DirectoryTypeId, LoginTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                Guid.NewGuid(), userId, ipAddress, token, domain, directoryType, DateTime.UtcNow));
        }

        public bool DeleteUser(Guid userId)
        {
            return UpdateUserProfileDetails(new List<UpdateColumn>
            {
                new UpdateColumn { ColumnName = Col.IsDeleted, Value = true },
                new UpdateColumn { ColumnName = Col.IsActive, Value = false },
                new UpdateColumn { ColumnName = Col.ModifiedDate, Value = DateTime.UtcNow }
            }, userId);
        }

        public User FindUserByEmail(string email)
        {
            // COLLATE NOCASE matches the email without regard to ASCII letter case. ORDER BY
            // IsDeleted puts non-deleted rows first, so a deleted user is returned only when no
            // other row matches.
            return FindUser($"{Col.Email} = @p0 COLLATE NOCASE ORDER BY {Col.IsDeleted}", email);
        }

        public User FindUserByExternalUserId(string externalUserId)
        {
            return FindUser($"{Col.ExternalProviderId} = @p0 ORDER BY {Col.IsDeleted}", externalUserId);
        }

        public User FindUserByUserId(Guid userId)
        {
            return FindUser($"{Col.Id} = @p0", userId);
        }

        public User GetUserByUserId(Guid userId) => FindUserByUserId(userId);

        /// <summary>
        /// Rejection sampling keeps every character equally likely. A byte is used only when it is
        /// below 248 (62 × 4), where each of the 62 characters is hit by exactly four byte values;
        /// bytes 248 to 255 are drawn again. Length 0 gives an empty string, and a negative length
        /// throws from the StringBuilder constructor.
        /// </summary>
        public string GenerateRandomCode(int length)
        {
            var code = new StringBuilder(length);
            var buffer = new byte[1];
            using (var random = RandomNumberGenerator.Create())
            {
                while (code.Length < length)
                {
                    random.GetBytes(buffer);
                    if (buffer[0] < CodeCharacters.Length * 4)
                    {
                        code.Append(CodeCharacters[buffer[0] % CodeCharacters.Length]);
                    }
                }
            }

            return code.ToString();
        }

        public List<User> GetAllActiveInactiveUsers()
        {
            // Every user not deleted, whether active or not.
            return Read(new SqlQuery($"SELECT * FROM {Col.DB_TableName} WHERE {Col.IsDeleted} = @p0", false)).Rows.Cast<DataRow>().Select(User.FromRow).ToList();
        }

        public DataTable GetAzureActiveDirectoryUserDetail()
        {
            // ExternalProviderId is returned under the name ActiveDirectoryUserId.
            return Read(new SqlQuery(
                $"SELECT {Col.Id}, {Col.FirstName}, {Col.LastName}, {Col.DisplayName}, {Col.Email}, {Col.IsActive}, {Col.ExternalProviderId} AS ActiveDirectoryUserId FROM {Col.DB_TableName} WHERE {Col.DirectoryTypeId} = @p0 AND {Col.IsDeleted} = @p1",
                DirectoryType.AzureAD, false));
        }

        public AzureADDetail GetAzureADDetails()
        {
            // Only the first active row is used. No row gives null, and a NULL column becomes a
            // null string.
            var row = Read(new SqlQuery("SELECT TenantName, ClientId, ClientKey FROM IdP_AzureADDetail WHERE IsActive = @p0", true)).Rows.Cast<DataRow>().FirstOrDefault();
            return row == null ? null : new AzureADDetail
            {
                TenantName = row["TenantName"] as string,
                ClientId = row["ClientId"] as string,
                ClientKey = row["ClientKey"] as string
            };
        }

        public User GetUserDetail_ByEmail(string email)
        {
            // Throws ApiException with UserNotFoundError instead of returning null.
            return FindUserByEmail(email) ?? throw new ApiException(ErrorCode.UserNotFoundError, "No user has the email address " + email + ".");
        }

        /// <summary>
        /// Guid.Empty when no user has the email.
        /// </summary>
        public Guid GetUserId(string email) => FindUserByEmail(email)?.UserId ?? Guid.Empty;

        public string GetUserName(Guid userId) => FindUserByUserId(userId)?.DisplayName;

        public string GetUserPassword(Guid userId) => FindUserByUserId(userId)?.Password;

        public UserPreference GetUserPreferenceLanguageSettings(Guid userId)
        {
            var xml = ReadPreference(Pref.Language, userId);
            // No preference row, or blank XML, gives null rather than empty settings.
            return string.IsNullOrWhiteSpace(xml) ? null : new UserPreference { LanguageSettings = LanguageSettingSerializer.LanguageSettingsXmlDeserializer(xml) };
        }

        public string GetUserPreferNotificationSettings(Guid userId) => ReadPreference(Pref.Notifications, userId) ?? string.Empty;

        /// <summary>
        /// An unknown user gives false.
        /// </summary>
        public bool IsAzureADUser(Guid userId) => FindUserByUserId(userId)?.DirectoryTypeId == DirectoryType.AzureAD;

        public bool IsExistingEmail(string email)
        {
            return Read(new SqlQuery($"SELECT {Col.Id} FROM {Col.DB_TableName} WHERE {Col.Email} = @p0 COLLATE NOCASE AND {Col.IsDeleted} = @p1", email, false)).Rows.Count > 0;
        }

        public bool IsValidEmail(string email) => email != null && EmailFormat.IsMatch(email);

        public DataResponse SetResetPasswordForUser(Guid userId)
        {
            // The 12-character code expires one day from now, stored in the activation expiry
            // column. The code is returned only when the update succeeded.
            var code = GenerateRandomCode(12);
            var now = DateTime.UtcNow;
            var success = UpdateUserProfileDetails(new List<UpdateColumn>
            {
                new UpdateColumn { ColumnName = Col.ResetPasswordCode, Value = code },
                new UpdateColumn { ColumnName = Col.LastResetAttempt, Value = now },
                new UpdateColumn { ColumnName = Col.ActivationExpirationDate, Value = now.AddDays(1) }
            }, userId);
            return new DataResponse { Success = success, Value = success ? code : null };
        }

        /// <summary>
        /// Overwrites the names and email from the directory user, using a UserManagement built on
        /// the global settings.
        /// </summary>
        public static bool SynchronizeAzureADUser(Users adUser, Guid userId)
        {
            return new UserManagement().UpdateUserProfileDetails(new List<UpdateColumn>
            {
                new UpdateColumn { ColumnName = Col.FirstName, Value = adUser.FirstName },
                new UpdateColumn { ColumnName = Col.LastName, Value = adUser.LastName },
                new UpdateColumn { ColumnName = Col.DisplayName, Value = adUser.DisplayName },
                new UpdateColumn { ColumnName = Col.Email, Value = adUser.EmailId },
                new UpdateColumn { ColumnName = Col.ModifiedDate, Value = DateTime.UtcNow }
            }, userId);
        }

        public void UpdateLoginTime(Guid userId, DateTime loginTime)
        {
            // Throws when the update fails.
            Execute(new SqlQuery($"UPDATE {Col.DB_TableName} SET {Col.LastLogin} = @p0 WHERE {Col.Id} = @p1", loginTime, userId));
        }

        public bool UpdateUserProfileDetails(List<UpdateColumn> columns, Guid userId)
        {
            var where = new List<ConditionColumn> { new ConditionColumn { ColumnName = Col.Id, Condition = Condition.Equal, Value = userId } };
            // Returns the provider's Status; the update is limited to the row whose Id is userId.
            return _dataProvider.ExecuteNonQuery(_queryBuilder.UpdateRowInTable(Col.DB_TableName, columns, where)).Status;
        }

        private User FindUser(string condition, object value)
        {
            // The condition text follows WHERE directly and may end with an ORDER BY. Only the
            // first row is returned, or null when there is none.
            var row = Read(new SqlQuery($"SELECT * FROM {Col.DB_TableName} WHERE " + condition, value)).Rows.Cast<DataRow>().FirstOrDefault();
            return row == null ? null : User.FromRow(row);
        }

        private string ReadPreference(string column, Guid userId)
        {
            // Callers pass preference column constants, which are placed into the SQL text. No
            // row, or a value that is not a string, gives null.
            var rows = Read(new SqlQuery($"SELECT {column} FROM {Pref.DB_TableName} WHERE {Pref.UserId} = @p0", userId)).Rows;
            return rows.Count == 0 ? null : rows[0][column] as string;
        }

        private DataTable Read(SqlQuery query)
        {
            var result = _dataProvider.ExecuteReaderQuery(query);
            // Unlike the update helpers, reads throw the provider's exception on failure.
            return result.Status ? result.DataTable : throw result.Exception;
        }

        private void Execute(SqlQuery query)
        {
            var result = _dataProvider.ExecuteNonQuery(query);
            if (!result.Status)
            {
                throw result.Exception;
            }
        }
    }
}
