/*
 * Query building blocks: SqlQuery pairs SQL text with positional parameters, Result carries a
 * query outcome, and the column types describe conditions, selections and updates.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Syncfusion.Server.Base.DataClasses
{
    /// <summary>SQL text with the values it takes as parameters (@p0, @p1, ...).</summary>
    public class SqlQuery
    {
        public SqlQuery(string text, params object[] values)
        {
            Text = text;
            // Names follow argument order: new SqlQuery("... @p0 ... @p1", a, b) maps @p0 to a and
            // @p1 to b. A null argument is stored as a value, not skipped, so the numbering still
            // counts it.
            for (var i = 0; i < values.Length; i++)
            {
                Parameters["@p" + i] = values[i];
            }
        }

        public string Text { get; set; }

        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Lets a plain string be passed where a SqlQuery is expected; the query then has no
        /// parameters.
        /// </summary>
        public static implicit operator SqlQuery(string text) => new SqlQuery(text);

        public override string ToString() => Text;
    }

    public class Result
    {
        public bool Status { get; set; }

        public DataTable DataTable { get; set; }

        public Exception Exception { get; set; }
    }

    public enum Condition
    {
        Equal
    }

    public enum LogicalOperator
    {
        And,
        Or
    }

    public class ConditionColumn
    {
        public string TableName { get; set; }

        public string ColumnName { get; set; }

        public Condition Condition { get; set; }

        public LogicalOperator LogicalOperator { get; set; }

        public object Value { get; set; }
    }

    public class SelectedColumn
    {
        public string TableName { get; set; }

        public string ColumnName { get; set; }
    }

    public class UpdateColumn
    {
        public string ColumnName { get; set; }

        public object Value { get; set; }
    }
}
