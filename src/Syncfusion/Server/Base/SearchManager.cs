/*
 * Builds one lookup from id to display name over every active group and every active, non-deleted
 * user, and holds shared user column names and an error message. Each query runs through the
 * global data provider, and a failing query throws its stored exception.
 */
using System.Collections.Generic;
using System.Data;
using Syncfusion.Server.Base.DataClasses;
using Col = Syncfusion.Server.Base.GlobalAppSettings.DBColumns.DB_User;

namespace Syncfusion.Server.Base
{
    public static class SearchManager
    {
        public const string FirstName = Col.FirstName;
        public const string LastName = Col.LastName;
        public const string DBColumnDisplayName = Col.DisplayName;
        public const string ModifiedDate = Col.ModifiedDate;
        public const string Email = Col.Email;
        public const string UserAddedToServerError = "The user could not be added to the server.";

        public static Dictionary<string, string> GetAllActiveGroupsAndUsers()
        {
            var entries = new Dictionary<string, string>();
            Add(entries, new SqlQuery("SELECT Id, Name FROM IdP_Group WHERE IsActive = @p0", true));
            Add(entries, new SqlQuery($"SELECT {Col.Id}, {Col.DisplayName} FROM {Col.DB_TableName} WHERE {Col.IsActive} = @p0 AND {Col.IsDeleted} = @p1", true, false));
            return entries;
        }

        private static void Add(Dictionary<string, string> entries, SqlQuery query)
        {
            var result = GlobalAppSettings.DataProvider.ExecuteReaderQuery(query);
            if (!result.Status)
            {
                throw result.Exception;
            }

            foreach (DataRow row in result.DataTable.Rows)
            {
                // Keys are id strings and the indexer overwrites, so a user id equal to a group id
                // replaces that group's name. A name that is not a string becomes null.
                entries[row[0].ToString()] = row[1] as string;
            }
        }
    }
}
