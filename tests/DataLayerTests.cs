/*
 * Runs the SQLite data provider against queries made by SqliteQueryBuilder, each test on a new
 * database file in the temp folder named by a Guid. The first test stores a ticket full of quotes
 * and SQL text and reads it back by token. The second inserts tokens a, b and c and shows how the
 * logical operator joining two conditions on the same column decides which rows an update changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Xunit;

namespace IdentityProvider.Tests
{
    public class DataLayerTests
    {
        private readonly SqliteDataProvider provider;
        private readonly SqliteQueryBuilder builder = new SqliteQueryBuilder();

        public DataLayerTests()
        {
            // The schema path is a static, so it is set before the provider is created and applies
            // to every provider in the process.
            SqliteDataProvider.SchemaFile = Path.Combine(Paths.Root, "src", "App_Data", "schema.sql");
            provider = new SqliteDataProvider("Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        }

        [Fact]
        public void QuotedValueIsStoredAndReadBackUnchanged()
        {
            // Single quotes and a statement-ending fragment: getting back the exact string shows
            // the value was stored as data and the table is still there.
            const string ticket = "it's'; DROP TABLE IdP_OAuthToken; --";
            Assert.True(provider.ExecuteNonQuery(builder.AddToTable("IdP_OAuthToken", new Dictionary<string, object> { { "Token", "t1" }, { "Ticket", ticket }, { "ModifiedDate", DateTime.UtcNow } })).Status);
            var result = provider.ExecuteReaderQuery(builder.SelectRecordsFromTable("IdP_OAuthToken", new List<SelectedColumn> { new SelectedColumn { ColumnName = "*" } },
                new List<ConditionColumn> { new ConditionColumn { ColumnName = "Token", Condition = Condition.Equal, Value = "t1" } }));
            Assert.True(result.Status);
            Assert.Equal(ticket, result.DataTable.Rows[0]["Ticket"]);
        }

        [Fact]
        public void AndConditionsNarrowAndOrConditionsWidenAnUpdate()
        {
            foreach (var token in new[] { "a", "b", "c" })
            {
                provider.ExecuteNonQuery(builder.AddToTable("IdP_OAuthToken", new Dictionary<string, object> { { "Token", token }, { "Ticket", "old" } }));
            }

            // No token equals both "a" and "b", so the And update matches nothing. Or matches a
            // and b, so c keeps "old". Tickets sorts by Token, which makes the expected order a,
            // b, c.
            Update("and", LogicalOperator.And, "a", "b");
            Assert.Equal(new[] { "old", "old", "old" }, Tickets());
            Update("or", LogicalOperator.Or, "a", "b");
            Assert.Equal(new[] { "or", "or", "old" }, Tickets());
        }

        private void Update(string ticket, LogicalOperator logicalOperator, string first, string second)
        {
            Assert.True(provider.ExecuteNonQuery(builder.UpdateRowInTable("IdP_OAuthToken", new List<UpdateColumn> { new UpdateColumn { ColumnName = "Ticket", Value = ticket } },
                new List<ConditionColumn>
                {
                    new ConditionColumn { ColumnName = "Token", Condition = Condition.Equal, Value = first },
                    new ConditionColumn { ColumnName = "Token", Condition = Condition.Equal, Value = second, LogicalOperator = logicalOperator }
                })).Status);
        }

        private string[] Tickets() =>
            provider.ExecuteReaderQuery("SELECT Ticket FROM IdP_OAuthToken ORDER BY Token").DataTable.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToArray();
    }
}
