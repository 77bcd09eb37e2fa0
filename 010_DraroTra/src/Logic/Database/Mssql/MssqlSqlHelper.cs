/*
 * Reads SQL Server schema metadata through an Entity Framework context and maps .NET types to SQL
 * Server type names. Table names come from INFORMATION_SCHEMA.TABLES. A table's columns come from
 * INFORMATION_SCHEMA.COLUMNS, are turned into DatabaseColumnDefinition objects, and then have
 * single-column primary keys from the sys catalog views added to their constraints. Each query is
 * started asynchronously and then blocked on with Wait, so callers get synchronous results.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using DraroTra.EFContext.Application;

namespace DraroTra.Logic.Database.Mssql
{
    public static class MssqlSqlHelper
    {
        /// <summary>
        /// Returns the names of base tables only, with views excluded. The names carry no schema,
        /// so tables with the same name in different schemas each appear once per schema.
        /// </summary>
        public static List<string> GetTableNamesFromMssqlDatabase(ApplicationDbContext context)
        {
            List<string> retVal = new List<string>();

            string sqlCommand = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE';";

            var newResult = context.Database.SqlQuery(typeof(string), sqlCommand);

            // Blocks until the query finishes; a query failure surfaces from Wait as an
            // AggregateException.
            var newList = newResult.ToListAsync();
            newList.Wait();

            // The non-generic SqlQuery yields objects, so each one is turned back into its string.
            retVal.AddRange(newList.Result.Select(a => a.ToString()));


            return retVal;
        }




        /// <summary>
        /// Returns one definition per column, or null when no columns are found, which includes a
        /// table that does not exist.
        /// </summary>
        public static List<DatabaseColumnDefinition> GetColumnsOfTableFromMssqlDatabase(ApplicationDbContext context, string tableName)
        {
            List<DatabaseColumnDefinition> retVal = new List<DatabaseColumnDefinition>();

            string sqlCommand = "SELECT ORDINAL_POSITION, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE, COLUMN_DEFAULT FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName;";

            // A null tableName is sent as DBNull, so the equality test matches no rows and the
            // method returns null.
            var newResult = context.Database.SqlQuery(typeof(MssqlRow_INFORMATION_SCHEMA_COLUMNS), sqlCommand, new SqlParameter("@tableName", (object)tableName ?? DBNull.Value));

            var newList = newResult.ToListAsync();
            newList.Wait();

            foreach (MssqlRow_INFORMATION_SCHEMA_COLUMNS curRow in newList.Result)
            {
                DatabaseColumnDefinition curDef = new DatabaseColumnDefinition();
                curDef.Name = curRow.COLUMN_NAME;
                curDef.TypeName = curRow.DATA_TYPE;
                curDef.Constraints = "";

                // Only bounded character lengths become type arguments: 50 gives "(50)", while -1
                // (a max-length type) and null (a non-character type) leave TypeArgs unset.
                if (curRow.CHARACTER_MAXIMUM_LENGTH != null && curRow.CHARACTER_MAXIMUM_LENGTH != -1)
                {
                    curDef.TypeArgs = string.Format("({0})", curRow.CHARACTER_MAXIMUM_LENGTH);
                }

                // IS_NULLABLE holds YES or NO; only NO adds NOT NULL, and otherwise Constraints
                // stays empty.
                if (curRow.IS_NULLABLE == "NO")
                {
                    curDef.Constraints = "NOT NULL";
                }

                retVal.Add(curDef);
            }
            // The query lists the unique indexes and key constraints of the user table, with each
            // one's columns joined into a comma-separated details string.
            if (newList.Result.Count > 0)
            {
                // FOR XML PATH('') joins the column names with a trailing ", ", which the
                // substring drops, so "Id, Code, " becomes "Id, Code".
                var cmdString = @"
select schema_name(t.schema_id) + '.' + t.[name] as table_view, 
    case when t.[type] = 'U' then 'Table'
        when t.[type] = 'V' then 'View'
        end as [object_type],
    case when c.[type] = 'PK' then 'Primary key'
        when c.[type] = 'UQ' then 'Unique constraint'
        when i.[type] = 1 then 'Unique clustered index'
        when i.type = 2 then 'Unique index'
        end as constraint_type, 
    isnull(c.[name], i.[name]) as constraint_name,
    substring(column_names, 1, len(column_names)-1) as [details]
from sys.objects t
    left outer join sys.indexes i
        on t.object_id = i.object_id
    left outer join sys.key_constraints c
        on i.object_id = c.parent_object_id 
        and i.index_id = c.unique_index_id
   cross apply (select col.[name] + ', '
                    from sys.index_columns ic
                        inner join sys.columns col
                            on ic.object_id = col.object_id
                            and ic.column_id = col.column_id
                    where ic.object_id = t.object_id
                        and ic.index_id = i.index_id
                            order by col.column_id
                            for xml path ('') ) D (column_names)
where is_unique = 1
and t.is_ms_shipped <> 1
and t.type = 'U'
and t.name = @tableName";

                var newTableConstraintResult = context.Database.SqlQuery(typeof(MssqlRow_TableConstraints), cmdString, new SqlParameter("@tableName", (object)tableName ?? DBNull.Value));
                var newTableConstraintList = newTableConstraintResult.ToListAsync();
                newTableConstraintList.Wait();
                foreach (var curItem in newTableConstraintList.Result)
                {
                    MssqlRow_TableConstraints curRow = (MssqlRow_TableConstraints)curItem;

                    // Only a single-column primary key is applied, since a details value without a
                    // comma names exactly one column; that column gets " PRIMARY KEY" appended,
                    // giving for example "NOT NULL PRIMARY KEY".
                    if (curRow.constraint_type == "Primary key" && curRow.details.Contains(",") == false)
                    {
                        if (retVal.Select(a => a.Name).Contains(curRow.details))
                        {
                            var setRetAlreadyExists = retVal.Where(a => a.Name == curRow.details).FirstOrDefault();
                            if (setRetAlreadyExists != null)
                            {
                                setRetAlreadyExists.Constraints += " PRIMARY KEY";
                            }
                        }
                    }
                }
            }
            else
            {
                retVal = null;
            }




            return retVal;
        }


        public static string GetMssqlDatabaseTableDefinition(ApplicationDbContext context, string tableName)
        {

            context.Database.Connection.GetSchema("Tables", new string[4] { null, null, tableName, null });

            return null;
        }
        /// <summary>
        /// Maps a .NET type to the SQL Server type names that can hold it; an unmatched type, or
        /// null, gives an empty array.
        /// </summary>
        public static string[] GetMssqlDataTypeEquivalents(Type type)
        {
            string[] retVal = new string[0];

            if (type == typeof(bool))
            {
                retVal = new string[] { "bit" };
            }
            else if (type == typeof(short))
            {
                retVal = new string[] { "smallint" };
            }
            else if ((type == typeof(int)) || (type == typeof(Int32)))
            {
                retVal = new string[] { "int" };
            }
            else if ((type == typeof(long)) || (type == typeof(Int64)))
            {
                retVal = new string[] { "bigint" };
            }
            else if (type == typeof(byte[]))
            {
                retVal = new string[] { "binary" };
            }
            else if ((type == typeof(float)) || (type == typeof(Single)) || (type == typeof(double)) || (type == typeof(Double)))
            {
                retVal = new string[] { "float" };
            }
            else if (type == typeof(decimal))
            {
                retVal = new string[] { "decimal", "numeric" };
            }
            else if (type == typeof(Guid))
            {
                retVal = new string[] { "uniqueidentifier" };
            }
            else if ((type == typeof(string)) || (type == typeof(char[])))
            {
                // A string or char[] matches any of the six character types, fixed or variable,
                // Unicode or not.
                retVal = new string[] { "nvarchar", "char", "nchar", "ntext", "text", "varchar" };
            }
            else if ((type == typeof(DateTime)) || type == typeof(DateTime?))
            {
                retVal = new string[] { "datetime", "datetime2"};
            }
            else if ((type == typeof(DateTimeOffset)) || type == typeof(DateTimeOffset?))
            {
                retVal = new string[] { "datetimeoffset" };
            }

            return retVal;
        }
    }

    /// <summary>
    /// Row shape for the column query: property names match the selected columns, and nullable ints
    /// accept NULL positions and lengths.
    /// </summary>
    public class MssqlRow_INFORMATION_SCHEMA_COLUMNS
    {
        public int? ORDINAL_POSITION { get; set; }
        public string COLUMN_NAME { get; set; }
        public string DATA_TYPE { get; set; }
        public int? CHARACTER_MAXIMUM_LENGTH { get; set; }
        public string IS_NULLABLE { get; set; }
        public string COLUMN_DEFAULT { get; set; }
    }


}
