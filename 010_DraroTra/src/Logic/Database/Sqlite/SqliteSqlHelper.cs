/*
 * Reads table names and CREATE TABLE text from a SQLite database's sqlite_master table, through
 * either an Entity Framework context or a raw SQLiteConnection, and turns that text into
 * DatabaseColumnDefinition objects. The column readers pass the fetched definition to
 * ParseSqliteTableDefintion. That method splits the column list and hands each clause to the
 * DatabaseColumnDefinition string constructor. The context-based queries block on their async
 * calls with Wait, so callers wait synchronously. GetSqliteDataTypeEquivalents works in the
 * reverse direction, from a .NET type to the SQLite type names counted as matching it.
 */
namespace DraroTra.Logic.Database.Sqlite
{
    using EFContext.Application;
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Linq;
    using System.Net.Http.Headers;
    using System.Text.RegularExpressions;

    public static class SqliteSqlHelper
    {
        /// <summary>
        /// Returns the name of each row in sqlite_master whose type is 'table'. Each row comes back
        /// as an object and is turned into a string with ToString.
        /// </summary>
        public static List<string> GetTableNamesFromSqliteDatabase(ApplicationDbContext context)
        {
            List<string> result = new List<string>();

            // SQLite stores all table definitions in a hidden sql table named 'sqlite_master'
            string schemaTablesQuery
                = "SELECT name FROM sqlite_master WHERE type = 'table';";

            // Wait blocks the calling thread until the query completes; a failing query surfaces
            // as an AggregateException from Wait.
            var task = context.Database.SqlQuery(typeof(string), schemaTablesQuery).ToListAsync();
            task.Wait();
            result.AddRange(task.Result.Select(a => a.ToString()));

            return result;
        }

        /// <summary>
        /// Returns null, not an empty list, when no table of that name exists or its stored SQL is
        /// blank. Otherwise it returns the parsed columns, which are empty if the SQL does not
        /// match the CREATE TABLE pattern.
        /// </summary>
        public static List<DatabaseColumnDefinition> GetColumnsOfTableFromSqliteDatabase(ApplicationDbContext context, string tableName)
        {
            var tableSql = GetSqliteDatabaseTableDefinition(context, tableName);

            if (string.IsNullOrWhiteSpace(tableSql))
            {
                return null;
            }
            return ParseSqliteTableDefintion(tableSql);
        }

        /// <summary>
        /// Same as the context overload, but runs the lookup on an SQLiteConnection that must
        /// already be open for ExecuteScalar.
        /// </summary>
        public static List<DatabaseColumnDefinition> GetColumnsOfTableFromSqliteDatabase(SQLiteConnection conn, string tableName)
        {
            var tableSql = GetSqliteDatabaseTableDefinition(conn, tableName);

            if (string.IsNullOrWhiteSpace(tableSql))
            {
                return null;
            }
            return ParseSqliteTableDefintion(tableSql);
        }

        public static string GetSqliteDatabaseTableDefinition(
            ApplicationDbContext context,
            string tableName)
        {
            // SQLite stores all table definitions in a hidden sql table named 'sqlite_master'
            string schemaTablesQuery
                = "SELECT sql FROM sqlite_master WHERE name = @tableName AND type = 'table';";

            // The table name travels as a parameter rather than being spliced into the SQL;
            // FirstOrDefault gives null when no row matches.
            var task = context.Database.SqlQuery(typeof(string), schemaTablesQuery,
                new SQLiteParameter("@tableName", tableName)).ToListAsync();
            task.Wait();

            return task.Result.FirstOrDefault() as string;
        }

        public static string GetSqliteDatabaseTableDefinition(
            SQLiteConnection conn,
            string tableName)
        {
            string result = null;

            using (var cmd = new SQLiteCommand(
                        "SELECT sql FROM sqlite_master WHERE name = @tableName AND type = 'table';",
                        conn))
            {
                cmd.Parameters.AddWithValue("@tableName", tableName);
                // ExecuteScalar returns the first column of the first row, or null when no table
                // matches; the as-cast also turns a DBNull value into null.
                result = cmd.ExecuteScalar() as string;
            }

            return result;
        }

        /// <summary>
        /// Splits the body on commas outside parentheses, so a type with arguments such as
        /// "DECIMAL(10,2)" stays whole. Parsing stops at the first table-level constraint, so any columns after it are
        /// skipped.
        /// </summary>
        public static List<DatabaseColumnDefinition> ParseSqliteTableDefintion(string tableSql)
        {
            List<DatabaseColumnDefinition> result = new List<DatabaseColumnDefinition>();

            // match the table name and the column names and table constraints as groups
            var match = Regex.Match(tableSql,
                @"CREATE TABLE\s*([^\s]*)\s*\(\s*([\s\S]*)\s*\)");

            // Only upper-case "CREATE TABLE" matches. Group 2 is greedy up to the last closing
            // parenthesis, so parentheses inside column types stay in the body: for "CREATE TABLE
            // t (Id INTEGER, Price DECIMAL(10,2))" it is "Id INTEGER, Price DECIMAL(10,2)".
            if (match.Success)
            {
                // the comma separates columns and table level constraints
                var columns = Regex.Split(match.Groups[2].Value, @",(?![^()]*\))")
                    .Where(a => a.Length > 0)
                    .Select(a => a.Trim()).ToList();

                // The split's lookahead skips any comma that is followed by a ")" with no "(" in
                // between, which is what keeps "(10,2)" whole.
                foreach (var column in columns)
                {
                    // The keyword check is case-sensitive and runs on the trimmed clause.
                    if (column.StartsWith("PRIMARY")
                        || column.StartsWith("FOREIGN")
                        || column.StartsWith("UNIQUE")
                        || column.StartsWith("CHECK"))
                    {
                        break;
                    }

                    // A clause beginning with REFERENCES also ends the loop, like the table-level
                    // constraints above.
                    if (column.StartsWith("REFERENCES"))
                    {
                        break;
                    }

                    // Each remaining clause becomes one column, even when the constructor's regex
                    // fails and leaves that column's properties null.
                    var defn = new DatabaseColumnDefinition(column);
                    result.Add(defn);
                }
            }

            return result;
        }

        /// <summary>
        /// Type names counted as matching a .NET type. int and long both accept "INTEGER".
        /// </summary>
        public static string[] GetSqliteDataTypeEquivalents(Type type)
        {
            // An unlisted type, such as decimal, gets an empty array rather than null.
            string[] result = new string[0];

            if (type == typeof(int)
                || type == typeof(int?))
            {
                result = new string[] { "INTEGER", "INT", "MEDIUMINT", "INT8" };
            }
            else if (type == typeof(long)
                || type == typeof(long?))
            {
                result = new string[] { "INTEGER", "BIGINT" };
            }
            else if (type == typeof(float)
                || type == typeof(float?))
            {
                // float also accepts REAL, DOUBLE and DOUBLE PRECISION, so these names are shared
                // with double, while GetDotNetDataTypeEquivalent maps them back to double only.
                result = new string[] { "FLOAT", "REAL", "DOUBLE", "DOUBLE PRECISION" };
            }
            else if (type == typeof(double)
                || type == typeof(double?))
            {
                result = new string[] { "DOUBLE", "DOUBLE PRECISION" };
            }
            else if (type == typeof(string))
            {
                result = new string[]
                {
                    "NVARCHAR", "CHARACTER", "VARCHAR", "VARYING CHARACTER", "NCHAR", "NATIVE CHARACTER",
                    "TEXT", "CLOB"
                };
            }
            else if (type == typeof(DateTime) || type == typeof(DateTime?))
            {
                result = new string[] { "DATETIME", "DATE" };
            }
            else if (type == typeof(bool) || type == typeof(bool?))
            {
                result = new string[] { "BOOLEAN", "BIT" };
            }

            return result;
        }
    }
}
