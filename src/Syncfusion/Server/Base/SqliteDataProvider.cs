/*
 * Runs SQL against SQLite files and builds the SQL it runs. SqliteDataProvider opens a fresh
 * connection for every query and creates the database from SchemaFile when its file is missing. It
 * binds the query's parameters and reports the outcome in a Result instead of throwing.
 * SqliteQueryBuilder writes INSERT, SELECT and UPDATE text with bracketed names and numbered @p
 * parameters for the provider to run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    /// <summary>Runs queries on an SQLite database; a database file that does not exist yet is created from the schema.</summary>
    public class SqliteDataProvider : IDataProvider
    {
        /// <summary>
        /// One process-wide lock, so the existence check and schema run in Open are never
        /// interleaved between two threads.
        /// </summary>
        private static readonly object CreateLock = new object();

        public SqliteDataProvider(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Read only when Open creates a new database file; changing it affects every provider in
        /// the process.
        /// </summary>
        public static string SchemaFile { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "schema.sql");

        public string ConnectionString { get; }

        public Result ExecuteNonQuery(SqlQuery query) => Execute(query, ConnectionString, false);

        public Result ExecuteReaderQuery(SqlQuery query) => Execute(query, ConnectionString, true);

        /// <summary>
        /// Uses the given connection string, not ConnectionString, and runs as a non-query.
        /// </summary>
        public Result ExecuteBulkQuery(SqlQuery query, string connectionString) => Execute(query, connectionString, false);

        public static SqliteConnection Open(string connectionString)
        {
            var file = new SqliteConnectionStringBuilder(connectionString).DataSource;
            lock (CreateLock)
            {
                // Checked before opening, because opening a SQLite connection creates the file,
                // and after that the check would always find it.
                var created = !File.Exists(file);
                var connection = new SqliteConnection(connectionString);
                connection.Open();
                if (created)
                {
                    using (var command = new SqliteCommand(File.ReadAllText(SchemaFile), connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }

                return connection;
            }
        }

        private static Result Execute(SqlQuery query, string connectionString, bool read)
        {
            var result = new Result();
            try
            {
                using (var connection = Open(connectionString))
                using (var command = new SqliteCommand(query.Text, connection))
                {
                    foreach (var parameter in query.Parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, ToDbValue(parameter.Value));
                    }

                    if (read)
                    {
                        result.DataTable = new DataTable();
                        using (var reader = command.ExecuteReader())
                        {
                            result.DataTable.Load(reader);
                        }
                    }
                    else
                    {
                        command.ExecuteNonQuery();
                    }
                }

                // Status is set only when every step succeeded. Any exception is caught and stored
                // in Exception instead of propagating.
                result.Status = true;
            }
            catch (Exception ex)
            {
                result.Exception = ex;
            }

            return result;
        }

        /// <summary>
        /// Null becomes DBNull so SQL NULL is bound. A Guid becomes its text form, so Guid columns
        /// hold and compare as text. An enum becomes its integer value.
        /// </summary>
        private static object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Guid guid:
                    return guid.ToString();
                case Enum enumValue:
                    return Convert.ToInt32(enumValue);
                default:
                    return value;
            }
        }
    }

    /// <summary>Builds SQL for the SQLite data provider; every value goes in as a parameter.</summary>
    public class SqliteQueryBuilder : IQueryBuilder
    {
        public SqlQuery AddToTable(string tableName, Dictionary<string, object> values)
        {
            var query = new SqlQuery(null);
            var names = new List<string>();
            foreach (var value in values)
            {
                names.Add("[" + value.Key + "]");
                query.Parameters["@p" + query.Parameters.Count] = value.Value;
            }

            query.Text = "INSERT INTO [" + tableName + "] (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", query.Parameters.Keys) + ")";
            return query;
        }

        public SqlQuery SelectRecordsFromTable(string tableName, List<SelectedColumn> columns, List<ConditionColumn> conditions)
        {
            // A column named "*" is left unbracketed, so it still selects every column.
            var names = columns.ConvertAll(c => c.ColumnName == "*" ? "*" : "[" + c.ColumnName + "]");
            var query = new SqlQuery("SELECT " + string.Join(", ", names) + " FROM [" + tableName + "]");
            AddWhere(query, conditions);
            return query;
        }

        public SqlQuery UpdateRowInTable(string tableName, List<UpdateColumn> columns, List<ConditionColumn> conditions)
        {
            var query = new SqlQuery(null);
            var sets = new List<string>();
            foreach (var column in columns)
            {
                var name = "@p" + query.Parameters.Count;
                query.Parameters[name] = column.Value;
                sets.Add("[" + column.ColumnName + "] = " + name);
            }

            query.Text = "UPDATE [" + tableName + "] SET " + string.Join(", ", sets);
            AddWhere(query, conditions);
            return query;
        }

        /// <summary>
        /// Each condition is written as column = parameter. The first opens WHERE, and each later
        /// one is joined by OR when its LogicalOperator is Or, else by AND. There are no
        /// parentheses, so in mixed lists AND binds before OR. An empty list adds no WHERE.
        /// </summary>
        private static void AddWhere(SqlQuery query, List<ConditionColumn> conditions)
        {
            for (var i = 0; i < conditions.Count; i++)
            {
                var name = "@p" + query.Parameters.Count;
                query.Parameters[name] = conditions[i].Value;
                var join = i == 0 ? " WHERE " : conditions[i].LogicalOperator == LogicalOperator.Or ? " OR " : " AND ";
                query.Text += join + "[" + conditions[i].ColumnName + "] = " + name;
            }
        }
    }
}
