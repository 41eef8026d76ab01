/*
 * Contracts for database access: an IQueryBuilder turns a table name, columns and conditions into
 * a SqlQuery, and an IDataProvider runs that SqlQuery and reports success, data or error in a
 * Result. ExecuteBulkQuery takes its own connection string.
 */
using System.Collections.Generic;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    public interface IDataProvider
    {
        Result ExecuteNonQuery(SqlQuery query);

        Result ExecuteReaderQuery(SqlQuery query);

        Result ExecuteBulkQuery(SqlQuery query, string connectionString);
    }

    public interface IQueryBuilder
    {
        SqlQuery AddToTable(string tableName, Dictionary<string, object> values);

        SqlQuery SelectRecordsFromTable(string tableName, List<SelectedColumn> columns, List<ConditionColumn> conditions);

        SqlQuery UpdateRowInTable(string tableName, List<UpdateColumn> columns, List<ConditionColumn> conditions);
    }
}
