/*
 * Maps one row of the user table to a User object. FromRow reads each column by the names in
 * DB_User and turns database nulls into null text or DateTime.MinValue through two small helpers.
 * It converts the directory type and the four flags with Convert. The row must hold an Id that
 * parses as a Guid, and non-null values in the directory type and flag columns.
 */
using System;
using System.Data;
using Col = Syncfusion.Server.Base.GlobalAppSettings.DBColumns.DB_User;

namespace Syncfusion.Server.Base.DataClasses
{
    public class User
    {
        public Guid UserId { get; set; }

        public string Username { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string DisplayName { get; set; }

        public string Email { get; set; }

        public string Contact { get; set; }

        /// <summary>
        /// Holds whatever the Password column stores; FromRow copies it unchanged.
        /// </summary>
        public string Password { get; set; }

        public string Picture { get; set; }

        public DirectoryType DirectoryTypeId { get; set; }

        public string ExternalProviderId { get; set; }

        public bool IsActive { get; set; }

        public bool IsActivated { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsCloseRequest { get; set; }

        public string ActivationCode { get; set; }

        /// <summary>
        /// DateTime.MinValue when the column is null (see Date).
        /// </summary>
        public DateTime ActivationExpirationDate { get; set; }

        public string ResetPasswordCode { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Throws if Id is null or not a Guid (DBNull.ToString() is empty, so Guid.Parse fails), or
        /// if DirectoryTypeId or a flag column is DBNull, since Convert rejects DBNull. A column
        /// missing from the table throws ArgumentException from the row indexer.
        /// </summary>
        public static User FromRow(DataRow row)
        {
            return new User
            {
                UserId = Guid.Parse(row[Col.Id].ToString()),
                Username = Text(row, Col.UserName),
                FirstName = Text(row, Col.FirstName),
                LastName = Text(row, Col.LastName),
                DisplayName = Text(row, Col.DisplayName),
                Email = Text(row, Col.Email),
                Contact = Text(row, Col.Contact),
                Password = Text(row, Col.Password),
                Picture = Text(row, Col.Picture),
                DirectoryTypeId = (DirectoryType)Convert.ToInt32(row[Col.DirectoryTypeId]),
                ExternalProviderId = Text(row, Col.ExternalProviderId),
                IsActive = Convert.ToBoolean(row[Col.IsActive]),
                IsActivated = Convert.ToBoolean(row[Col.IsActivated]),
                IsDeleted = Convert.ToBoolean(row[Col.IsDeleted]),
                IsCloseRequest = Convert.ToBoolean(row[Col.IsCloseRequest]),
                ActivationCode = Text(row, Col.ActivationCode),
                ActivationExpirationDate = Date(row, Col.ActivationExpirationDate),
                ResetPasswordCode = Text(row, Col.ResetPasswordCode),
                CreatedDate = Date(row, Col.CreatedDate),
                ModifiedDate = Date(row, Col.ModifiedDate)
            };
        }

        /// <summary>
        /// Gives null rather than an empty string for DBNull, so a missing value stays
        /// distinguishable from an empty one.
        /// </summary>
        private static string Text(DataRow row, string column) => row[column] == DBNull.Value ? null : row[column].ToString();

        /// <summary>
        /// DateTime.MinValue stands for a null date; Convert.ToDateTime accepts both stored
        /// DateTime values and parseable date strings.
        /// </summary>
        private static DateTime Date(DataRow row, string column) => row[column] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row[column]);
    }
}
