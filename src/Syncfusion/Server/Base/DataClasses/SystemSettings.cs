/*
 * Holds the system settings, with defaults in the initializers, and builds them from
 * IdP_SystemSettings rows. FromRows hands each Key/Value pair to Set, which finds the property of
 * that name by reflection and converts the text to its type. The newest ModifiedDate among the
 * rows becomes LastModifiedDate.
 */
using System;
using System.Data;
using System.Reflection;
using Syncfusion.Server.Base.Resources.Storage;

namespace Syncfusion.Server.Base.DataClasses
{
    /// <summary>Settings kept in IdP_SystemSettings (Key = property name); the connection comes from the configuration file.</summary>
    public class SystemSettings
    {
        public string BaseUrl { get; set; }

        public string ActualBaseUrl { get; set; }

        public string OrganizationName { get; set; } = "Identity Provider";

        public string LoginLogo { get; set; } = "/content/images/login_logo.svg";

        public string Language { get; set; } = "en-US";

        public string DateFormat { get; set; } = "MM/dd/yyyy";

        public string TimeZone { get; set; } = "UTC";

        public bool IsSecureConnection { get; set; }

        public bool IsEnableCopyrightInfo { get; set; }

        public StorageType StorageType { get; set; } = StorageType.File;

        public string AzureBlobConnectionString { get; set; }

        public string AzureBlobContainerName { get; set; }

        public string MailHost { get; set; }

        public int MailPort { get; set; } = 25;

        public string MailSenderAddress { get; set; }

        public string MailSenderName { get; set; }

        public string MailUserName { get; set; }

        public string MailPassword { get; set; }

        public bool MailEnableSsl { get; set; }

        public bool SAMLEnabled { get; set; }

        public string SAMLApplicationId { get; set; }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first dated row always raises it.
        /// </summary>
        public DateTime LastModifiedDate { get; set; }

        /// <summary>
        /// FromRows never fills this, because Set handles only string, bool, int and enum
        /// properties.
        /// </summary>
        public SqlConfiguration SqlConfiguration { get; set; }

        public NotificationSettings DefaultNotificationSettings { get; } = new NotificationSettings();

        /// <summary>Settings from IdP_SystemSettings rows (Key, Value, ModifiedDate); keys not stored keep their defaults.</summary>
        public static SystemSettings FromRows(DataTable table)
        {
            var settings = new SystemSettings();
            foreach (DataRow row in table.Rows)
            {
                // "as string" yields null for DBNull or non-string values, and Set ignores null,
                // so such rows leave the default in place.
                settings.Set(row["Key"].ToString(), row["Value"] as string);
                // Rows whose ModifiedDate is DBNull or not a DateTime are left out of this
                // maximum.
                if (row["ModifiedDate"] is DateTime modified && modified > settings.LastModifiedDate)
                {
                    settings.LastModifiedDate = modified;
                }
            }

            return settings;
        }

        private void Set(string key, string value)
        {
            // The lookup ignores case, so the key "mailport" sets MailPort; an unknown key finds
            // no property and is skipped.
            var property = typeof(SystemSettings).GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var type = property?.PropertyType;
            if (value == null || type == null)
            {
                return;
            }

            if (type == typeof(string))
            {
                property.SetValue(this, value);
            }
            else if (type == typeof(bool))
            {
                // Only "1" or "true" in any letter case give true; "0", "yes" or empty text give
                // false.
                property.SetValue(this, value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
            }
            else if (type == typeof(int))
            {
                // int.Parse throws on text such as "" or "abc", so one such MailPort row stops the
                // whole FromRows call.
                property.SetValue(this, int.Parse(value));
            }
            else if (type.IsEnum)
            {
                // Names match ignoring case, so "file" sets StorageType.File. Enum.Parse also
                // accepts a numeric string, and it throws on an unknown name.
                property.SetValue(this, Enum.Parse(type, value, true));
            }
        }
    }

    public class SqlConfiguration
    {
        public string ConnectionString { get; set; }
    }
}
