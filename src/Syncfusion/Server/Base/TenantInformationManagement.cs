/*
 * Reads tenant records from the service database: IdP_TenantInfo rows joined to their IdP_Tenant
 * row, the owner from IdP_User, and membership through IdP_TenantUser. Every query goes through
 * Read, which uses the global data provider unless one is passed and throws the provider's
 * exception on failure. Text turns DBNull into null. The list queries share DetailQuery and
 * ReadDetails, which maps its columns by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    /// <summary>Reads the client sites (tenants) of the sign-in service.</summary>
    public class TenantInformationManagement
    {
        /// <summary>
        /// Ends with a space so a WHERE or JOIN clause can be appended directly. LEFT JOIN keeps
        /// tenant informations with no tenant row, and their tenant columns then read as null.
        /// </summary>
        internal const string DetailQuery = "SELECT ti.Id, ti.TenantId, ti.TenantTypeId, ti.TenantStatus, ti.ConnectionString, t.TenantIdentifier, t.Subdomain, t.DNS " +
            "FROM IdP_TenantInfo ti LEFT JOIN IdP_Tenant t ON t.Id = ti.TenantId ";

        /// <summary>The tenant information with its tenant and owner, or null for an unknown id.</summary>
        public TenantInfo GetTenantDetails(Guid tenantInfoId)
        {
            var rows = Read(new SqlQuery("SELECT ti.*, t.TenantIdentifier, t.DNS, t.CustomDomain FROM IdP_TenantInfo ti LEFT JOIN IdP_Tenant t ON t.Id = ti.TenantId WHERE ti.Id = @p0", tenantInfoId)).Rows;
            if (rows.Count == 0)
            {
                return null;
            }

            var row = rows[0];
            var status = (TenantStatus)Convert.ToInt32(row["TenantStatus"]);
            // The owner is looked up by the string form of UserId. A DBNull owner id, or no
            // matching user, leaves User null.
            var users = row["UserId"] == DBNull.Value ? null : Read(new SqlQuery("SELECT * FROM IdP_User WHERE Id = @p0", row["UserId"].ToString())).Rows;
            // IsActivationDueExpired is true only for a tenant still pending verification whose
            // activation date has passed. IsTrialExpired ignores the status.
            return new TenantInfo
            {
                TenantInfoId = Guid.Parse(row["Id"].ToString()),
                Tenant = new Tenant
                {
                    TenantId = Guid.Parse(row["TenantId"].ToString()),
                    TenantIdentifier = Text(row, "TenantIdentifier"),
                    DNS = Text(row, "DNS"),
                    CustomDomain = Text(row, "CustomDomain")
                },
                User = users != null && users.Count > 0 ? User.FromRow(users[0]) : null,
                ClientSecret = Text(row, "ClientSecret"),
                ConnectionString = Text(row, "ConnectionString"),
                TenantTypeId = Convert.ToInt32(row["TenantTypeId"]),
                TenantStatus = status,
                IsDeleted = Convert.ToBoolean(row["IsDeleted"]),
                IsActivationDueExpired = status == TenantStatus.IsVerificationPending && Passed(row, "ActivationExpirationDate"),
                IsTrialExpired = Passed(row, "TrialExpirationDate")
            };
        }

        /// <summary>The tenants the user registered (owns).</summary>
        public List<TenantDetail> GetTenants(Guid userId)
        {
            return ReadDetails(new SqlQuery(DetailQuery + "WHERE ti.UserId = @p0 AND ti.IsDeleted = @p1", userId, false));
        }

        /// <summary>The tenants the user is an active member of.</summary>
        public List<TenantDetail> GetUserTenantList(Guid userId)
        {
            return ReadDetails(new SqlQuery(DetailQuery + "JOIN IdP_TenantUser tu ON tu.TenantInfoId = ti.Id WHERE tu.UserId = @p0 AND tu.IsActive = @p1 AND ti.IsDeleted = @p2", userId, true, false));
        }

        /// <summary>Whether the address (scheme, host and port) is a tenant's site or custom domain.</summary>
        public bool IsTenantAddress(string authority)
        {
            return Read(new SqlQuery("SELECT DNS, CustomDomain FROM IdP_Tenant")).Rows.Cast<DataRow>()
                .SelectMany(row => new[] { Text(row, "DNS"), Text(row, "CustomDomain") })
                .Any(address => Uri.TryCreate(address, UriKind.Absolute, out Uri uri) && string.Equals(uri.GetLeftPart(UriPartial.Authority), authority, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The system settings stored in a tenant's own database.</summary>
        public SystemSettings GetSystemSettingsForTenant(string connectionString)
        {
            // Opens the given database through a new SqliteDataProvider, so a missing database
            // file is created from the schema before IdP_SystemSettings is read.
            return SystemSettings.FromRows(Read(new SqlQuery("SELECT * FROM IdP_SystemSettings"), new SqliteDataProvider(connectionString)));
        }

        /// <summary>
        /// Guid.Parse throws when Id or TenantId is not a valid Guid, so one bad row fails the
        /// whole list.
        /// </summary>
        internal static List<TenantDetail> ReadDetails(SqlQuery query)
        {
            return Read(query).Rows.Cast<DataRow>().Select(row => new TenantDetail
            {
                Id = Guid.Parse(row["Id"].ToString()),
                TenantId = Guid.Parse(row["TenantId"].ToString()),
                TenantIdentifier = Text(row, "TenantIdentifier"),
                Subdomain = Text(row, "Subdomain"),
                DNS = Text(row, "DNS"),
                TenantTypeId = Convert.ToInt32(row["TenantTypeId"]),
                TenantStatus = (TenantStatus)Convert.ToInt32(row["TenantStatus"]),
                ConnectionString = Text(row, "ConnectionString")
            }).ToList();
        }

        /// <summary>Runs a query on the service database (or the given one); a failed query throws its error.</summary>
        internal static DataTable Read(SqlQuery query, IDataProvider provider = null)
        {
            var result = (provider ?? GlobalAppSettings.DataProvider).ExecuteReaderQuery(query);
            if (!result.Status)
            {
                throw result.Exception;
            }

            return result.DataTable;
        }

        internal static string Text(DataRow row, string column) => row[column] == DBNull.Value ? null : row[column].ToString();

        /// <summary>
        /// False when the column is DBNull. Otherwise the stored date is compared with the current
        /// UTC time; a date one hour ago counts as passed.
        /// </summary>
        private static bool Passed(DataRow row, string column) => row[column] != DBNull.Value && Convert.ToDateTime(row[column]) < DateTime.UtcNow;
    }
}
