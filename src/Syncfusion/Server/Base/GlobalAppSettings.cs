/*
 * Holds process-wide settings loaded lazily from a configuration file and a settings table, and
 * answers per-user questions (admin flag, close request, time zone) with small queries. The first
 * read of SystemSettings, DataProvider, QueryBuilder or ConnectionString, while its field is null
 * and the configuration file exists, runs InitializeTenantSystemSettings. That fills the
 * connection string, provider and query builder, then builds SystemSettings from database rows.
 * Time zones are kept per HTTP request in HttpContext.Items, or per thread outside a request.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;

namespace Syncfusion.Server.Base
{
    public partial class GlobalAppSettings
    {
        /// <summary>
        /// Lets only one initialization run at a time; Loaded checks its field outside the lock, so
        /// several threads may each run initialization in turn.
        /// </summary>
        private static readonly object LoadLock = new object();

        private static SystemSettings systemSettings;

        private static IDataProvider dataProvider;

        private static IQueryBuilder queryBuilder;

        private static string connectionString;

        /// <summary>
        /// ThreadStatic gives each thread its own copy, used only when there is no HttpContext.
        /// </summary>
        [ThreadStatic]
        private static TimeZoneInfo threadTimeZone;

        /// <summary>
        /// Null when the configuration file is missing or initialization failed; every read then
        /// tries loading again.
        /// </summary>
        public static SystemSettings SystemSettings => Loaded(ref systemSettings);

        public static IDataProvider DataProvider => Loaded(ref dataProvider);

        public static IQueryBuilder QueryBuilder => Loaded(ref queryBuilder);

        public static string ConnectionString => Loaded(ref connectionString);

        /// <summary>
        /// A new object on each read, built from the current settings.
        /// </summary>
        public static AzureBlobSettings AzureBlob => new AzureBlobSettings(SystemSettings.AzureBlobConnectionString, SystemSettings.AzureBlobContainerName);

        /// <summary>
        /// Read from appSettings on every access; null when the key is absent.
        /// </summary>
        public static string Branding => ConfigurationManager.AppSettings["Branding"];

        public static string BrandingDisplayName => ConfigurationManager.AppSettings["BrandingDisplayName"];

        public static string BrandingDomain => ConfigurationManager.AppSettings["BrandingDomain"];

        public static string DomainName => ConfigurationManager.AppSettings["DomainName"];

        private static TimeZoneInfo CurrentTimeZone
        {
            // Items lasts only for the current request, whereas the ThreadStatic field stays on
            // the thread after the work ends.
            get => HttpContext.Current != null ? HttpContext.Current.Items["TimeZone"] as TimeZoneInfo : threadTimeZone;
            set
            {
                if (HttpContext.Current != null)
                {
                    HttpContext.Current.Items["TimeZone"] = value;
                }
                else
                {
                    threadTimeZone = value;
                }
            }
        }

        // Blobs mirror the App_Data layout of file storage.
        public static string GetStorageMode() => "App_Data";

        public static string GetAppDataFolderPath()
        {
            // Outside an IIS-hosted process the folder is resolved under the application base
            // directory.
            var path = HostingEnvironment.IsHosted ? HostingEnvironment.MapPath("~/App_Data/") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            // Normalizes to exactly one trailing separator, so callers can append file names
            // directly; for example, "C:\site\App_Data/" becomes "C:\site\App_Data\" on Windows.
            return path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Both flags are ignored; every configuration path resolves to the App_Data folder.
        /// </summary>
        public string GetConfigFilePath(bool isAppDataFolder, bool isTenant) => GetAppDataFolderPath();

        public static bool IsConfigurationFileExists() => File.Exists(GetAppDataFolderPath() + ServerSetup.Configuration);

        /// <summary>
        /// Ends with a separator, ready for a picture file name to be appended.
        /// </summary>
        public static string GetProfilePicturesPath() => GetAppDataFolderPath() + "content\\images\\profilepictures\\";

        /// <summary>
        /// Steps run in order: read the configuration file, set the connection and provider from
        /// it, then load settings rows. GetSystemSettings reads through DataProvider, so it must
        /// come after dataProvider is assigned.
        /// </summary>
        public static bool InitializeTenantSystemSettings()
        {
            lock (LoadLock)
            {
                var config = new SystemSettingsSerializer().Deserialize(new GlobalAppSettings().GetConfigFilePath(true, false) + ServerSetup.Configuration, true);
                if (config == null)
                {
                    // The connection, provider and query builder fields stay as they were.
                    return false;
                }

                connectionString = config.SqlConfiguration.ConnectionString;
                dataProvider = new SqliteDataProvider(connectionString);
                queryBuilder = new SqliteQueryBuilder();
                var result = GetSystemSettings();
                if (!result.Status)
                {
                    LogExtension.LogError(string.Empty, "Unable to read the system settings from the database.", result.Exception, MethodBase.GetCurrentMethod());
                    // At this point the connection string, provider and query builder are already
                    // replaced, but systemSettings keeps its old value.
                    return false;
                }

                var settings = SystemSettings.FromRows(result.DataTable);
                settings.SqlConfiguration = config.SqlConfiguration;
                // Database values win: the file's BaseUrl is used only when the table has none,
                // and ActualBaseUrl then falls back to the resulting BaseUrl.
                settings.BaseUrl = settings.BaseUrl ?? config.BaseUrl;
                settings.ActualBaseUrl = settings.ActualBaseUrl ?? settings.BaseUrl;
                // Assigned only once the object is complete, with its SqlConfiguration and URLs
                // filled in.
                systemSettings = settings;
                return true;
            }
        }

        /// <summary>
        /// Reads every key/value row; SystemSettings.FromRows turns them into properties.
        /// </summary>
        public static Result GetSystemSettings() => DataProvider.ExecuteReaderQuery("SELECT [Key], [Value], [ModifiedDate] FROM IdP_SystemSettings");

        public static DateTime GetSystemSettingsLastModifiedDate()
        {
            var result = DataProvider.ExecuteReaderQuery("SELECT ModifiedDate FROM IdP_SystemSettings WHERE ModifiedDate IS NOT NULL ORDER BY ModifiedDate DESC LIMIT 1");
            // DateTime.MinValue when the query fails or no row has a date.
            return result.Status && result.DataTable.Rows.Count > 0 ? Convert.ToDateTime(result.DataTable.Rows[0][0]) : DateTime.MinValue;
        }

        /// <summary>
        /// An instance method, unlike the static GetAdminType that reads the same flag.
        /// </summary>
        public bool IsAdmin(Guid userId) => ReadUserFlag(userId, "IsAdmin");

        public static string GetAdminType(Guid userId) => ReadUserFlag(userId, "IsAdmin") ? "Admin" : "User";

        public static bool IsUserRequestedToCloseAccount(Guid userId) => ReadUserFlag(userId, "IsCloseRequest");

        public static void SetTimeZone(Guid userId)
        {
            // Guid.Empty skips the lookup and selects the system time zone; a missing or blank
            // user zone also falls back to it.
            CurrentTimeZone = FindTimeZone(userId == Guid.Empty ? null : GetUserTimeZone(userId));
        }

        public static string GetFormattedTimeZone(DateTime dateTime, Guid userId)
        {
            var userZone = GetUserTimeZone(userId);
            // The user's stored zone comes first, then the zone SetTimeZone stored for this
            // request or thread, then the system zone; FindTimeZone turns any unknown id into UTC.
            var zone = userZone != null ? FindTimeZone(userZone) : CurrentTimeZone ?? FindTimeZone(null);
            // The input is treated as UTC whatever its Kind; for example, 14:00 in a UTC+05:30
            // zone gives 19:30, shown as 07:30 PM after the date in 12-hour form.
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc), zone);
            return local.ToString(SystemSettings.DateFormat + " hh:mm tt");
        }

        /// <summary>
        /// Returns the field as is when it is set; otherwise it tries one load, which can still
        /// leave the field null.
        /// </summary>
        private static T Loaded<T>(ref T field) where T : class
        {
            if (field == null && IsConfigurationFileExists())
            {
                InitializeTenantSystemSettings();
            }

            return field;
        }

        private static bool ReadUserFlag(Guid userId, string column)
        {
            // The column is spliced into the SQL text, and every caller here passes a literal
            // column name; userId goes in as parameter @p0.
            var result = DataProvider.ExecuteReaderQuery(new SqlQuery("SELECT [" + column + "] FROM IdP_User WHERE Id = @p0", userId));
            // False when the query fails, the user does not exist, or the flag is false.
            return result.Status && result.DataTable.Rows.Count > 0 && Convert.ToBoolean(result.DataTable.Rows[0][0]);
        }

        private static string GetUserTimeZone(Guid userId)
        {
            var result = DataProvider.ExecuteReaderQuery(new SqlQuery("SELECT TimeZone FROM IdP_UserPreference WHERE UserId = @p0", userId));
            var zone = result.Status && result.DataTable.Rows.Count > 0 ? result.DataTable.Rows[0][0] as string : null;
            // Blank zones count as unset and return null, so callers fall back.
            return string.IsNullOrWhiteSpace(zone) ? null : zone;
        }

        private static TimeZoneInfo FindTimeZone(string id)
        {
            try
            {
                // A null id selects the system-wide zone from SystemSettings.
                return TimeZoneInfo.FindSystemTimeZoneById(id ?? SystemSettings.TimeZone);
            }
            catch (Exception)
            {
                // Any failure, including an unknown id or a null SystemSettings, yields UTC.
                return TimeZoneInfo.Utc;
            }
        }
    }

    /// <summary>
    /// Immutable pair of a blob storage connection string and container name, filled from
    /// SystemSettings by the AzureBlob property.
    /// </summary>
    public class AzureBlobSettings
    {
        public AzureBlobSettings(string connectionString, string containerName)
        {
            ConnectionString = connectionString;
            AzureBlobStorageContainerName = containerName;
        }

        public string ConnectionString { get; }

        public string AzureBlobStorageContainerName { get; }
    }
}
