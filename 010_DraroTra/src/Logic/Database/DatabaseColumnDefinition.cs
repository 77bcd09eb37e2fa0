/*
 * Parses one column clause of a SQLite CREATE TABLE statement into name, type name, type arguments
 * and constraint text, and maps the type name to a .NET type. The string constructor fills the
 * four properties from a single regex match. Type, IsPrimaryKey and IsNullable are worked out
 * again from those properties on every read rather than stored.
 */
namespace DraroTra.Logic.Database
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class DatabaseColumnDefinition
    {
        public string Name { get; set; }
        public string TypeName { get; set; }
        public string TypeArgs { get; set; }
        public string Constraints { get; set; }

        public DatabaseColumnDefinition()
        {
        }

        /// <summary>
        /// Example: "Price DECIMAL(10,2) NOT NULL" gives Name "Price", TypeName "DECIMAL", TypeArgs
        /// "(10,2)" with its parentheses, and Constraints "NOT NULL". A clause with no arguments or
        /// constraints leaves those two as empty strings, because an unmatched group's Value is
        /// empty.
        /// </summary>
        public DatabaseColumnDefinition(string sqlColumnDefn)
        {
            // [col_name data_type [NULL | NOT NULL] | PRIMARY KEY]
            var m = Regex.Match(sqlColumnDefn, @"\s*\[?(\w*)\]?\s+(\w+)\s*(\([\d\s,]+\))?\s*([^,]+)?");

            // When the clause does not match the pattern, all four properties stay null.
            if (m.Success)
            {
                this.Name = m.Groups[1].Value;
                this.TypeName = m.Groups[2].Value;
                this.TypeArgs = m.Groups.Count > 3 ? m.Groups[3].Value : null;
                this.Constraints = m.Groups.Count > 3 ? m.Groups[4].Value : null;
            }
        }

        /// <summary>
        /// Recomputed from TypeName on each read; it is null for any type name the switch below
        /// does not list.
        /// </summary>
        public Type Type => GetDotNetDataTypeEquivalent(TypeName);

        public bool IsPrimaryKey
        {
            get
            {
                // A plain substring test on the constraint text, so it is case-sensitive: "primary
                // key" in lower case gives false.
                return Constraints.Contains("PRIMARY KEY");
            }
        }

        public bool IsNullable
        {
            get
            {
                // A column counts as nullable unless its constraint text contains "NOT NULL"
                // exactly, in upper case.
                bool result = true;
                if (Constraints.Contains("NOT NULL"))
                {
                    result = false;
                }
                return result;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the whole name; an unlisted name such as "DECIMAL"
        /// returns null. DATE and DATETIME map to nullable DateTime, and every other entry maps to
        /// a non-nullable type. Multi-word names such as "DOUBLE PRECISION" only match when passed
        /// in directly, because the constructor's type group captures a single word.
        /// </summary>
        public static Type GetDotNetDataTypeEquivalent(string sqliteDataType)
        {
            Type result = null;

            switch (sqliteDataType)
            {
                case "INT":
                case "MEDIUMINT":
                case "INT8":
                    result = typeof(int);
                    break;
                case "BIGINT":
                case "INTEGER":
                    result = typeof(long);
                    break;
                case "FLOAT":
                    result = typeof(float);
                    break;
                case "DOUBLE":
                case "DOUBLE PRECISION":
                case "REAL":
                    result = typeof(double);
                    break;
                case "CHARACTER":
                case "VARCHAR":
                case "VARYING CHARACTER":
                case "NCHAR":
                case "NATIVE CHARACTER":
                case "NVARCHAR":
                case "TEXT":
                case "CLOB":
                    result = typeof(string);
                    break;
                case "BOOLEAN":
                case "BIT":
                    result = typeof(bool);
                    break;
                case "DATE":
                case "DATETIME":
                    result = typeof(DateTime?);
                    break;
            }

            return result;
        }
    }
}
