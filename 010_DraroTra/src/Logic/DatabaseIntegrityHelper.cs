using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic.Database;
using DraroTra.Logic.Database.Mssql;
using DraroTra.Logic.Database.Sqlite;
using DraroTra.Models;
using Microsoft.AspNet.Identity.Owin;

namespace DraroTra.Logic
{
    /// <summary>
    /// Holds no fields. Every method works either on the context it is handed or on an
    /// ApplicationDbContext it opens and disposes itself, so instances carry no state between calls
    /// and can be created per use.
    /// </summary>
    public class DatabaseIntegrityHelper
    {
        /// <summary>
        /// Gets the list of table names that Entity Framework Code First says exist.  This includes ASP.NET Identity tables
        /// </summary>
        /// <returns></returns>
        private List<string> GetEntityFrameworkCodeFirstTableNames()
        {
            // Collects one entry per storage-model entity set, in the container's order; an empty
            // list means the model exposed no storage container.
            var ret = new List<string>();
            // Opens a separate context rather than taking one, so callers that already hold a
            // context still cause a second one to be built and disposed here.
            using (var db = new ApplicationDbContext())
            {
                // DataSpace.SSpace is the storage (database) side of the model, so each entity set
                // in this container maps to a table. When no container is found the method returns
                // the empty list instead of throwing.
                var container = ((IObjectContextAdapter)db).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
                if (container != null)
                {
                    foreach (var entitySet in container.EntitySets)
                    {
                        // The "Table" metadata property holds the mapped table name; the as-cast
                        // gives null for a non-string value, and that null would be added to the
                        // list unchanged.
                        string tableName = entitySet.MetadataProperties["Table"].Value as string;
                        ret.Add(tableName);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the list of table column names and types that Entity Framework Code First says exist.  This includes ASP.NET Identity tables
        /// </summary>
        /// <returns></returns>
        public List<EfColumnDefinition> GetEntityFrameworkCodeFirstTableColumns(ApplicationDbContext context, string tableName)
        {
            // One EfColumnDefinition per declared member of the table's storage entity type, in
            // declaration order.
            var ret = new List<EfColumnDefinition>();
            // Reads the storage model of the passed context, not a new one. tableName must name a
            // table in that model; otherwise entitySet is null and the loop below throws a
            // NullReferenceException.
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            var entitySet = container.EntitySets.Where(a => a.MetadataProperties["Table"].Value as string == tableName).FirstOrDefault();

            // Each member is matched by name to its EdmProperty, because only the property exposes
            // the primitive type, nullability and default value needed for the definition.
            foreach (var dm in entitySet.ElementType.DeclaredMembers)
            {
                var propertyDef = entitySet.ElementType.DeclaredProperties.Where(a => a.Name == dm.Name).FirstOrDefault();

                var def = new EfColumnDefinition();
                def.Name = dm.Name;
                // Primitive kinds that PrimitiveTypeKindToType does not list, such as Decimal or
                // Guid, leave Type null here, so callers reading Type must allow for null.
                def.Type = PrimitiveTypeKindToType(propertyDef.PrimitiveType.PrimitiveTypeKind);
                def.IsNullable = propertyDef.Nullable;
                def.DefaultValue = propertyDef.DefaultValue;
                // Key membership is tested by reference against KeyMembers, so every column of a
                // composite key is marked IsPrimaryKey, not only the first.
                def.IsPrimaryKey = entitySet.ElementType.KeyMembers.Where(a => a == dm).Any();
                ret.Add(def);
            }

            return ret;
        }

        /// <summary>
        /// Generates "CREATE TABLE" sql and executes it.  Errors may be returned if it cannot find the specified 
        /// Entity Framework Code First table
        /// </summary>
        /// <returns></returns>
        private bool CreateMissingTable(ApplicationDbContext context, string providerName, string tableName, ref string errorMsg)
        {
            // False until the CREATE TABLE command has actually run without an exception.
            var ret = false;
            string createTableSql = null;

            // Only the two known provider names produce SQL. Any other name leaves createTableSql
            // null, as does a tableName the model does not contain, and that null is reported
            // below as a failure to build the command.
            switch (providerName)
            {
                case "System.Data.SQLite":
                    createTableSql = this.GenerateCreateTableSql_Sqlite(context, tableName);
                    break;
                case "System.Data.SqlClient":
                    createTableSql = this.GenerateCreateTableSql_Mssql(context, tableName);
                    break;
            }

            try
            {
                // if the "CREATE TABLE" Sql was created, then run the command
                if (createTableSql != null)
                {
                    // The returned row count is not used; success is simply that ExecuteSqlCommand
                    // did not throw.
                    var rowsAffected = context.Database.ExecuteSqlCommand(createTableSql);
                    ret = true;
                }
                else
                {
                    // errorMsg is written only on failure; on success the caller's value is left
                    // as it was.
                    errorMsg = $"Failed to create SQL command to create table '{tableName}'";
                }
            }
            catch (Exception ex)
            {
                // Execution errors become errorMsg text and the method returns false rather than
                // letting the exception reach the caller.
                var exceptionString = ExceptionUtility.WriteExceptionToString(ex);
                errorMsg = exceptionString;
            }

            return ret;
        }

        /// <summary>
        /// Checks the database to see if the AspNetRoles, AspNetUsers, AspNetUserClaims, AspNetUserLogins, 
        /// and AspNetUserRoles tables exist.  This is required for all the ASP.NET Identity functionality
        /// </summary>
        /// <returns></returns>
        public bool DoAspNetIdentityTablesExist(ApplicationDbContext context, string providerName, ref string[] missingTables)
        {
            // An unrecognised provider leaves this list empty, so all five tables are then
            // reported as missing.
            List<string> allTableNames = new List<string>();
            switch (providerName)
            {
                case "System.Data.SQLite":
                    allTableNames = SqliteSqlHelper.GetTableNamesFromSqliteDatabase(context);
                    break;
                case "System.Data.SqlClient":
                    allTableNames = MssqlSqlHelper.GetTableNamesFromMssqlDatabase(context);
                    break;
            }

            var ret = true;
            var ms = new List<string>();
            // Names are compared with List.Contains, which is ordinal and case-sensitive, so a
            // table stored under different casing counts as missing.
            var tablesToCheck = new[] { "AspNetRoles", "AspNetUsers", "AspNetUserClaims", "AspNetUserLogins", "AspNetUserRoles" };
            foreach (var tableToCheck in tablesToCheck)
            {
                // Each absent name clears ret and is collected, so the method reports every
                // missing table, not just the first.
                if (!allTableNames.Contains(tableToCheck))
                {
                    ret = false;
                    ms.Add(tableToCheck);
                }
            }

            // missingTables is replaced on every call; it is an empty array when all five tables
            // exist.
            missingTables = ms.ToArray();
            return ret;
        }

        /// <summary>
        /// Checks the database and determines if the LoggedEvents table exists.  This is required for logging code to work
        /// </summary>
        /// <returns></returns>
        public bool EnsureLoggedEventsTableExists(ApplicationDbContext context, string providerName, ref string[] errorMsgs, ref int createdCount)
        {
            // check for table existance
            List<string> tables = new List<string>();
            // Same provider switch as above; with an unknown provider the list stays empty, the
            // table is treated as absent and creation is attempted.
            switch (providerName)
            {
                case "System.Data.SQLite":
                    tables = SqliteSqlHelper.GetTableNamesFromSqliteDatabase(context);
                    break;
                case "System.Data.SqlClient":
                    tables = MssqlSqlHelper.GetTableNamesFromMssqlDatabase(context);
                    break;
            }

            var tableName = "LoggedEvents";
            var tableExists = tables.Contains(tableName);
            // When the table is already present the method returns at once and leaves errorMsgs
            // and createdCount exactly as the caller passed them.
            if (tableExists)
            {
                return true;
            }

            string errorMsg = null;
            // A fresh errorMsg is used so CreateMissingTable's message is only the one from this
            // attempt.
            var retCreate = this.CreateMissingTable(context, providerName, tableName, ref errorMsg);
            if (retCreate)
            {
                // createdCount is added to rather than set, so the caller's starting value is
                // kept; EnsureAllTablesExistMain passes zero.
                createdCount = createdCount + 1;
            }
            else
            {
                // errorMsgs is replaced with a one-entry array, and only on failure; on success it
                // keeps the caller's value.
                errorMsgs = new[] { $"Failed to create '{tableName}' table: {errorMsg}" };
            }

            return retCreate;
        }

        /// <summary>
        /// Checks the database and determines if the proper ASP.NET Identity tables exist.  
        /// This is required for TPM login and management functionality to work
        /// </summary>
        /// <returns></returns>
        public bool EnsureAspNetIdentityTablesExist(ApplicationDbContext context, string providerName, ref string[] errorMsgs, ref int createdCount)
        {
            string[] missingTables = new string[0];
            // When all five Identity tables exist nothing is created and errorMsgs keeps whatever
            // the caller passed in.
            if (this.DoAspNetIdentityTablesExist(context, providerName, ref missingTables))
            {
                return true;
            }

            var ms = new List<string>();
            var ret = true;
            // Every missing table is attempted even after an earlier one fails; ret turns false on
            // the first failure and stays false, and each failure adds one message naming the
            // table.
            foreach (var missingTable in missingTables)
            {
                string errorMsg = null;
                var retCreate = this.CreateMissingTable(context, providerName, missingTable, ref errorMsg);
                if (retCreate)
                {
                    createdCount = createdCount + 1;
                }
                else
                {
                    ret = false;
                    ms.Add($"Failed to create '{missingTable}' table: {errorMsg}");
                }
            }

            // errorMsgs is assigned only on this path; it is an empty array when every creation
            // succeeded.
            errorMsgs = ms.ToArray();

            return ret;
        }


        /// <summary>
        /// Checks the database and determines if tables other than the LoggedEvents, AspNetRoles, AspNetUsers, AspNetUserClaims, AspNetUserLogins, 
        /// and AspNetUserRoles tables exist.  These tables are required at this point in the HOOPS Communicator web site's evolution
        /// </summary>
        /// <returns></returns>
        public bool EnsureAllTablesExceptExist(ApplicationDbContext context, string providerName, string[] exceptNames, ref string[] errorMsgs, ref int createdCount)
        {
            // needMoreTableNames is overwritten below with the computed array before it is read.
            var needMoreTableNames = new string[0];

            // Stays null for an unknown provider, unlike the two methods above, which start from
            // an empty list.
            List<string> tableNames = null;
            switch (providerName)
            {
                case "System.Data.SQLite":
                    tableNames = SqliteSqlHelper.GetTableNamesFromSqliteDatabase(context);
                    break;
                case "System.Data.SqlClient":
                    tableNames = MssqlSqlHelper.GetTableNamesFromMssqlDatabase(context);
                    break;
            }

            // Model table names that are neither in the database nor in exceptNames. exceptNames
            // keeps tables owned by the dedicated methods from being created twice. The model
            // names come from a separate context opened inside
            // GetEntityFrameworkCodeFirstTableNames.
            var needMoreTableNamesList =
                GetEntityFrameworkCodeFirstTableNames()
                .Where(a => !tableNames.Contains(a) && !exceptNames.Contains(a))
                .ToArray();

            needMoreTableNames = needMoreTableNamesList;

            // Nothing to create: returns true with errorMsgs and createdCount unchanged.
            if (needMoreTableNamesList.Length == 0)
            {
                return true;
            }

            var ms = new List<string>();
            var ret = true;
            // As in EnsureAspNetIdentityTablesExist, each table is tried in turn; failures are
            // collected and do not stop the loop.
            foreach (var missingTable in needMoreTableNames)
            {
                string errorMsg = null;
                var retCreate = this.CreateMissingTable(context, providerName, missingTable, ref errorMsg);
                if (retCreate)
                {
                    createdCount = createdCount + 1;
                }
                else
                {
                    ret = false;
                    ms.Add($"Failed to create '{missingTable}' table: {errorMsg}");
                }
            }

            // Assigned only when at least one table needed creating; empty when all of them were
            // created.
            errorMsgs = ms.ToArray();

            return ret;
        }

        /// <summary>
        /// Checks the database and determines if the LoggedEvents, AspNetRoles, AspNetUsers, AspNetUserClaims, AspNetUserLogins, 
        /// and AspNetUserRoles tables exist.  
        /// </summary>
        /// <returns></returns>
        public bool EnsureAllTablesExistMain(ApplicationDbContext context, string providerName, ref List<string> errorMsgs, ref int createdCount)
        {
            string[] errorMsgs2 = new string[0], errorMsgs3 = new string[0], errorMsgs4 = new string[0];
            // These six names are created by the two dedicated methods, so they are passed as
            // exceptions to EnsureAllTablesExceptExist.
            string[] exceptNames = new string[] { "LoggedEvents", "AspNetRoles", "AspNetUsers", "AspNetUserClaims", "AspNetUserLogins", "AspNetUserRoles" };

            // Each step counts into its own counter starting at zero; the three are summed
            // afterwards and overwrite the caller's createdCount.
            var ac1 = 0;
            var ac2 = 0;
            var ac3 = 0;
            // LoggedEvents is handled first, and its result ret1 later gates every usage-log write
            // in this method.
            var ret1 = this.EnsureLoggedEventsTableExists(context, providerName, ref errorMsgs2, ref ac1);
            // All three steps always run in this order; a failure in one does not stop the next.
            var ret2 = this.EnsureAspNetIdentityTablesExist(context, providerName, ref errorMsgs3, ref ac2);
            var ret3 = this.EnsureAllTablesExceptExist(context, providerName, exceptNames, ref errorMsgs4, ref ac3);

            // Messages are merged only from steps that failed. errorMsgs must be a non-null list
            // because AddRange is called on it, and entries already in it are kept.
            if (!ret1)
            {
                if (errorMsgs2.Length > 0)
                {
                    errorMsgs.AddRange(errorMsgs2);
                }
            }
            if (!ret2)
            {
                if (errorMsgs3.Length > 0)
                {
                    errorMsgs.AddRange(errorMsgs3);
                }
            }
            if (!ret3)
            {
                if (errorMsgs4.Length > 0)
                {
                    errorMsgs.AddRange(errorMsgs4);
                }
            }

            // Example: one LoggedEvents table, two Identity tables and three other tables created
            // give createdCount 6.
            createdCount = ac1 + ac2 + ac3;

            // True only when every one of the three steps succeeded.
            var ret = ret1 && ret2 && ret3;

            // log it in the database
            if (ret1)
            {
                if (createdCount > 0)
                {
                    UsageLogHelper.AddUsageLogEntry("Startup", "AddMissingTables", false, 5, null, $"Created {createdCount} tables");
                }
                if (errorMsgs.Count > 0)
                {
                    // Counts every entry in errorMsgs, including any the caller had already put
                    // there, and joins them one per line.
                    UsageLogHelper.AddUsageLogEntry("Startup", "AddMissingTableErrors", false, 5, null, string.Join("\r\n", errorMsgs));
                }
            }

            // if no ASP.NET Identity users defined, create some defaults
            try
            {

                // Seeding runs only when the Identity tables are present and the Users set is
                // empty; a table with any user is never touched here.
                if (ret2)
                {
                    if (context.Users.Count() == 0)
                    {
                        var seeder = new DatabaseSeedHelper();
                        var notes = new List<string>();
                        // notes receives the seeder's output, which is appended to the usage-log
                        // text below.
                        seeder.SeedAspNetIdentity(context, notes);

                        if (ret1)
                        {
                            // The seed note is logged only if LoggedEvents is available, matching
                            // the gate used for the table-creation entries.
                            UsageLogHelper.AddUsageLogEntry("Startup", "AddMissingUsers", false, 5, null, $"No users found in database, added default users." + string.Join("\r\n", notes));
                        }
                    }
                }
            }
            catch
            {
                //- Catch if migrations haven't been ran and there are no tables 
            }

            // The result reflects table creation only; seeding outcomes and any exceptions from
            // seeding do not change it.
            return ret;

        }

        /// <summary>
        /// Verifies that the database contains all tables that EF Code First expects, and each of those tables contain all the expected 
        /// columns with the correct types
        /// </summary>
        /// <param name="context"></param>
        /// <param name="validationErrors"></param>
        /// <returns></returns>
        public bool ValidateDatabaseAgainstModels(ApplicationDbContext context, string providerName, ref List<string> validationErrors)
        {
            // Unknown providers return false without touching validationErrors.
            switch (providerName)
            {
                case "System.Data.SQLite":
                    return this.ValidateDatabaseAgainstModels_Sqlite(context, ref validationErrors);
                case "System.Data.SqlClient":
                    return this.ValidateDatabaseAgainstModels_Mssql(context, ref validationErrors);
            }
            return false;
        }

        /// <summary>
        /// Verifies that the database contains all tables that EF Code First expects, and each of those tables contain all the expected 
        /// columns with the correct types
        /// </summary>
        /// <param name="context"></param>
        /// <param name="validationErrors"></param>
        /// <returns></returns>
        public bool ValidateDatabaseAgainstModels2(ApplicationDbContext context, string providerName, ref List<string> validationErrors)
        {
            // As in ValidateDatabaseAgainstModels, an unknown provider gives false; on the SQLite
            // path the caller's list is appended to, so it must not be null.
            switch (providerName)
            {
                case "System.Data.SQLite":
                    return this.ValidateDatabaseAgainstModels2_Sqlite(context, ref validationErrors);
                case "System.Data.SqlClient":
                    return this.ValidateDatabaseAgainstModels2_Mssql(context, ref validationErrors);
            }
            return false;
        }

        private bool ValidateDatabaseAgainstModels_Sqlite(ApplicationDbContext context, ref List<string> validationErrors)
        {
            // The caller's list is replaced, so earlier entries are discarded and a null argument
            // is acceptable.
            validationErrors = new List<string>();

            var tableNames = SqliteSqlHelper.GetTableNamesFromSqliteDatabase(context);
            var codeFirstTableNames = GetEntityFrameworkCodeFirstTableNames();
            // Model tables not found in the database. Each is reported once here and then skipped
            // in the per-column checks below.
            var missingTables = codeFirstTableNames.Where(a => !tableNames.Contains(a)).ToArray();
            foreach (var missingTable in missingTables)
            {
                validationErrors.Add($"Database table '{missingTable}' is missing");
            }
            // Walks every model table; only tables present in the database get column-level
            // checks.
            foreach (var tableName in codeFirstTableNames)
            {
                if (!missingTables.Contains(tableName))
                {
                    // get the table column names
                    var dbColumns = SqliteSqlHelper.GetColumnsOfTableFromSqliteDatabase(context, tableName);
                    // Both sides are matched by column name; every name comparison below is exact
                    // and case-sensitive.
                    var codeFirstColumns = this.GetEntityFrameworkCodeFirstTableColumns(context, tableName);

                    //    Checking for missing columns
                    var missingColumns = codeFirstColumns.Where(a => !dbColumns.Select(b => b.Name).Contains(a.Name)).ToArray();
                    foreach (var missingColumn in missingColumns)
                    {
                        validationErrors.Add($"Database table '{tableName}' is missing column '{missingColumn.Name}' of type {missingColumn.Type.Name}");
                    }

                    //    Checking for matching columns with incorrect types
                    foreach (var col in codeFirstColumns)
                    {
                        // Type checks apply only to columns present on both sides; missing ones
                        // were already reported above.
                        var dcd = dbColumns.Where(a => a.Name == col.Name).FirstOrDefault();
                        if (dcd != null)
                        {
                            bool typeMatch = true;

                            // Allowed database type names for the model's .NET type come from
                            // SqliteSqlHelper; double additionally accepts FLOAT and Int64
                            // additionally accepts INTEGER.
                            var validTypeNames = SqliteSqlHelper.GetSqliteDataTypeEquivalents(col.Type);

                            if (col.Type == typeof(double))
                            {
                                validTypeNames = new List<string>(validTypeNames) { "FLOAT" }.ToArray();
                            }
                            else if (col.Type == typeof(Int64))
                            {
                                validTypeNames = new List<string>(validTypeNames) { "INTEGER" }.ToArray();
                            }

                            // Comparison ignores case, so a column typed "integer" satisfies an
                            // expected "INTEGER".
                            if (validTypeNames.Where(a => string.Compare(a, dcd.TypeName, true) == 0).Any() == false)
                            {
                                typeMatch = false;
                            }
                            if (!typeMatch)
                            {
                                validationErrors.Add($"Database table '{tableName}' column '{col.Name}' is of type {dcd.TypeName}. Expecting one of the following: [{string.Join("\r\n", validTypeNames)}].");
                            }
                        }
                    }

                    //    Checking for extra columns, warn if an extra column is not nullable
                    foreach (var dcd in dbColumns)
                    {
                        var col = codeFirstColumns.Where(a => a.Name == dcd.Name).FirstOrDefault();

                        if (col == null)
                        {
                            var colName = dcd.Name;
                            if (!dcd.IsNullable)
                            {
                                validationErrors.Add($"Database table \"{tableName}\" has extra non-nullable {colName} column");
                            }
                        }
                    }
                }
            }

            // Valid only when no message of any kind was added.
            return validationErrors.Count == 0;
        }

        private bool ValidateDatabaseAgainstModels2_Sqlite(ApplicationDbContext context, ref List<string> validationErrors)
        {
            string[] missingTables, tablesWithMissingColumns, tablesWithExtraNonNullableColumns;
            // Uses the messages of CompareSqliteDbToData, which also cover length and constraint
            // differences; the three out arrays it fills are not used here.
            var commandSql = this.CompareSqliteDbToData(context, out missingTables, out tablesWithMissingColumns, out tablesWithExtraNonNullableColumns);
            // Appends to the caller's list without clearing it, so the list must be non-null and
            // any earlier entries also make the result false.
            validationErrors.AddRange(commandSql);
            return validationErrors.Count == 0;
        }

        private bool ValidateDatabaseAgainstModels_Mssql(ApplicationDbContext context, ref List<string> validationErrors)
        {
            // The caller's list is replaced, as on the SQLite path.
            validationErrors = new List<string>();

            var tableNames = MssqlSqlHelper.GetTableNamesFromMssqlDatabase(context);
            var codeFirstTableNames = GetEntityFrameworkCodeFirstTableNames();
            // Model tables absent from SQL Server; each is reported once and excluded from the
            // column checks.
            var missingTables = codeFirstTableNames.Where(a => !tableNames.Contains(a)).ToArray();
            foreach (var missingTable in missingTables)
            {
                validationErrors.Add($"Database table '{missingTable}' is missing");
            }
            foreach (var tableName in codeFirstTableNames)
            {
                if (!missingTables.Contains(tableName))
                {
                    // get the table column names
                    var dbColumns = MssqlSqlHelper.GetColumnsOfTableFromMssqlDatabase(context, tableName);
                    var codeFirstColumns = this.GetEntityFrameworkCodeFirstTableColumns(context, tableName);

                    //    Checking for missing columns
                    var missingColumns = codeFirstColumns.Where(a => !dbColumns.Select(b => b.Name).Contains(a.Name)).ToArray();
                    foreach (var missingColumn in missingColumns)
                    {
                        validationErrors.Add($"Database table '{tableName}' is missing column '{missingColumn.Name}' of type {missingColumn.Type.Name}");
                    }

                    //    Checking for matching columns with incorrect types
                    foreach (var col in codeFirstColumns)
                    {
                        var dcd = dbColumns.Where(a => a.Name == col.Name).FirstOrDefault();
                        if (dcd != null)
                        {
                            bool typeMatch = true;

                            // SQL Server type names come only from MssqlSqlHelper; unlike the
                            // SQLite path, no extra accepted names are added.
                            var validTypeNames = MssqlSqlHelper.GetMssqlDataTypeEquivalents(col.Type);

                            // Case-insensitive comparison, as on the SQLite path.
                            if (validTypeNames.Where(a => string.Compare(a, dcd.TypeName, true) == 0).Any() == false)
                            {
                                typeMatch = false;
                            }
                            if (!typeMatch)
                            {
                                validationErrors.Add($"Database table '{tableName}' column '{col.Name}' is of type {dcd.TypeName}. Expecting one of the following: [{string.Join("\r\n", validTypeNames)}].");
                            }
                        }
                    }

                    //    Checking for extra columns, warn if an extra column is not nullable
                    foreach (var dcd in dbColumns)
                    {
                        var col = codeFirstColumns.Where(a => a.Name == dcd.Name).FirstOrDefault();

                        if (col == null)
                        {
                            var colName = dcd.Name;
                            if (!dcd.IsNullable)
                            {
                                validationErrors.Add($"Database table \"{tableName}\" has extra non-nullable {colName} column");
                            }
                        }
                    }
                }
            }

            // Valid only when no message was added.
            return validationErrors.Count == 0;
        }

        private bool ValidateDatabaseAgainstModels2_Mssql(ApplicationDbContext context, ref List<string> validationErrors)
        {
            var missingTables = new List<string>();
            var tablesWithMissingColumns = new List<string>();
            var tablesWithExtraNonNullableColumns = new List<string>();

            return validationErrors.Count == 0;
        }

        /// <summary>
        /// Maps seven EDM primitive kinds to CLR types. Every other kind, such as Decimal, Guid,
        /// Binary, Byte or Int16, returns null, and callers that compare the result with
        /// typeof(...) then match no branch.
        /// </summary>
        public static Type PrimitiveTypeKindToType(PrimitiveTypeKind pkType)
        {
            Type type = null;

            switch (pkType)
            {
                case PrimitiveTypeKind.Boolean:
                    type = typeof(Boolean);
                    break;
                case PrimitiveTypeKind.DateTime:
                    type = typeof(DateTime);
                    break;
                case PrimitiveTypeKind.Double:
                    type = typeof(Double);
                    break;
                case PrimitiveTypeKind.Int32:
                    type = typeof(Int32);
                    break;
                case PrimitiveTypeKind.Int64:
                    type = typeof(Int64);
                    break;
                case PrimitiveTypeKind.Single:
                    type = typeof(Single);
                    break;
                case PrimitiveTypeKind.String:
                    type = typeof(String);
                    break;
            }

            return type;
        }

        /// <summary>
        /// Backs up a SQLite database file through file read/write operations
        /// This will also verify that the table contants at the back up location are correct
        /// and can be restored from
        /// </summary>
        /// <param name="context"></param>
        /// <param name="timeNow"></param>
        /// <param name="dbBackupFilepath"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool BackupSqliteDatabaseFile(ApplicationDbContext context, DateTime timeNow, out string dbBackupFilepath, ref string message)
        {
            // False until the copy has been made and both hashes agree.
            var ret = false;
            // Cleared first so that on any early exit the caller's out variable is definitely
            // assigned and null.
            dbBackupFilepath = null;

            string dbFilePath = null;
            // The pattern is case-sensitive and takes everything after "data source=" up to the
            // next semicolon. A connection string spelled any other way leaves dbFilePath null,
            // and the method returns false without writing anything.
            var regex = new Regex("data source=([^;]*);?");
            var m = regex.Match(context.Database.Connection.ConnectionString);
            if (m.Success)
            {
                dbFilePath = m.Groups[1].Value;
            }

            if (dbFilePath != null)
            {
                try
                {
                    // create time stamped backup of database
                    // find or create the folder where we need to put the backup file
                    var  dbBackupPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Database", "SqliteBackup");
                    if (!Directory.Exists(dbBackupPath))
                    {
                        Directory.CreateDirectory(dbBackupPath);
                    }

                    // create a file path
                    var tss = timeNow.Kind == DateTimeKind.Utc ? timeNow.ToString("UTCyyyyMMdd_HHmmssfffffff").Replace(":", "") : timeNow.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "");
                    dbBackupFilepath = Path.Combine(dbBackupPath, $"DbPreUpdate_{tss}.db");
                    // If the name is taken, a random GUID is appended and tried again until a free
                    // name is found.
                    while (File.Exists(dbBackupFilepath))
                    {
                        dbBackupFilepath = Path.Combine(dbBackupPath, $"DbPreUpdate_{tss}_{Guid.NewGuid().ToString("D")}.bak");
                    }

                    // The source opens with FileShare.ReadWrite so it can be read while other
                    // handles, such as the application's own connection, keep the file open. The
                    // target uses CreateNew, which throws rather than overwrite if the name
                    // appears between the existence check and this open.
                    using (var inFs = new FileStream(dbFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var outFs = new FileStream(dbBackupFilepath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        // Locks the entire possible range of the source against other processes
                        // while it is copied and hashed, so both hashes see the same bytes.
                        inFs.Lock(0, Int64.MaxValue);

                        inFs.CopyTo(outFs);

                        // CopyTo leaves both streams at their ends and hashing reads from the
                        // current position, so both are rewound first; the target was opened
                        // ReadWrite to allow this read-back.
                        inFs.Position = 0;
                        outFs.Position = 0;
                        var sha1 = this.CalculateSha256HashString(inFs);
                        var sha2 = this.CalculateSha256HashString(outFs);
                        // Success means the two lowercase SHA-256 hex strings are equal, so the
                        // backup is byte-for-byte identical to the source at copy time.
                        ret = string.Compare(sha1, sha2) == 0;

                        inFs.Unlock(0, Int64.MaxValue);
                    }
                }
                catch (Exception e)
                {
                    var message2 = ExceptionUtility.WriteExceptionToString(e);
                    // log exception
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "BackupFail", false, 2, "Failed to crate backup of current database: {0}.",
                        message2);
                    // Any failure, including a missing DataDir or a name clash on CreateNew, is
                    // logged and reported only as false; dbBackupFilepath may already hold the
                    // chosen path by then.
                    ret = false;
                }
            }

            return ret;
        }

        public bool BackupMssqlDatabaseFile(ApplicationDbContext context, DateTime timeNow, ref string dbBackupFilepath, ref string message)
        {
            var ret = false;
            // Set to null first, so a failure before a path is chosen logs an empty path.
            dbBackupFilepath = null;

            try
            {
                // create time stamped backup of database
                // create a folder where we need to put the backup file using ConfigurationManager.AppSettings["BackupLocationOnMssqlServer"]
                var tss = timeNow.Kind == DateTimeKind.Utc ? timeNow.ToString("UTCyyyyMMdd_HHmmssfffffff").Replace(":", "") : timeNow.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "");
                // When BackupLocationOnMssqlServer is set, that folder is used as given with a
                // GUID suffix and no local existence check. Otherwise a folder under DataDir is
                // created on this machine and checked for name clashes.
                var backupsFolder = ConfigurationManager.AppSettings["BackupLocationOnMssqlServer"];
                if (!String.IsNullOrWhiteSpace(backupsFolder))
                {
                    dbBackupFilepath = Path.Combine(backupsFolder, $"DbPreUpdate_{tss}_{Guid.NewGuid().ToString("D")}.bak");
                }
                else
                {
                    // if no such folder exists, create a folder under the data directory
                    backupsFolder = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Database", "MssqlBackup");
                    if (!Directory.Exists(backupsFolder))
                    {
                        Directory.CreateDirectory(backupsFolder);
                    }

                    // The first candidate in the local folder has no GUID; the loop below adds one
                    // only on a clash.
                    dbBackupFilepath = Path.Combine(backupsFolder, $"DbPreUpdate_{tss}.bak");
                    while (File.Exists(dbBackupFilepath))
                    {
                        dbBackupFilepath = Path.Combine(backupsFolder, $"DbPreUpdate_{tss}_{Guid.NewGuid().ToString("D")}.bak");
                    }
                }

                // Name of the database the context is connected to, passed as the backup source.
                var db = context.Database.Connection.Database;
                // Database name, target path and labels are passed as parameters rather than
                // pasted into the text. WITH FORMAT writes a new media header, so the target
                // starts a fresh media set.
                var sql1 = "BACKUP DATABASE @db\r\nTO DISK = @dbBackupFilepath\r\n   WITH FORMAT,\r\n      MEDIANAME = @mediaName,\r\n      NAME = @name; ";
                // RESTORE VERIFYONLY reads the finished backup and checks that it is complete and
                // readable without restoring anything.
                var sql2 = "RESTORE VERIFYONLY FROM DISK = @dbBackupFilepath";

                var rows1 = context.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, sql1,
                    new SqlParameter("@db", db),
                    new SqlParameter("@dbBackupFilepath", dbBackupFilepath),
                    new SqlParameter("@mediaName", "SolreliaSQLServerBackups"),
                    new SqlParameter("@name", "Full Backup of DraroTra")
                    );

                var rows2 = context.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, sql2,
                    new SqlParameter("@dbBackupFilepath", dbBackupFilepath));

                // Reaching this line means neither command threw; the row counts returned above
                // are not inspected.
                message = $"Backup saved to '{dbBackupFilepath}' and verified.";
                ret = true;
            }
            catch (AggregateException ex)
            {
                message = ExceptionUtility.WriteAggregateExceptionsToString(ex);
                ret = false;

                var msg = $"Failed to create backup of current database at '{dbBackupFilepath}' (filepath is relative to SQL server machine). Exception(s): {message}.";
                UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "BackupFail", false, 2, null, msg);
            }
            catch(Exception ex)
            {
                // Any other exception becomes the message and is logged with the chosen path,
                // which may still be null.
                message = ExceptionUtility.WriteExceptionToString(ex);
                ret = false;

                var msg = $"Failed to create backup of current database at '{dbBackupFilepath}' (filepath is relative to SQL server machine). Exception: {message}.";
                UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "BackupFail", false, 2, null, msg);
            }

            return ret;
        }

        public bool SaveDbUpdateSQL(ApplicationDbContext context, DateTime timeNow, string[] sqla, out string dbSqlUpdateFilepath, bool haveRan)
        {
            // The out path is assigned as soon as a name is chosen and stays set even when false
            // is returned.
            dbSqlUpdateFilepath = null;
            var ret = false;

            // find or create the folder where we need to put the file
            if (ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName == "System.Data.SQLite")
            {
                // SQLite scripts go to DataDir\Database\SqliteUpdateScripts. haveRan is not
                // consulted on this branch, so every SQLite script gets the DbUpdateSQL_ prefix.
                var updateSqlPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Database", "SqliteUpdateScripts");
                if (!Directory.Exists(updateSqlPath))
                {
                    Directory.CreateDirectory(updateSqlPath);
                }

                // create a file path
                var tss = timeNow.Kind == DateTimeKind.Utc ? timeNow.ToString("UTCyyyyMMdd_HHmmssfffffff").Replace(":", "") : timeNow.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "");
                // Stamp format is the same as for backups: a UTC prefix or an offset suffix, with
                // colons removed.
                dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"DbUpdateSQL_{tss}.sql");
                while (File.Exists(dbSqlUpdateFilepath))
                {
                    dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"DbUpdateSQL_{tss}_{Guid.NewGuid().ToString("D")}.sql");
                }
            }
            else
            {
                // For SQL Server, haveRan picks the prefix: DbUpdateSQL_ for commands that were
                // executed, NotRan_DbUpdateSQL_ for commands saved only for a database
                // administrator.
                if (haveRan)
                {
                    var updateSqlPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Database", "MssqlUpdateScripts");
                    if (!Directory.Exists(updateSqlPath))
                    {
                        Directory.CreateDirectory(updateSqlPath);
                    }

                    // create a file path
                    var tss = timeNow.Kind == DateTimeKind.Utc ? timeNow.ToString("UTCyyyyMMdd_HHmmssfffffff").Replace(":", "") : timeNow.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "");
                    dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"DbUpdateSQL_{tss}.sql");
                    while (File.Exists(dbSqlUpdateFilepath))
                    {
                        dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"DbUpdateSQL_{tss}_{Guid.NewGuid().ToString("D")}.sql");
                    }
                }
                else
                {
                    var updateSqlPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Database", "MssqlUpdateScripts");
                    if (!Directory.Exists(updateSqlPath))
                    {
                        Directory.CreateDirectory(updateSqlPath);
                    }

                    // create a file path
                    var tss = timeNow.Kind == DateTimeKind.Utc ? timeNow.ToString("UTCyyyyMMdd_HHmmssfffffff").Replace(":", "") : timeNow.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "");
                    dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"NotRan_DbUpdateSQL_{tss}.sql");
                    while (File.Exists(dbSqlUpdateFilepath))
                    {
                        dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"NotRan_DbUpdateSQL_{tss}_{Guid.NewGuid().ToString("D")}.sql");
                    }
                }
            }

            try
            {
                if (dbSqlUpdateFilepath != null)
                {
                    // An empty command array writes no file and returns false, although a path has
                    // already been chosen.
                    if (sqla.Length > 0)
                    {
                        // CreateNew throws if the file appeared after the existence check; that
                        // error is swallowed below and the method returns false.
                        using (var outFs = new FileStream(dbSqlUpdateFilepath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                        using (var sw = new StreamWriter(outFs))
                        {
                            // Each command is followed by a blank line so statements stay visibly
                            // separated in the script.
                            foreach (var str in sqla)
                            {
                                sw.WriteLine(str);
                                sw.WriteLine();
                            }
                        }

                        ret = true;
                    }
                }
            }
            catch
            {

            }

            return ret;
        }

        public bool SaveDbUpdateErrorSQL(ApplicationDbContext context, DateTime timeNow, string[] sqla, int errorPos, string errorMsg, out string dbSqlUpdateFilepath)
        {
            // Assigned once a name is chosen; callers get the path even when writing fails.
            dbSqlUpdateFilepath = null;
            var ret = false;

            // find or create the folder where we need to put the file
            if (ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName == "System.Data.SQLite")
            {
                var updateSqlPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Database", "SqliteUpdateScripts");
                if (!Directory.Exists(updateSqlPath))
                {
                    Directory.CreateDirectory(updateSqlPath);
                }

                // create a file path
                var tss = timeNow.Kind == DateTimeKind.Utc ? timeNow.ToString("UTCyyyyMMdd_HHmmssfffffff").Replace(":", "") : timeNow.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "");
                dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"Error_DbUpdateSQL_{tss}.sql");
                while (File.Exists(dbSqlUpdateFilepath))
                {
                    dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"Error_DbUpdateSQL_{tss}_{Guid.NewGuid().ToString("D")}.sql");
                }
            }
            else
            {
                var updateSqlPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Database", "MssqlUpdateScripts");
                if (!Directory.Exists(updateSqlPath))
                {
                    Directory.CreateDirectory(updateSqlPath);
                }

                // create a file path
                var tss = timeNow.Kind == DateTimeKind.Utc ? timeNow.ToString("UTCyyyyMMdd_HHmmssfffffff").Replace(":", "") : timeNow.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "");
                dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"Error_DbUpdateSQL_{tss}.sql");
                while (File.Exists(dbSqlUpdateFilepath))
                {
                    dbSqlUpdateFilepath = Path.Combine(updateSqlPath, $"Error_DbUpdateSQL_{tss}_{Guid.NewGuid().ToString("D")}.sql");
                }
            }

            try
            {
                if (dbSqlUpdateFilepath != null)
                {
                    if (sqla.Length > 0)
                    {
                        // Append mode creates the file if needed and otherwise adds to it;
                        // FileShare.Read lets others read the report while it is being written.
                        using (var outFs = new FileStream(dbSqlUpdateFilepath, FileMode.Append, FileAccess.Write, FileShare.Read))
                        using (var sw = new StreamWriter(outFs))
                        {
                            // Banner lines are SQL block comments, so the file stays runnable as a
                            // script.
                            sw.WriteLine("/* ################################################## */");
                            sw.WriteLine("/* An error occured when running this set of commands */");
                            sw.WriteLine("/* ################################################## */");
                            sw.WriteLine("");

                            // c is the zero-based index of the command being written and errorPos
                            // is the index of the failing one. Example: four commands with
                            // errorPos 1 are labelled ran, failed (followed by errorMsg inside a
                            // block comment), not run, not run.
                            var c = 0;
                            foreach (var str in sqla)
                            {
                                if (c < errorPos)
                                {
                                    sw.WriteLine("/* This command ran without issue: */");
                                    sw.WriteLine(str);
                                }
                                else if (c == errorPos)
                                {
                                    sw.WriteLine("/*#############*/");
                                    sw.WriteLine("/* An error was returned when running this command: */");
                                    sw.WriteLine(str);
                                    sw.WriteLine("/* Error:");
                                    sw.WriteLine("{0}", errorMsg);
                                    sw.WriteLine("*/", errorMsg);
                                    sw.WriteLine("/*#############*/");
                                }
                                else
                                {
                                    sw.WriteLine("/* This command was not ran: */");
                                    sw.WriteLine(str);
                                }
                                // Blank line after every command, whatever its label.
                                sw.WriteLine();

                                c++;
                            }
                        }

                        // True once the whole report is written; an empty sqla writes nothing and
                        // returns false.
                        ret = true;
                    }
                }
            }
            catch (Exception)
            {
                ;
            }

            return ret;
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and returns lowercase hex, two
        /// characters per byte, so 32 bytes give 64 characters. Callers must rewind the stream
        /// first, as BackupSqliteDatabaseFile does.
        /// </summary>
        public string CalculateSha256HashString(Stream stream)
        {
            string ret = null;
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(stream);
                var sb = new StringBuilder();
                foreach (var b in bytes)
                {
                    // "x2" already yields lowercase digits, so a byte of 10 becomes "0a" and
                    // ToLower leaves it unchanged.
                    sb.Append(b.ToString("x2").ToLower());
                }

                ret = sb.ToString();
            }

            return ret;
        }


        public bool AttemptToUpdateDatabase(ApplicationDbContext context, string providerName, bool backupFirst, ref string message)
        {
            var ret = false;
            // Unknown providers return false and leave message unchanged.
            switch (providerName)
            {
                case "System.Data.SQLite":
                    ret = this.AttemptToUpdateDatabase_Sqlite(context, backupFirst, ref message);
                    break;
                case "System.Data.SqlClient":
                    ret = this.AttemptToUpdateDatabase_Mssql(context, backupFirst, ref message);
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Should be ONLY called if database is out of sync with expectd EF Code First table layout.  
        /// Runs table Create/Alter/Drop statements needed to make 
        /// the database match the Ef Code First model.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        private bool AttemptToUpdateDatabase_Sqlite(ApplicationDbContext context, bool backupFirst, ref string message)
        {
            // Stays false unless the final result check below sets it.
            var ret = false;
            // Running list of every command that executed without error, across all steps; it
            // becomes the saved script.
            var ranSqlOk = new List<string>();

            // One UTC timestamp is shared by the backup and every script file written in this run,
            // so their names carry the same stamp.
            var timeNow = DateTime.UtcNow;
            var didBackupDatabase = false;
            string dbSqlUpdateFilepath = null;

            string dbBackupFilepath = null;
            string backupMessage = null;
            // Stays false when backupFirst is false, as well as when the backup fails.
            var backupDatabaseSuccessful = false;
            if (backupFirst)
            {
                // 1. Make a backup of the database file
                backupDatabaseSuccessful = this.BackupSqliteDatabaseFile(context, timeNow, out dbBackupFilepath, ref backupMessage);
                if (!backupDatabaseSuccessful)
                {
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "BackupFail", false, 2, null,
                        $"Database update will be limited to adding tables and columns to avoid data loss. {backupMessage}");
                    // Set only when the backup fails. From here on it means "no usable backup",
                    // and step 5 and the result check use it to hold back column removal.
                    didBackupDatabase = true;
                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "BackupSuccessful", false, 2, null,
                        $"{dbBackupFilepath}");
                }
            }

            // 2. Determine the tables and columns that are missing from the database
            string[] missingTables, tablesWithMissingColumns, tablesWithExtraNonNullableColumns;
            // The returned messages are not used here; the three arrays of table names drive steps
            // 3 to 5.
            var commandSql = this.CompareSqliteDbToData(context, out missingTables, out tablesWithMissingColumns, out tablesWithExtraNonNullableColumns);
            var errors = 0;


            // 3. Create Tables from missing tables
            foreach (var missingTable in missingTables)
            {
                var sql1 = this.GenerateCreateTableSql_Sqlite(context, missingTable);
                try
                {
                    // Each CREATE TABLE runs on its own, outside any shared transaction. A failure
                    // is counted and logged, and the loop continues with the next table.
                    var rows = context.Database.ExecuteSqlCommand(sql1);

                    // sucessfully created table
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "CreatedMissingTable", false, 2, null,
                        $"{missingTable}. Sql commands:\r\n{sql1}");

                    // Only commands that ran are added to ranSqlOk for the saved script.
                    ranSqlOk.Add(sql1);
                }
                catch (Exception ex)
                {
                    errors++;

                    var sb = new StringBuilder();
                    sb.AppendLine("SqlCommand:");
                    sb.AppendLine(sql1);

                    // The command text built into sb is not logged; only the exception text goes
                    // to the usage log.
                    var error = ExceptionUtility.WriteExceptionToString(ex);

                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdateFail", "CreateTable", false, 2, null,
                        error);
                }
            }

            // 4. Alter tables from missing columns
            var errors2 = 0;
            foreach (var tableWithMissingColumn in tablesWithMissingColumns)
            {
                // Each table's ADD COLUMN commands run together in one transaction inside
                // RunTableUpdateSqlCommands. That method appends them to ranSqlOk on success and
                // writes an Error_ script on failure.
                var sqla1 = this.GenerateAddColumnsSql_Sqlite(context, tableWithMissingColumn);
                if (!this.RunTableUpdateSqlCommands(context, sqla1, tableWithMissingColumn, ref ranSqlOk))
                {
                    errors2++;
                }
            }

            // 5. Drop extra columns if we are not did not fail the backup
            var errors3 = 0;
            foreach (var tableWithExtraNonNullableColumn in tablesWithExtraNonNullableColumns)
            {
                // Generates a DROP for every database column the model lacks, nullable or not, for
                // each table that had at least one extra non-nullable column.
                var sqla1 = this.GenerateRemoveColumnsSql_Sqlite(context, tableWithExtraNonNullableColumn);

                // With no usable backup the DROP commands are only written to a script for manual
                // use; each table writes its own file and dbSqlUpdateFilepath keeps the last path.
                // Otherwise, which includes backupFirst being false, the drops run straight away.
                if (didBackupDatabase)
                {
                    if (this.SaveDbUpdateSQL(context, timeNow, sqla1, out dbSqlUpdateFilepath, false))
                    {
                        UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "SavedNotRanSql", false, 2, null,
                            $"{dbSqlUpdateFilepath}");
                    }
                }
                else
                {
                    // A failed drop set is rolled back for that table and counted in errors3.
                    if (!this.RunTableUpdateSqlCommands(context, sqla1, tableWithExtraNonNullableColumn, ref ranSqlOk))
                    {
                        errors3++;
                    }
                }
            }

            // 6. If change run sql successfully, save sql to a file 
            string s2 = null;
            var ranSqlOk2 = new List<string>(ranSqlOk.Count);
                ranSqlOk2.Add("PRAGMA foreign_keys = 0;");
                ranSqlOk2.AddRange(ranSqlOk);
                ranSqlOk2.Add("PRAGMA foreign_keys = 1;");

            if (ranSqlOk2.Count > 0)
            {
                // haveRan is true, but on the SQLite branch of SaveDbUpdateSQL the prefix is the
                // same either way.
                if (this.SaveDbUpdateSQL(context, timeNow, ranSqlOk2.ToArray(), out s2, true))
                {
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "SavedRanOkSql", false, 2, null,
                        $"{s2}");
                }
            }

            // 7. Create string to right to datbase, return results
            if (backupDatabaseSuccessful && errors == 0 && errors2 == 0)
            {
                message = $"{backupMessage}\r\nAdded {missingTables.Count()} missing tables\r\nAdded {tablesWithMissingColumns.Count()} missing columns.\r\nRemoved {tablesWithExtraNonNullableColumns.Count()} unused non-nullable columns.\r\nThe SQL commands used to perform the update can be found at '{s2}'.";
                ret = true;
            }
            else if (backupDatabaseSuccessful)
            {
                message = $"{backupMessage}\r\nAdded {missingTables.Count()} missing tables.\r\nRecreated {tablesWithMissingColumns.Count()} tables to add missing columns.\r\nRecreated {tablesWithExtraNonNullableColumns.Count()} tables to remove extra non-nullable columns.\r\nThe SQL commands used to perform the update can be found at '{s2}'.";
            }
            else if (!backupDatabaseSuccessful)
            {

                message = $"{backupMessage}\r\nAdded {missingTables.Count()} missing tables.\r\nAdding missing and removing extra columns was not attempted.\r\n{(didBackupDatabase ? "" : $"The SQL commands used to perform the update can be found at '{s2}'.\r\n")}The SQL commands that could be ran by a database administrator to perform the update can be found at '{dbSqlUpdateFilepath}'.";
            }

            if (!didBackupDatabase)
            {
                message = $"{backupMessage}\r\nAdded {missingTables.Count()} missing tables\r\nAdded {tablesWithMissingColumns.Count()} missing columns.\r\nRemoved {tablesWithExtraNonNullableColumns.Count()} unused non-nullable columns.\r\nThe SQL commands used to perform the update can be found at '{s2}'.";
            }
            else if (didBackupDatabase)
            {
                message = $"{backupMessage}\r\nAdded {missingTables.Count()} missing tables.\r\nAdded {tablesWithMissingColumns.Count()} missing columns.\r\nRemoval of unused non-nullable columns was not attempted.\r\n{tablesWithMissingColumns.Count()}The SQL commands that could be ran by a database administrator to perform the update can be found at '{dbSqlUpdateFilepath}'.";
            }

            // With no usable backup, success needs only error-free table creation and column
            // additions. Otherwise the backup must have succeeded and the drops must be error-free
            // too. When backupFirst is false both flags stay false, so the second branch applies
            // and the result is false.
            if (didBackupDatabase)
            {
                ret = errors == 0 && errors2 == 0;
            }
            else
            {
                ret = backupDatabaseSuccessful && errors == 0 && errors2 == 0 && errors3 == 0;
            }


            return ret;
        }

        private bool AttemptToUpdateDatabase_Mssql(ApplicationDbContext context, bool backupFirst, ref string message)
        {
            // Stays false unless the final check below sets it.
            var ret = false;
            var ranSqlOk = new List<string>();

            // One UTC stamp for the backup and any script written in this run.
            var timeNow = DateTime.UtcNow;
            var didBackupDatabase = false;
            string dbSqlUpdateFilepath = null;

            string dbBackupFilepath = null;
            string backupMessage = null;
            var backupDatabaseSuccessful = false;
            if (backupFirst)
            {
                // 1. Make a backup of the database file
                backupDatabaseSuccessful = this.BackupMssqlDatabaseFile(context, timeNow, ref dbBackupFilepath, ref backupMessage);
                if (!backupDatabaseSuccessful)
                {
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "BackupFail", false, 2, null,
                        $"Database update will be limited to adding tables and columns to avoid data loss. {backupMessage}");
                    // As on the SQLite path, this flag marks a failed backup and changes how extra
                    // columns are handled in step 5.
                    didBackupDatabase = true;
                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "BackupSuccessful", false, 2, null,
                        $"{dbBackupFilepath}");
                }
            }

            // 2. Determine the tables and columns that are missing from the database
            string[] missingTables, tablesWithMissingColumns, tablesWithExtraNonNullableColumns;
            // The SQL Server comparison; its arrays drive the steps below and are first summarised
            // in one usage-log entry.
            var commandSql = this.CompareMsSqlDbToData(context, out missingTables, out tablesWithMissingColumns, out tablesWithExtraNonNullableColumns);

            var logMsg = new StringBuilder();

            // Each summary line reads "Found N ..." and ends with a period when N is zero, or with
            // a colon and the names one per line otherwise. Example: two missing tables A and B
            // give "Found 2 missing tables: A\r\nB.".
            logMsg.AppendFormat("Found {0} missing tables", missingTables.Count());
            if (missingTables.Count() == 0)
            {
                logMsg.Append(".\r\n");
            }
            else
            {
                logMsg.AppendFormat(": {0}.\r\n", string.Join("\r\n", missingTables));
            }

            logMsg.AppendFormat("Found {0} tables with missing columns", tablesWithMissingColumns.Count());
            if (tablesWithMissingColumns.Count() == 0)
            {
                logMsg.Append(".\r\n");
            }
            else
            {
                logMsg.AppendFormat(": {0}.\r\n", string.Join("\r\n", tablesWithMissingColumns));
            }

            logMsg.AppendFormat("Found {0} tables with extra non-nullable columns", tablesWithExtraNonNullableColumns.Count());
            if (tablesWithExtraNonNullableColumns.Count() == 0)
            {
                logMsg.Append(".\r\n");
            }
            else
            {
                logMsg.AppendFormat(": {0}.\r\n", string.Join("\r\n", tablesWithExtraNonNullableColumns));
            }
            // The comparison is logged whether or not anything needs changing.
            UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "CompareDatabaseToExpected", false, 2, null, logMsg.ToString());

            //3. Create Tables from missing tables
            var errors = 0;
            foreach (var missingTable in missingTables)
            {
                var createTableSql = this.GenerateCreateTableSql_Mssql(context, missingTable);
                try
                {
                    // Missing tables are created one statement at a time, outside a shared
                    // transaction; failures are counted and logged without stopping the loop.
                    var rows = context.Database.ExecuteSqlCommand(createTableSql);

                    // sucessfully created table
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "CreatedMissingTable", false, 2, null,
                        $"{missingTable}. Sql commands:\r\n{createTableSql}");

                    ranSqlOk.Add(createTableSql);
                }
                catch (Exception ex)
                {
                    errors++;

                    var sb = new StringBuilder();
                    sb.AppendLine("SqlCommand:");
                    sb.AppendLine(createTableSql);

                    var error = ExceptionUtility.WriteExceptionToString(ex);

                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdateFail", "CreateTable", false, 2, null,
                        error);
                }
            }

            // 4. Alter tables from missing columns
            var errors2 = 0;
            foreach (var tableWithMissingColumn in tablesWithMissingColumns)
            {
                // Each table's ADD COLUMN statements run as one transaction through
                // RunTableUpdateSqlCommands.
                var sqla1 = this.GenerateAddColumnsSql_MsSql(context, tableWithMissingColumn);
                if (!this.RunTableUpdateSqlCommands(context, sqla1, tableWithMissingColumn, ref ranSqlOk))
                {
                    errors2++;
                }
            }

            // 5. Drop extra columns if we are not did not fail the backup
            var errors3 = 0;
            foreach (var tableWithExtraNonNullableColumn in tablesWithExtraNonNullableColumns)
            {
                // With no usable backup, extra columns are kept but made nullable, which removes
                // no data; otherwise they are dropped. Both variants run immediately, unlike the
                // SQLite path, which only saves its drops to a file.
                if (didBackupDatabase)
                {
                    var sqla1 = this.GenerateSetNullableColumnsSql_MsSql(context, tableWithExtraNonNullableColumn);

                    if (!this.RunTableUpdateSqlCommands(context, sqla1, tableWithExtraNonNullableColumn, ref ranSqlOk))
                    {
                        errors3++;
                    }
                }
                else
                {
                    var sqla1 = this.GenerateRemoveColumnsSql_MsSql(context, tableWithExtraNonNullableColumn);

                    if (!this.RunTableUpdateSqlCommands(context, sqla1, tableWithExtraNonNullableColumn, ref ranSqlOk))
                    {
                        errors3++;
                    }
                }
            }

            // 6. If change run sql successfully, save sql to a file 
            string s2 = null;
            var ranSqlOk2 = new List<string>(ranSqlOk.Count);
            ranSqlOk2.AddRange(ranSqlOk);

            if (ranSqlOk2.Count > 0)
            {
                // Saved with haveRan true, so on SQL Server the file gets the DbUpdateSQL_ prefix.
                if (this.SaveDbUpdateSQL(context, timeNow, ranSqlOk2.ToArray(), out s2, true))
                {
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "SavedRanOkSql", false, 2, null,
                        $"{s2}");
                }
            }

            // 7. Create string to right to datbase, return results
            if (!didBackupDatabase)
            {
                message = $"{backupMessage}\r\nAdded {missingTables.Count()} missing tables\r\nAdded {tablesWithMissingColumns.Count()} missing columns.\r\nRemoved {tablesWithExtraNonNullableColumns.Count()} unused non-nullable columns.\r\nThe SQL commands used to perform the update can be found at '{s2}'.";
            }
            else if (didBackupDatabase)
            {
                message = $"{backupMessage}\r\nAdded {missingTables.Count()} missing tables.\r\nAdded {tablesWithMissingColumns.Count()} missing columns.\r\nRemoval of unused non-nullable columns was not attempted.\r\n{tablesWithMissingColumns.Count()}The SQL commands that could be ran by a database administrator to perform the update can be found at '{dbSqlUpdateFilepath}'.";
            }

            // Same rule as the SQLite path. With no usable backup, drop or nullable errors do not
            // affect the result; without a backup attempt the result is false.
            if (didBackupDatabase)
            {
                ret = errors == 0 && errors2 == 0;
            }
            else
            {
                ret = backupDatabaseSuccessful && errors == 0 && errors2 == 0 && errors3 == 0;
            }


            return ret;
        }

        /// <summary>
        /// Runs the given commands in order inside one explicit transaction, so one table's changes
        /// land together or not at all. ranSqlOk is the caller's shared accumulator and is added to
        /// only on success.
        /// </summary>
        public bool RunTableUpdateSqlCommands(ApplicationDbContext context, string[] sqla, string tableName, ref List<string> ranSqlOk)
        {
            var ret = false;
            // One entry per finished command; after a failure its count identifies the command
            // that threw.
            var sucessfullMsgs = new List<string>(sqla.Length);
            var count = 0;
            using (var trx = context.Database.BeginTransaction())
            {
                try
                {
                    foreach (var sqlString in sqla)
                    {
                        // DoNotEnsureTransaction stops EF from wrapping each command in a
                        // transaction of its own, so all of them share trx.
                        var rows = context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, sqlString);
                        sucessfullMsgs.Add(rows.ToString());
                        count++;
                    }

                    // Commit happens only after every command succeeded. An empty array commits an
                    // empty transaction and returns true.
                    trx.Commit();

                    // The log text joins the whole ranSqlOk list, so it also shows commands added
                    // by earlier calls, not just this table's.
                    ranSqlOk.AddRange(sqla);
                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "AlterTable", false, 2, null,
                        $"{tableName}. Sql commands:\r\n{string.Join("\r\n", ranSqlOk)}");

                    ret = true;

                    return ret;
                }
                catch (Exception ex)
                {
                    if (trx != null)
                    {
                        // Undoes every command of this call, including those that had already run.
                        trx.Rollback();
                    }
                    var sb = new StringBuilder();
                    string failedSql = null;
                    // Example: with three commands where the second throws, one command finished,
                    // so sqla[1] is logged as the failing SQL.
                    if (sucessfullMsgs.Count < sqla.Length)
                    {
                        failedSql = sqla[sucessfullMsgs.Count];
                    }
                    sb.AppendLine("SqlCommand:");
                    sb.AppendLine(failedSql);

                    var error = ExceptionUtility.WriteExceptionToString(ex);
                    sb.AppendLine("Threw Exeption: " + error);

                    UsageLogHelper.AddUsageLogEntry("DatabaseUpdateFail", "AlterTable", false, 2, null, sb.ToString());

                    // attempt to save Sql commands that were not run
                    if (count < sqla.Length)
                    {
                        var failedSql1 = sqla[count];
                        var succeededSql = sqla.Skip(count + 1).ToList();
                        string dbSqlUpdateError = null;

                        // The whole array goes to the error script with count as the failing
                        // position, so the file is split into before, failing and after sections.
                        var saved = this.SaveDbUpdateErrorSQL(context, DateTime.UtcNow, sqla, count, error, out dbSqlUpdateError);
                    }

                    ret = false;

                    // The return from inside the using block still disposes trx.
                    return ret;
                }
            }
        }

        /// <summary>
        /// Generates the "CREATE TABLE" SQL required to run to generate the table that EF Code First expects to see
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string GenerateCreateTableSql_Sqlite(ApplicationDbContext context, string tableName)
        {
            // Finds the entity set by its "Table" metadata.
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            var entitySet = container.EntitySets.Where(a => a.MetadataProperties["Table"].Value as string == tableName).FirstOrDefault();
            // Returns null when no model table has that name; CreateMissingTable reports that as a
            // failure to build the command.
            if (entitySet != null)
            {
                return this.GenerateCreateTableSql_Sqlite(context, entitySet, container);
            }

            return null;
        }

        /// <summary>
        /// Generates the "CREATE TABLE" SQL required to run to generate the table that EF Code First expects to see
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string GenerateCreateTableSql_Sqlite(ApplicationDbContext context, EntitySet entitySet, EntityContainer ec)
        {
            // Takes the table name from the same "Table" metadata used for lookups, so the
            // statement targets the mapped name.
            var tableName = entitySet.MetadataProperties["Table"].Value as string;

            var fieldDefs = new List<string>();
            var constraints = new List<string>();

            // Each declared member yields one column definition. A single-column key is declared
            // inline as PRIMARY KEY; with a composite key no column gets it inline, and a
            // table-level clause is added below instead.
            foreach (var dm in entitySet.ElementType.DeclaredMembers)
            {
                // find primitive type kind
                var colName = dm.Name;
                var edmTypeName = dm.TypeUsage.EdmType.Name;
                var tmd = dm.TypeUsage.EdmType;
                var mpd = tmd.MetadataProperties.Where(a => a.Name == "PrimitiveTypeKind").Select(a => (PrimitiveTypeKind)a.Value).FirstOrDefault();
                var pktKind = PrimitiveTypeKindToType(mpd);

                var isTablePrimaryKey = entitySet.ElementType.KeyMembers.Count == 1 ? entitySet.ElementType.KeyMembers[0] == dm : false;
                // Defaults are not forced here, since a brand-new table has no rows that would
                // need values for NOT NULL columns.
                var fieldDef = GenerateColumnDefinition_Sqlite(dm, isTablePrimaryKey, false);
                fieldDefs.Add(fieldDef);
            }

            // Example: a key of UserId and RoleId produces a PRIMARY KEY clause listing both names
            // on separate lines, with a comma after every name but the last.
            if (entitySet.ElementType.KeyMembers.Count > 1)
            {
                var sb = new StringBuilder();

                sb.Append("    PRIMARY KEY (\r\n");
                var c = 0;
                foreach (var colName in entitySet.ElementType.KeyMembers.Select(a => a.Name))
                {
                    sb.AppendFormat("        {0}", colName);
                    if (c < entitySet.ElementType.KeyMembers.Count - 1)
                    {
                        sb.Append(",");
                    }
                    sb.Append("\r\n");
                    c++;
                }
                sb.Append("    )");
                constraints.Add(sb.ToString());
            }

            // add foreign keys
            foreach (var fhas in ec.AssociationSets.Where(a => a.ElementType.IsForeignKey && a.ElementType.Constraint.ToRole.Name == entitySet.ElementType.Name))
            {
                var fromEntityName = fhas.ElementType.Constraint.FromRole.Name;
                // The principal table is the entity set whose element type name equals the
                // FromRole name; null if none matches.
                var fromTableName = ec.EntitySets.Where(a => a.ElementType.Name == fromEntityName).Select(a => a.Table).FirstOrDefault();
                // Only the first property pair of the constraint is used, so a multi-column
                // foreign key contributes just one column.
                var fromTableKey = fhas.ElementType.Constraint.FromProperties[0].Name;
                var toTableKey = fhas.ElementType.Constraint.ToProperties[0].Name;

                var sb = new StringBuilder();


                sb.Append("    FOREIGN KEY (\r\n");
                sb.AppendFormat("        {0}\r\n", toTableKey);
                sb.Append("    )\r\n");
                // FromRole is the principal end, so cascade follows the principal's delete
                // behaviour.
                var cascade = fhas.ElementType.Constraint.FromRole.DeleteBehavior == OperationAction.Cascade;
                sb.AppendFormat("    REFERENCES {0} ({1}) {2}", fromTableName, fromTableKey, cascade ? "ON DELETE CASCADE" : "");
                constraints.Add(sb.ToString());
            }

            // Longest column name, used to pad names so the types line up in the generated text.
            var maxColNameLen = 0;
            foreach (var dm in entitySet.ElementType.DeclaredMembers)
            {
                var colName = dm.Name;
                if (colName.Length > maxColNameLen)
                {
                    maxColNameLen = colName.Length;
                }
            }

            // Splits each definition into name and remainder so the name can be padded. A
            // definition is kept only if it matches, so the name part must consist of letters,
            // digits or parentheses.
            var r = new Regex(@"^\s?([A-Za-z0-9\(\)]+)\s+([A-Za-z0-9\(\)]+.*)$");
            var fieldDefsModified = new List<string>();
            foreach (var s in fieldDefs)
            {
                var m = r.Match(s);
                if (m.Success)
                {
                    var fieldName = m.Groups[1].Value;
                    var fieldDescription = m.Groups[2].Value;

                    // Example: with a longest name of 8 characters, "Id INTEGER PRIMARY KEY"
                    // becomes "Id" plus 6 spaces, then a space, then "INTEGER PRIMARY KEY".
                    var fieldDefModified = $"{fieldName.PadRight(maxColNameLen)} {fieldDescription}";
                    fieldDefsModified.Add(fieldDefModified);
                }
            }
            fieldDefs = fieldDefsModified;

            var sb2 = new StringBuilder();
            sb2.AppendFormat("CREATE TABLE {0} (\r\n", tableName);

            for (var i = 0; i < fieldDefs.Count; i++)
            {
                sb2.Append($"    " + fieldDefs[i]);
                // A comma follows every column except the last, and the last too when constraints
                // follow, so the list stays valid either way.
                if (i < fieldDefs.Count - 1 || constraints.Count > 0)
                {
                    sb2.Append(",");
                }
                sb2.Append("\r\n");
            }

            for (var i = 0; i < constraints.Count; i++)
            {
                sb2.Append(constraints[i]);
                // Commas separate constraints; none follows the final one before the closing
                // parenthesis.
                if (i < constraints.Count - 1)
                {
                    sb2.Append(",");
                }
                sb2.Append("\r\n");
            }

            sb2.Append(");");
            return sb2.ToString();
        }

        /// <summary>
        /// Generates the INSERT INTO ... SELECT ... FROM Sql commands required to copy data from an old table to a new table
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entitySet"></param>
        /// <param name="ec"></param>
        /// <returns></returns>
        public string GenerateInsertIntoSelectFromSql_Sqlite(ApplicationDbContext context, string sourceTableName, string destTableName)
        {
            // get a list of columns shared by sourceTableName and destTableName

            var ret = new List<string>();

            // The destination's columns are read from the database when the SQL is generated. In
            // GenerateEditTableSql_Sqlite that happens before the table is dropped, so these are
            // the existing columns, which the temp copy will also have.
            var destColumns = SqliteSqlHelper.GetColumnsOfTableFromSqliteDatabase(context, destTableName);
            var efDestColumns = GetEntityFrameworkCodeFirstTableColumns(context, destTableName);
            // Only columns present both in the database table and in the model are copied; a null
            // column list copies nothing.
            if (destColumns != null)
            {
                foreach (var destColumn in destColumns)
                {
                    if (efDestColumns.Select(b => b.Name).Contains(destColumn.Name))
                    {
                        ret.Add(destColumn.Name);
                    }
                }
            }

            // compile fields to use default value 
            var unCopiedFieldsWithDefaults = new Dictionary<string, string>();
            // Model columns that will not be copied. Nullable ones are left out of the statement
            // and take NULL; non-nullable ones get a literal default chosen by type. A type the
            // switch does not list, including a null Type, gives no entry, and that column is left
            // out too.
            foreach (var def in efDestColumns)
            {
                if (!ret.Contains(def.Name))
                {
                    if (def.IsNullable == false)
                    {
                        switch (Type.GetTypeCode(def.Type))
                        {
                            case TypeCode.DateTime:
                                // DateTime columns get DateTime's default value, its minimum,
                                // formatted as quoted text.
                                unCopiedFieldsWithDefaults.Add(def.Name, string.Format("'{0}'", new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fffffff")));
                                break;

                            case TypeCode.Boolean:
                            case TypeCode.SByte:
                            case TypeCode.Byte:
                            case TypeCode.Int16:
                            case TypeCode.UInt16:
                            case TypeCode.Int32:
                            case TypeCode.UInt32:
                            case TypeCode.Int64:
                            case TypeCode.UInt64:
                            case TypeCode.Single:
                            case TypeCode.Double:
                            case TypeCode.Decimal:
                                // All numeric kinds and Boolean get 0.
                                unCopiedFieldsWithDefaults.Add(def.Name, $"0");
                                break;

                            case TypeCode.Char:
                            case TypeCode.String:
                                unCopiedFieldsWithDefaults.Add(def.Name, $"");
                                break;
                        }
                    }
                }
            }

            // Column list first, then the matching SELECT list, then FROM the source table.
            var sb = new StringBuilder();
            sb.AppendFormat("INSERT INTO {0} (\r\n", destTableName);

            var allMembers = new List<string>();
            allMembers.AddRange(ret);
            // Copied names come first in database column order; defaulted names follow, sorted by
            // key.
            allMembers.AddRange(unCopiedFieldsWithDefaults.OrderBy(a => a.Key).Select(a => a.Key));

            for (var i = 0; i < allMembers.Count; i++)
            {
                sb.AppendFormat("    {0}", allMembers[i]);
                if (i < allMembers.Count - 1)
                {
                    sb.Append(",");
                }
                sb.Append("\r\n");
            }

            sb.Append(")\r\n");

            sb.Append("SELECT");

            var allMembersAndDefaults = new List<string>();
            allMembersAndDefaults.AddRange(ret);
            // Values are sorted by the same key as the names, so each default lines up with its
            // column.
            allMembersAndDefaults.AddRange(unCopiedFieldsWithDefaults.OrderBy(a => a.Key).Select(a => a.Value));

            for (var i = 0; i < allMembersAndDefaults.Count; i++)
            {
                sb.AppendFormat("    {0}", allMembersAndDefaults[i]);
                if (i < allMembersAndDefaults.Count - 1)
                {
                    sb.Append(",");
                }
                sb.Append("\r\n");
            }

            var pkNames = efDestColumns
                .Where(a => a.IsPrimaryKey)
                .Select(a => a.Name)
                .ToList();

            // With key columns, GROUP BY collapses rows sharing a key value into one, so at most
            // one row per key reaches the new table; without keys every source row is copied.
            if (pkNames.Count == 0)
            {
                sb.AppendFormat("FROM {0};", sourceTableName);
            }
            else
            {
                sb.AppendFormat("FROM {0}\r\n", sourceTableName);
                sb.AppendFormat("GROUP BY {0};", string.Join(", ", pkNames.ToArray()));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Generates the necessary sql commands to edit a table and return a list of commands to create a temporary table, place that data
        /// into a new (altered) table and remove the temporary table
        /// In SQLite only, because an alter command cannot be ran to add or remove non-nullable columns
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateEditTableSql_Sqlite(ApplicationDbContext context, string tableName)
        {
            // make a temp table
            var tempTableName = tableName + "_temp";

            // Builds the five steps: copy rows into tableName_temp, drop the original, recreate it
            // from the model, copy the rows back, drop the copy. All strings are built now, before
            // any runs, so the copy-back reads the current columns. An existing tableName_temp
            // makes the first command fail.
            var sqls = new List<string>()
            {
                $"CREATE TABLE {tempTableName} AS SELECT * FROM {tableName};",
                $"DROP TABLE {tableName};",
            };

            // add create table command back
            var cts = this.GenerateCreateTableSql_Sqlite(context, tableName);
            // The recreated table follows the model exactly, including keys and foreign keys that
            // the temp copy does not carry.
            sqls.Add(cts);

            // add move table command back
            var mts = this.GenerateInsertIntoSelectFromSql_Sqlite(context, tempTableName, tableName);
            // Source is the temp copy and destination is the recreated table.
            sqls.Add(mts);

            // drop temp
            sqls.Add($"DROP TABLE {tempTableName};");

            return sqls.ToArray();
        }

        /// <summary>
        /// Generates a list of "ALTER TABLE ... ADD <column definition>;" commands to add column definitions
        /// All ALTER TABLE commands in SQLite restrict addition of table constraints or columns that are non-nullable
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateAddColumnsSql_Sqlite(ApplicationDbContext context, string tableName)
        {
            var list = new List<string>();

            // Model and database columns are matched by exact name; entitySet must exist for
            // tableName or the loop throws.
            var dbCols = SqliteSqlHelper.GetColumnsOfTableFromSqliteDatabase(context, tableName);
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            var entitySet = container.EntitySets.Where(a => a.MetadataProperties["Table"].Value as string == tableName).FirstOrDefault();

            foreach (var dm in entitySet.ElementType.DeclaredMembers)
            {
                var colName = dm.Name;
                var edmTypeName = dm.TypeUsage.EdmType.Name;
                var tmd = dm.TypeUsage.EdmType;
                var mpd = tmd.MetadataProperties.Where(a => a.Name == "PrimitiveTypeKind").Select(a => (PrimitiveTypeKind)a.Value).FirstOrDefault();
                var pktKind = PrimitiveTypeKindToType(mpd);

                // Only model members with no same-named database column produce a statement.
                var matchedDbColumn = dbCols.Where(a => a.Name == colName);
                if (matchedDbColumn.FirstOrDefault() == null)
                {
                    // Defaults are requested because SQLite cannot add a NOT NULL column without a
                    // non-null default, so one is supplied by type when the model has none.
                    bool isTablePrimaryKey = entitySet.ElementType.KeyMembers.Count == 1 ? entitySet.ElementType.KeyMembers[0] == dm : false;
                    var colDef = GenerateColumnDefinition_Sqlite(dm, isTablePrimaryKey, true);
                    // One statement per missing column, in declaration order.
                    list.Add($"ALTER TABLE {tableName} ADD {colDef};");
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Generates a list of "ALTER TABLE ... DROP <column definition>;" commands to add column definitions
        /// All ALTER TABLE commands in SQLite restrict removal of columns that are non-nullable
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateRemoveColumnsSql_Sqlite(ApplicationDbContext context, string tableName)
        {
            var list = new List<string>();

            var dbCols = SqliteSqlHelper.GetColumnsOfTableFromSqliteDatabase(context, tableName);
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            var entitySet = container.EntitySets.Where(a => a.MetadataProperties["Table"].Value as string == tableName).FirstOrDefault();

            // Every database column the model lacks gets a DROP, nullable or not; an empty array
            // means nothing to drop.
            foreach (var dcd in dbCols)
            {
                var col = entitySet.ElementType.DeclaredMembers.Where(a => a.Name == dcd.Name).FirstOrDefault();

                if (col == null)
                {
                    list.Add($"ALTER TABLE {tableName} DROP {dcd.Name};");
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Generate sql to create the column specificed by the "EntityModel.Core.Metadata.Edm.EdmMember" specified
        /// </summary>
        /// <param name="dm"></param>
        /// <returns></returns>
        public string GenerateColumnDefinition_Sqlite(EdmMember dm, bool isTablePrimaryKey, bool includeDefaultIfNonNullable)
        {
            // Column name is written unquoted and unbracketed.
            var colName = dm.Name;
            var edmTypeName = dm.TypeUsage.EdmType.Name;
            var tmd = dm.TypeUsage.EdmType;
            // The PrimitiveTypeKind entry of the EDM type's metadata. If none exists,
            // FirstOrDefault gives the enum's default, which is not one of the seven mapped kinds,
            // so netType is null.
            var mpd = tmd.MetadataProperties.Where(a => a.Name == "PrimitiveTypeKind").Select(a => (PrimitiveTypeKind)a.Value).FirstOrDefault();

            var lenString = "";
            var constraints = "";

            var netType = PrimitiveTypeKindToType(mpd);
            // The first SQLite name listed for the .NET type replaces the EDM store type name;
            // when the helper offers none, the store type name is kept.
            var expectedDbColType = SqliteSqlHelper.GetSqliteDataTypeEquivalents(netType).FirstOrDefault();
            if (expectedDbColType != null)
            {
                edmTypeName = expectedDbColType;
            }

            if (isTablePrimaryKey)
            {
                // Written inline only when the caller says this is the table's single key column.
                constraints += " PRIMARY KEY";
            }

            var nullable = true;
            // A column counts as nullable unless a Nullable facet says false.
            var nullableFacet = dm.TypeUsage.Facets.Where(f => f.Name == "Nullable").FirstOrDefault();
            if (nullableFacet != null)
            {
                if (!((bool)nullableFacet.Value))
                {
                    constraints += " NOT NULL";
                    nullable = false;
                }
            }

            // add default if
            var hasDefault = false;
            // A model default is written as-is for numbers, Booleans and strings, and in
            // round-trip ("o") format for DateTime. For other types hasDefault is still set, but
            // no DEFAULT text is added.
            var defaultFacet = dm.TypeUsage.Facets.Where(f => f.Name == "Default").FirstOrDefault();
            if (defaultFacet != null)
            {
                // write just the value
                if (defaultFacet.Value != null)
                {
                    hasDefault = true;

                    if (netType == typeof(Int32) || netType == typeof(Int64) || netType == typeof(Single) || netType == typeof(Double) || netType == typeof(Boolean))
                    {
                        constraints += $" DEFAULT {defaultFacet.Value.ToString()}";
                    }
                    else if (netType == typeof(String))
                    {
                        constraints += $" DEFAULT {defaultFacet.Value.ToString()}";
                    }
                    else if (netType == typeof(DateTime))
                    {
                        constraints += $" DEFAULT {((DateTime)(defaultFacet.Value)).ToString("o")}";
                    }
                }
            }

            // Only when asked, as on the ADD COLUMN paths, and only for NOT NULL columns without a
            // model default, a type-based default is added: 0 for numbers and Booleans, a quoted
            // empty string for strings, a fixed timestamp for DateTime.
            if (includeDefaultIfNonNullable && !nullable && !hasDefault)
            {
                // determine data type and add a default value
                if (netType == typeof(Int32) || netType == typeof(Int64) || netType == typeof(Single) || netType == typeof(Double) || netType == typeof(Boolean))
                {
                    constraints += $" DEFAULT 0";
                }
                else if (netType == typeof(String))
                {
                    constraints += $" DEFAULT ''";
                }
                else if (netType == typeof(DateTime))
                {
                    constraints += $" DEFAULT '1970-01-01T00:00:00'";
                }
            }

            var maxLen = 0;
            // MaxLength may arrive boxed as Int32 or in another form. Values that do not parse add
            // no length. Example: MaxLength 256 appends "(256)" to the type name.
            var maxLenFacet = dm.TypeUsage.Facets.Where(f => f.Name == "MaxLength").FirstOrDefault();
            if (maxLenFacet != null)
            {
                if (maxLenFacet.Value.GetType() == typeof(Int32))
                {
                    maxLen = (Int32)maxLenFacet.Value;
                    lenString = $"({maxLen})";
                }
                else if (Int32.TryParse(maxLenFacet.Value.ToString(), out maxLen))
                {
                    lenString = $"({maxLen})";
                }
            }

            // Result shape: name, type with optional length, then the constraint words, e.g.
            // "Email <type>(256) NOT NULL".
            return $"{colName} {edmTypeName + lenString}{constraints}";
        }

        /// <summary>
        /// Generates the "CREATE TABLE" SQL required to run to generate the table that EF Code First expects to see
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string GenerateCreateTableSql_Mssql(ApplicationDbContext context, string tableName)
        {
            // Same lookup as the SQLite version; null when the model has no such table.
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            var entitySet = container.EntitySets.Where(a => a.MetadataProperties["Table"].Value as string == tableName).FirstOrDefault();
            if (entitySet != null)
            {
                return this.GenerateCreateTableSql_Mssql(context, entitySet, container);
            }

            return null;
        }

        /// <summary>
        /// Generates the "CREATE TABLE" SQL required to run to generate the table that EF Code First expects to see
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string GenerateCreateTableSql_Mssql(ApplicationDbContext context, EntitySet entitySet, EntityContainer ec)
        {
            // Table name from the entity set's "Table" metadata.
            var tableName = entitySet.MetadataProperties["Table"].Value as string;

            var fieldDefs = new List<string>();
            var constraints = new List<string>();

            foreach (var dm in entitySet.ElementType.DeclaredMembers)
            {
                // find primitive type kind
                var colName = dm.Name;
                var edmTypeName = dm.TypeUsage.EdmType.Name;
                var tmd = dm.TypeUsage.EdmType;
                var mpd = tmd.MetadataProperties.Where(a => a.Name == "PrimitiveTypeKind").Select(a => (PrimitiveTypeKind)a.Value).FirstOrDefault();
                var pktKind = PrimitiveTypeKindToType(mpd);

                var isTablePrimaryKey = entitySet.ElementType.KeyMembers.Count == 1 ? entitySet.ElementType.KeyMembers[0] == dm : false;
                // Columns never get an inline PRIMARY KEY here; a single integer key gets
                // IDENTITY(1,1) from GenerateColumnDefinition_Mssql instead.
                var fieldDef = GenerateColumnDefinition_Mssql(dm, isTablePrimaryKey, false);
                fieldDefs.Add(fieldDef);
            }

            // Any key, single or composite, becomes a named table-level constraint, PRIMARY KEY
            // CLUSTERED, with every key column in ascending order.
            if (entitySet.ElementType.KeyMembers.Count > 0)
            {
                var sb = new StringBuilder();

                // The name follows the pattern [PK_dbo.<table>].
                var constraintName = $"[PK_dbo.{tableName}]";
                sb.AppendFormat("    CONSTRAINT {0} PRIMARY KEY CLUSTERED (\r\n", constraintName);
                var c = 0;
                foreach (var colName in entitySet.ElementType.KeyMembers.Select(a => a.Name))
                {
                    sb.AppendFormat("        [{0}] ASC", colName);
                    if (c < entitySet.ElementType.KeyMembers.Count - 1)
                    {
                        sb.Append(",");
                    }
                    sb.Append("\r\n");
                    c++;
                }
                sb.Append("    )");
                constraints.Add(sb.ToString());
            }

            // add foreign keys
            foreach (var fhas in ec.AssociationSets.Where(a => a.ElementType.IsForeignKey && a.ElementType.Constraint.ToRole.Name == entitySet.ElementType.Name))
            {
                var fromEntityName = fhas.ElementType.Constraint.FromRole.Name;
                // Principal table found by matching the FromRole name to an entity type name, as
                // on SQLite.
                var fromTableName = ec.EntitySets.Where(a => a.ElementType.Name == fromEntityName).Select(a => a.Table).FirstOrDefault();
                var fromTableKey = fhas.ElementType.Constraint.FromProperties[0].Name;
                var toTableKey = fhas.ElementType.Constraint.ToProperties[0].Name;

                var sb = new StringBuilder();

                // Name pattern [FK_dbo.<dependent>_dbo.<principal>_<column>]; as on SQLite, only
                // the first column pair is used.
                var constraintName = $"[FK_dbo.{tableName}_dbo.{fromTableName}_{toTableKey}]";

                var cascade = fhas.ElementType.Constraint.FromRole.DeleteBehavior == OperationAction.Cascade;
                // Column and table names in the constraint are bracketed.
                sb.AppendFormat("    CONSTRAINT {0} FOREIGN KEY({1})\r\n", constraintName, $"[{toTableKey}]");
                sb.AppendFormat("    REFERENCES {0} ({1}){2}", $"[{fromTableName}]", $"[{fromTableKey}]", cascade ? " ON DELETE CASCADE" : "");
                constraints.Add(sb.ToString());
            }

            var maxColNameLen = 0;
            foreach (var dm in entitySet.ElementType.DeclaredMembers)
            {
                var colName = dm.Name;
                if (colName.Length > maxColNameLen)
                {
                    maxColNameLen = colName.Length;
                }
            }

            // Same padding step as on SQLite; definitions whose name part does not match the
            // pattern are not carried over.
            var r = new Regex(@"^\s?([A-Za-z0-9\(\)]+)\s+([A-Za-z0-9\(\)]+.*)$");
            var fieldDefsModified = new List<string>();
            foreach (var s in fieldDefs)
            {
                var m = r.Match(s);
                if (m.Success)
                {
                    var fieldName = m.Groups[1].Value;
                    var fieldDescription = m.Groups[2].Value;

                    var fieldDefModified = $"{fieldName.PadRight(maxColNameLen)} {fieldDescription}";
                    fieldDefsModified.Add(fieldDefModified);
                }
            }
            fieldDefs = fieldDefsModified;

            var sb2 = new StringBuilder();
            // The table name is bracketed, while column names in the definitions are not.
            sb2.AppendFormat("CREATE TABLE {0} (\r\n", $"[{tableName}]");

            for (var i = 0; i < fieldDefs.Count; i++)
            {
                sb2.Append($"    " + fieldDefs[i]);
                if (i < fieldDefs.Count - 1 || constraints.Count > 0)
                {
                    sb2.Append(",");
                }
                sb2.Append("\r\n");
            }

            for (var i = 0; i < constraints.Count; i++)
            {
                sb2.Append(constraints[i]);
                if (i < constraints.Count - 1)
                {
                    sb2.Append(",");
                }
                sb2.Append("\r\n");
            }

            sb2.Append(");");
            return sb2.ToString();
        }

        /// <summary>
        /// Generates the INSERT INTO ... SELECT ... FROM Sql commands required to copy data from an old table to a new table
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entitySet"></param>
        /// <param name="ec"></param>
        /// <returns></returns>
        public string GenerateInsertIntoSelectFromSql_MsSql(ApplicationDbContext context, string sourceTableName, string destTableName)
        {
            // get a list of columns shared by sourceTableName and destTableName

            var ret = new List<string>();

            // Read at generation time, so in GenerateEditTableSql_MsSql these are the columns of
            // the existing table, which SELECT INTO copies into the temp table.
            var destColumns = MssqlSqlHelper.GetColumnsOfTableFromMssqlDatabase(context, destTableName);
            var efDestColumns = GetEntityFrameworkCodeFirstTableColumns(context, destTableName);
            if (destColumns != null)
            {
                foreach (var destColumn in destColumns)
                {
                    if (efDestColumns.Select(b => b.Name).Contains(destColumn.Name))
                    {
                        ret.Add(destColumn.Name);
                    }
                }
            }

            // compile fields to use default value 
            var unCopiedFieldsWithDefaults = new Dictionary<string, string>();
            // Differs from the SQLite version in two ways: uncopied nullable columns are listed
            // explicitly with NULL, and there is no GROUP BY, so every source row is copied.
            foreach (var def in efDestColumns)
            {
                if (ret.Contains(def.Name))
                {
                    continue;
                }

                if (def.IsNullable == true)
                {
                    unCopiedFieldsWithDefaults.Add(def.Name, "NULL");
                    continue;
                }

                // Non-nullable columns get a literal default by type; a type outside this switch,
                // or a null Type, gets no entry and is left out of the statement.
                switch (Type.GetTypeCode(def.Type))
                {
                    case TypeCode.DateTime:
                        unCopiedFieldsWithDefaults.Add(def.Name, string.Format("'{0}'", new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fffffff")));
                        break;
                    case TypeCode.Boolean:
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        unCopiedFieldsWithDefaults.Add(def.Name, $"0");
                        break;

                    case TypeCode.Char:
                    case TypeCode.String:
                        unCopiedFieldsWithDefaults.Add(def.Name, $"");
                        break;
                }
            }

            var sb = new StringBuilder();
            sb.AppendFormat("INSERT INTO {0} (\r\n", destTableName);

            var allMembers = new List<string>();
            allMembers.AddRange(ret);
            // Copied names first, then defaulted names sorted by key, so each value below lines up
            // with its column.
            allMembers.AddRange(unCopiedFieldsWithDefaults.OrderBy(a => a.Key).Select(a => a.Key));

            for (var i = 0; i < allMembers.Count; i++)
            {
                sb.AppendFormat("    {0}", allMembers[i]);
                if (i < allMembers.Count - 1)
                {
                    sb.Append(",");
                }
                sb.Append("\r\n");
            }

            sb.Append(")\r\n");

            sb.Append("SELECT");

            var allMembersAndDefaults = new List<string>();
            allMembersAndDefaults.AddRange(ret);
            allMembersAndDefaults.AddRange(unCopiedFieldsWithDefaults.OrderBy(a => a.Key).Select(a => a.Value));

            for (var i = 0; i < allMembersAndDefaults.Count; i++)
            {
                sb.AppendFormat("    {0}", allMembersAndDefaults[i]);
                if (i < allMembersAndDefaults.Count - 1)
                {
                    sb.Append(",");
                }
                sb.Append("\r\n");
            }

            // Ends with a plain FROM; the caller's sequence then drops the temp table.
            sb.AppendFormat("FROM {0};", sourceTableName);
            return sb.ToString();
        }

        /// <summary>
        /// Generates the necessary sql commands to edit a table and return a list of commands to create a temporary table, place that data
        /// into a new (altered) table and remove the temporary table
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateEditTableSql_MsSql(ApplicationDbContext context, string tableName)
        {
            // make a temp table
            var tempTableName = tableName + "_temp";

            // SELECT ... INTO creates tableName_temp and fills it with the data. The remaining
            // steps match the SQLite sequence and are likewise all generated before any of them
            // runs.
            var sqls = new List<string>()
            {
                $"SELECT * INTO {tempTableName} FROM {tableName};",
                $"DROP TABLE {tableName};",
            };

            // add create table command back
            var cts = this.GenerateCreateTableSql_Mssql(context, tableName);
            // Recreated from the model, with the named primary and foreign key constraints.
            sqls.Add(cts);

            // add move table command back
            var mts = this.GenerateInsertIntoSelectFromSql_MsSql(context, tempTableName, tableName);
            sqls.Add(mts);

            // drop temp
            var droptablesql = $"DROP TABLE {tempTableName};";
            sqls.Add(droptablesql);

            return sqls.ToArray();
        }

        /// <summary>
        /// Generates a list of "ALTER TABLE ... ADD <column definition>;" commands to add column definitions
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateAddColumnsSql_MsSql(ApplicationDbContext context, string tableName)
        {
            var list = new List<string>();

            // Names are matched exactly; entitySet must exist for tableName.
            var dbCols = MssqlSqlHelper.GetColumnsOfTableFromMssqlDatabase(context, tableName);
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            var entitySet = container.EntitySets.Where(a => a.MetadataProperties["Table"].Value as string == tableName).FirstOrDefault();

            foreach (var dm in entitySet.ElementType.DeclaredMembers)
            {
                var colName = dm.Name;
                var edmTypeName = dm.TypeUsage.EdmType.Name;
                var tmd = dm.TypeUsage.EdmType;
                var mpd = tmd.MetadataProperties.Where(a => a.Name == "PrimitiveTypeKind").Select(a => (PrimitiveTypeKind)a.Value).FirstOrDefault();
                var pktKind = PrimitiveTypeKindToType(mpd);

                var matchedDbColumn = dbCols.Where(a => a.Name == colName);
                if (matchedDbColumn.FirstOrDefault() == null)
                {
                    bool isTablePrimaryKey = entitySet.ElementType.KeyMembers.Count == 1 ? entitySet.ElementType.KeyMembers[0] == dm : false;
                    // Defaults are requested because SQL Server rejects adding a NOT NULL column
                    // without a default to a table that already has rows.
                    var colDef = GenerateColumnDefinition_Mssql(dm, isTablePrimaryKey, true);
                    list.Add($"ALTER TABLE {tableName} ADD {colDef};");
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Generates a list of "ALTER TABLE ... DROP <column definition>;" commands to remove columns not in the model
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateRemoveColumnsSql_MsSql(ApplicationDbContext context, string tableName)
        {
            var list = new List<string>();

            // Columns come from the live table; entitySet must exist for tableName.
            var dbCols = MssqlSqlHelper.GetColumnsOfTableFromMssqlDatabase(context, tableName);
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            var entitySet = container.EntitySets.Where(a => a.MetadataProperties["Table"].Value as string == tableName).FirstOrDefault();

            foreach (var dcd in dbCols)
            {
                // A database column counts as extra when no declared member has its exact name;
                // nullability is not checked.
                var col = entitySet.ElementType.DeclaredMembers.Where(a => a.Name == dcd.Name).FirstOrDefault();

                if (col == null)
                {
                    list.Add($"ALTER TABLE {tableName} DROP {dcd.Name};");
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Generates a list of "ALTER TABLE ... ALTER COLUMN ... NULL;" commands to make columns not in the model nullable
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateSetNullableColumnsSql_MsSql(ApplicationDbContext context, string tableName)
        {
            var list = new List<string>();

            // Columns come from the live table, including their type name and arguments.
            var dbCols = MssqlSqlHelper.GetColumnsOfTableFromMssqlDatabase(context, tableName);
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            var entitySet = container.EntitySets.Where(a => a.MetadataProperties["Table"].Value as string == tableName).FirstOrDefault();

            foreach (var dcd in dbCols)
            {
                var col = entitySet.ElementType.DeclaredMembers.Where(a => a.Name == dcd.Name).FirstOrDefault();

                if (col == null)
                {
                    // ALTER COLUMN must restate the column's type, so the database's own type name
                    // and arguments are reused (for example nvarchar with (50)); only nullability
                    // changes.
                    list.Add($"ALTER TABLE {tableName} ALTER COLUMN {dcd.Name} {dcd.TypeName}{dcd.TypeArgs} NULL;");
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Generate sql to create the column specificed by the "EntityModel.Core.Metadata.Edm.EdmMember" specified
        /// </summary>
        /// <param name="dm"></param>
        /// <returns></returns>
        public string GenerateColumnDefinition_Mssql(EdmMember dm, bool isTablePrimaryKey, bool includeDefaultIfNonNullable)
        {
            var colName = dm.Name;
            // Unlike the SQLite version, the EDM store type name is used directly as the SQL
            // Server type.
            var edmTypeName = dm.TypeUsage.EdmType.Name;
            var tmd = dm.TypeUsage.EdmType;
            var mpd = tmd.MetadataProperties.Where(a => a.Name == "PrimitiveTypeKind").Select(a => (PrimitiveTypeKind)a.Value).FirstOrDefault();

            var lenString = "";
            var constraints = "";

            var netType = PrimitiveTypeKindToType(mpd);

            if (isTablePrimaryKey)
            {
                // A single-column Int32 or Int64 key becomes IDENTITY(1,1). Other key types get
                // nothing here, since the key itself is declared by the table-level constraint.
                if (netType == typeof(Int32) || netType == typeof(Int64))
                {
                    constraints += " IDENTITY(1,1)";
                }
            }

            var nullable = true;
            var nullableFacet = dm.TypeUsage.Facets.Where(f => f.Name == "Nullable").FirstOrDefault();
            if (nullableFacet != null)
            {
                // NOT NULL only when a Nullable facet is present and false.
                if (!((bool)nullableFacet.Value))
                {
                    constraints += " NOT NULL";
                    nullable = false;
                }
            }

            // add default if
            var hasDefault = false;
            var defaultFacet = dm.TypeUsage.Facets.Where(f => f.Name == "Default").FirstOrDefault();
            if (defaultFacet != null)
            {
                // write just the value
                if (defaultFacet.Value != null)
                {
                    hasDefault = true;

                    // Same default handling as the SQLite version: raw text for numbers, Booleans
                    // and strings, round-trip format for DateTime.
                    if (netType == typeof(Int32) || netType == typeof(Int64) || netType == typeof(Single) || netType == typeof(Double) || netType == typeof(Boolean))
                    {
                        constraints += $" DEFAULT {defaultFacet.Value.ToString()}";
                    }
                    else if (netType == typeof(String))
                    {
                        constraints += $" DEFAULT {defaultFacet.Value.ToString()}";
                    }
                    else if (netType == typeof(DateTime))
                    {
                        constraints += $" DEFAULT {((DateTime)(defaultFacet.Value)).ToString("o")}";
                    }
                }
            }

            // Type-based default only when asked and only for NOT NULL columns without a model
            // default.
            if (includeDefaultIfNonNullable && !nullable && !hasDefault)
            {
                // determine data type and add a default value
                if (netType == typeof(Int32) || netType == typeof(Int64) || netType == typeof(Single) || netType == typeof(Double) || netType == typeof(Boolean))
                {
                    constraints += $" DEFAULT 0";
                }
                else if (netType == typeof(String))
                {
                    constraints += $" DEFAULT ''";
                }
                else if (netType == typeof(DateTime))
                {
                    constraints += $" DEFAULT '1970-01-01T00:00:00'";
                }
            }

            var maxLen = 0;
            // MaxLength becomes a "(n)" suffix when it is an Int32 or parses as one.
            var maxLenFacet = dm.TypeUsage.Facets.Where(f => f.Name == "MaxLength").FirstOrDefault();
            if (maxLenFacet != null)
            {
                if (maxLenFacet.Value.GetType() == typeof(Int32))
                {
                    maxLen = (Int32)maxLenFacet.Value;
                    lenString = $"({maxLen})";
                }
                else if (Int32.TryParse(maxLenFacet.Value.ToString(), out maxLen))
                {
                    lenString = $"({maxLen})";
                }
            }

            // we don't need to specify the length if "(max)"
            if (edmTypeName.EndsWith("(max)"))
            {
                lenString = null;
            }

            return $"{colName} {edmTypeName + lenString}{constraints}";
        }

        /// <summary>
        /// Open's the Sqlite database and compares the schema to the model definition provided by Entity Framework Code First
        /// Returns an arraw of strings that indicate what is missing and what needs to change
        /// </summary>
        /// <param name="context"></param>
        /// <param name="missingTables"></param>
        /// <param name="tablesWithMissingColumns"></param>
        /// <param name="tablesWithExtraNonNullableColumns"></param>
        /// <returns></returns>
        public string[] CompareSqliteDbToData(ApplicationDbContext context, out string[] missingTables, out string[] tablesWithMissingColumns, out string[] tablesWithExtraNonNullableColumns)
        {
            // do a simple compare of columns first.
            // check to see if there are extra columns with non null settings, one table at a time

            var ret = new List<string>();
            // mt, dmc and dec collect table names for the three out arrays; dmc and dec skip
            // duplicates so each table appears once however many columns differ.
            var mt = new List<string>();
            var dmc = new List<string>();
            var dec = new List<string>();

            // With no storage container all three arrays and the message array come back empty.
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            if (container != null)
            {
                foreach (var entitySet in container.EntitySets)
                {
                    string tableName = entitySet.MetadataProperties["Table"].Value as string;

                    var dbColumns = SqliteSqlHelper.GetColumnsOfTableFromSqliteDatabase(context, tableName);

                    // A null column list is taken to mean the table is absent; it is recorded and
                    // its columns are not examined.
                    if (dbColumns == null)
                    {
                        ret.Add($"Database is missing the \"{tableName}\" table");
                        mt.Add(tableName);
                        continue;
                    }

                    //    check for missing columns
                    foreach (var dm in entitySet.ElementType.DeclaredMembers)
                    {
                        var colName = dm.Name;
                        var edmTypeName = dm.TypeUsage.EdmType.Name;
                        var tmd = dm.TypeUsage.EdmType;
                        var mpd = tmd.MetadataProperties.Where(a => a.Name == "PrimitiveTypeKind").Select(a => (PrimitiveTypeKind)a.Value).FirstOrDefault();

                        var lenString = "";

                        String constraints = "";
                        // The expected constraint text holds "PRIMARY KEY " for a single key
                        // column and otherwise "NOT NULL " when the Nullable facet is false; it
                        // never holds UNIQUE or DEFAULT.
                        bool isTablePrimaryKey = entitySet.ElementType.KeyMembers.Count == 1 ? entitySet.ElementType.KeyMembers[0] == dm : false;
                        if (isTablePrimaryKey)
                        {
                            constraints += "PRIMARY KEY ";
                        }
                        else
                        {
                            var nullableFacet = dm.TypeUsage.Facets.Where(f => f.Name == "Nullable").FirstOrDefault();
                            if (nullableFacet != null)
                            {
                                if (!((bool)nullableFacet.Value))
                                {
                                    constraints += "NOT NULL ";
                                }
                            }
                        }

                        // Expected length text, built the same way as in
                        // GenerateColumnDefinition_Sqlite.
                        var maxLen = 0;
                        var maxLenFacet = dm.TypeUsage.Facets.Where(f => f.Name == "MaxLength").FirstOrDefault();
                        if (maxLenFacet != null)
                        {
                            if (maxLenFacet.Value.GetType() == typeof(Int32))
                            {
                                maxLen = (Int32)maxLenFacet.Value;
                                lenString = $"({maxLen})";
                            }
                            else if (Int32.TryParse(maxLenFacet.Value.ToString(), out maxLen))
                            {
                                lenString = $"({maxLen})";
                            }
                        }

                        // Checks stop at the first difference per column: missing, then type, then
                        // length, then constraints.
                        var matchedDbColumn = dbColumns.Where(a => a.Name == colName).FirstOrDefault();
                        if (matchedDbColumn == null)
                        {
                            ret.Add($"Database table \"{tableName}\" is missing the {colName} column");
                            if (!dmc.Contains(tableName))
                            {
                                dmc.Add(tableName);
                            }
                        }
                        else if (!matchedDbColumn.TypeName.ToUpper().Equals(edmTypeName.ToUpper()) && SqliteSqlHelper.GetSqliteDataTypeEquivalents(
                            PrimitiveTypeKindToType(mpd))
                            .Contains(matchedDbColumn.TypeName.ToUpper()) == false)
                        {
                            ret.Add($"Database table \"{tableName}\" column {colName} is of type {matchedDbColumn.TypeName} rather than {edmTypeName}");
                        }
                        else if (matchedDbColumn.TypeArgs != lenString)
                        {
                            ret.Add($"Database table \"{tableName}\" column {colName} is of type {matchedDbColumn.TypeName}{matchedDbColumn.TypeArgs} rather than {edmTypeName}{lenString}");
                        }
                        else
                        {
                            // Each flag is checked in both directions. Since the expected text
                            // never holds UNIQUE or DEFAULT, a database column carrying either is
                            // reported as unexpected.
                            var flagsToCheck = new[] { "PRIMARY KEY", "NOT NULL", "UNIQUE", "DEFAULT" };

                            foreach (var flagToCheck in flagsToCheck)
                            {
                                var dbColumnHas = matchedDbColumn.Constraints.Contains(flagToCheck);
                                var efTableHas = constraints.Contains(flagToCheck);

                                if (flagToCheck != "NOT NULL")
                                {
                                    if (dbColumnHas && !efTableHas)
                                    {
                                        ret.Add($"Database table \"{tableName}\" column {colName} has constraint {flagToCheck} which is not expected");
                                    }
                                    // & on two bools evaluates both sides and gives the same
                                    // result as &&.
                                    if (!dbColumnHas & efTableHas)
                                    {
                                        ret.Add($"Database table \"{tableName}\" column {colName} is missing constraint {flagToCheck}");
                                    }
                                }
                                else
                                {
                                    // don't report when the column constraints don't match if there is a primary key constraint
                                    var dbColHasPkc = matchedDbColumn.Constraints.Contains("PRIMARY KEY");
                                    // NOT NULL is skipped when either side has PRIMARY KEY,
                                    // because for a key column the expected text carries PRIMARY
                                    // KEY in place of any nullability word.
                                    var efTableHasPkc = constraints.Contains("PRIMARY KEY");
                                    if (dbColumnHas && !efTableHas && !dbColHasPkc && !efTableHasPkc)
                                    {
                                        ret.Add($"Database table \"{tableName}\" column {colName} has constraint {flagToCheck} which is not expected");
                                    }
                                    if (!dbColumnHas & efTableHas && !dbColHasPkc && !efTableHasPkc)
                                    {
                                        ret.Add($"Database table \"{tableName}\" column {colName} is missing constraint {flagToCheck}");
                                    }
                                }
                            }
                        }
                    }

                    //    get rid of extra non-nullable columns
                    foreach (var dcd in dbColumns)
                    {
                        var col = entitySet.ElementType.DeclaredMembers.Where(a => a.Name == dcd.Name).FirstOrDefault();

                        if (col == null)
                        {
                            var colName = dcd.Name;
                            if (!dcd.IsNullable)
                            {
                                ret.Add($"Database table \"{tableName}\" has extra non-nullable {colName} column");
                                if (!dec.Contains(tableName))
                                {
                                    dec.Add(tableName);
                                }
                            }
                        }
                    }
                }
            }

            // The out arrays hold table names only; the per-column detail is in the returned
            // messages.
            missingTables = mt.ToArray();
            tablesWithMissingColumns = dmc.ToArray();
            tablesWithExtraNonNullableColumns = dec.ToArray();

            return ret.ToArray();
        }

        /// <summary>
        /// Open's the mssql database and compares the schema to the model definition provided by Entity Framework Code First
        /// Returns an arraw of strings that indicate what is missing and what needs to change
        /// </summary>
        /// <param name="context"></param>
        /// <param name="missingTables"></param>
        /// <param name="tablesWithMissingColumns"></param>
        /// <param name="tablesWithExtraNonNullableColumns"></param>
        /// <returns></returns>
        public string[] CompareMsSqlDbToData(ApplicationDbContext context, out string[] missingTables, out string[] tablesWithMissingColumns, out string[] tablesWithExtraNonNullableColumns)
        {
            var ret = new List<string>();
            var mt = new List<string>();
            var dmc = new List<string>();
            var dec = new List<string>();

            // With no storage container every output is empty.
            var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).FirstOrDefault();
            if (container != null)
            {
                foreach (var entitySet in container.EntitySets)
                {
                    string tableName = entitySet.MetadataProperties["Table"].Value as string;

                    // As on SQLite, a null column list marks the table as missing.
                    var dbColumns = MssqlSqlHelper.GetColumnsOfTableFromMssqlDatabase(context, tableName);

                    if (dbColumns == null)
                    {
                        ret.Add($"Database is missing the \"{tableName}\" table");
                        mt.Add(tableName);
                        continue;
                    }

                    //    check for missing columns
                    foreach (var dm in entitySet.ElementType.DeclaredMembers)
                    {
                        var colName = dm.Name;
                        var edmTypeName = dm.TypeUsage.EdmType.Name;
                        var tmd = dm.TypeUsage.EdmType;
                        var mpd = tmd.MetadataProperties.Where(a => a.Name == "PrimitiveTypeKind").Select(a => (PrimitiveTypeKind)a.Value).FirstOrDefault();

                        var lenString = "";

                        String constraints = "";
                        // Expected constraint text is built as in CompareSqliteDbToData.
                        bool isTablePrimaryKey = entitySet.ElementType.KeyMembers.Count == 1 ? entitySet.ElementType.KeyMembers[0] == dm : false;
                        if (isTablePrimaryKey)
                        {
                            constraints += "PRIMARY KEY ";
                        }
                        else
                        {
                            var nullableFacet = dm.TypeUsage.Facets.Where(f => f.Name == "Nullable").FirstOrDefault();
                            if (nullableFacet != null)
                            {
                                if (!((bool)nullableFacet.Value))
                                {
                                    constraints += "NOT NULL ";
                                }
                            }
                        }

                        var maxLen = 0;
                        var maxLenFacet = dm.TypeUsage.Facets.Where(f => f.Name == "MaxLength").FirstOrDefault();
                        if (maxLenFacet != null)
                        {
                            if (maxLenFacet.Value.GetType() == typeof(Int32))
                            {
                                maxLen = (Int32)maxLenFacet.Value;
                                lenString = $"({maxLen})";
                            }
                            else if (Int32.TryParse(maxLenFacet.Value.ToString(), out maxLen))
                            {
                                lenString = $"({maxLen})";
                            }
                        }

                        // we don't need to specify the length if "(max)"
                        if (edmTypeName.EndsWith("(max)"))
                        {
                            edmTypeName = edmTypeName.Replace("(max)", "");
                            lenString = null;
                        }

                        // Same ordered checks as the SQLite comparison: missing, type, length,
                        // constraints.
                        var matchedDbColumn = dbColumns.Where(a => a.Name == colName).FirstOrDefault();
                        if (matchedDbColumn == null)
                        {
                            ret.Add($"Database table \"{tableName}\" is missing the {colName} column");
                            if (!dmc.Contains(tableName))
                            {
                                dmc.Add(tableName);
                            }
                        }
                        else if (!matchedDbColumn.TypeName.ToUpper().Equals(edmTypeName.ToUpper()) && SqliteSqlHelper.GetSqliteDataTypeEquivalents(
                            PrimitiveTypeKindToType(mpd))
                            .Contains(matchedDbColumn.TypeName.ToUpper()) == false)
                        {
                            ret.Add($"Database table \"{tableName}\" column {colName} is of type {matchedDbColumn.TypeName} rather than {edmTypeName}");
                        }
                        else if (matchedDbColumn.TypeArgs != lenString && !String.IsNullOrWhiteSpace(matchedDbColumn.TypeArgs) && !String.IsNullOrWhiteSpace(lenString))
                        {
                            ret.Add($"Database table \"{tableName}\" column {colName} is of type {matchedDbColumn.TypeName}{matchedDbColumn.TypeArgs} rather than {edmTypeName}{lenString}");
                        }
                        else
                        {
                            // Constraint checks are the same as in CompareSqliteDbToData.
                            var flagsToCheck = new[] { "PRIMARY KEY", "NOT NULL", "UNIQUE", "DEFAULT" };

                            foreach (var flagToCheck in flagsToCheck)
                            {
                                var dbColumnHas = matchedDbColumn.Constraints.Contains(flagToCheck);
                                var efTableHas = constraints.Contains(flagToCheck);

                                if (flagToCheck != "NOT NULL")
                                {
                                    if (dbColumnHas && !efTableHas)
                                    {
                                        ret.Add($"Database table \"{tableName}\" column {colName} has constraint {flagToCheck} which is not expected");
                                    }
                                    if (!dbColumnHas & efTableHas)
                                    {
                                        ret.Add($"Database table \"{tableName}\" column {colName} is missing constraint {flagToCheck}");
                                    }
                                }
                                else
                                {
                                    // don't report when the column constraints don't match if there is a primary key constraint
                                    var dbColHasPkc = matchedDbColumn.Constraints.Contains("PRIMARY KEY");
                                    var efTableHasPkc = constraints.Contains("PRIMARY KEY");
                                    if (dbColumnHas && !efTableHas && !dbColHasPkc && !efTableHasPkc)
                                    {
                                        ret.Add($"Database table \"{tableName}\" column {colName} has constraint {flagToCheck} which is not expected");
                                    }
                                    if (!dbColumnHas & efTableHas && !dbColHasPkc && !efTableHasPkc)
                                    {
                                        ret.Add($"Database table \"{tableName}\" column {colName} is missing constraint {flagToCheck}");
                                    }
                                }
                            }
                        }
                    }

                    //    get rid of extra non-nullable columns
                    foreach (var dcd in dbColumns)
                    {
                        var col = entitySet.ElementType.DeclaredMembers.Where(a => a.Name == dcd.Name).FirstOrDefault();

                        if (col == null)
                        {
                            var colName = dcd.Name;
                            if (!dcd.IsNullable)
                            {
                                ret.Add($"Database table \"{tableName}\" has extra non-nullable {colName} column");
                                if (!dec.Contains(tableName))
                                {
                                    dec.Add(tableName);
                                }
                            }
                        }
                    }
                }
            }

            missingTables = mt.ToArray();
            tablesWithMissingColumns = dmc.ToArray();
            tablesWithExtraNonNullableColumns = dec.ToArray();

            return ret.ToArray();
        }

        /// <summary>
        /// Creates html markup to key out the differences between the actual and expected sqlite "CREATE TABLE" definitions
        /// in the database
        /// </summary>
        /// <returns></returns>
        public string CreateHtmlMarkupToCompareSqlTableDefinitionsFromDatabaseToExpectedByEf(string providerName)
        {
            // Output is a Bootstrap-style grid: one row per table with actual and expected SQL
            // side by side.
            var sb = new StringBuilder();
            sb.Append("<div class='container'>");

            // Opens its own context; providerName chooses how actual table names and definitions
            // are read.
            using (var context = new ApplicationDbContext())
            {
                List<string> actualTableNames = null;

                switch (providerName)
                {
                    case "System.Data.SQLite":
                        actualTableNames = SqliteSqlHelper.GetTableNamesFromSqliteDatabase(context);
                        break;
                    case "System.Data.SqlClient":
                        actualTableNames = MssqlSqlHelper.GetTableNamesFromMssqlDatabase(context);
                        break;
                }

                var expectedTableNames = this.GetEntityFrameworkCodeFirstTableNames();
                var tableNamesList = new List<string>();
                tableNamesList.AddRange(actualTableNames);
                tableNamesList.AddRange(expectedTableNames);
                tableNamesList.Sort();
                // Actual and expected names are merged, sorted, then de-duplicated, so each table
                // appears once in alphabetical order, including tables only one side has.
                var uniqueTableNames = tableNamesList.Distinct().ToList();

                foreach (var tableName in uniqueTableNames)
                {
                    string actualSql = null;
                    switch (providerName)
                    {
                        case "System.Data.SQLite":
                            actualSql = SqliteSqlHelper.GetSqliteDatabaseTableDefinition(context, tableName);
                            break;
                        case "System.Data.SqlClient":
                            actualSql = MssqlSqlHelper.GetMssqlDatabaseTableDefinition(context, tableName);
                            break;
                    }

                    // Expected SQL comes from GenerateCreateTableSql_Sqlite, which returns null
                    // for a table absent from the model.
                    var expectedSql = this.GenerateCreateTableSql_Sqlite(context, tableName);

                    sb.Append("<div class='row'>");
                    sb.AppendFormat("<h3>{0}</h3>", tableName);
                    // A null on either side is shown as "Not found"; the SQL text is placed inside
                    // pre tags as it is.
                    sb.AppendFormat("<div class='col-md-6'><label>Actual</label>{0}</div>", actualSql == null ? "Not found" : "<pre>" + actualSql + "</pre>");
                    sb.AppendFormat("<div class='col-md-6'><label>Expected</label>{0}</div>", expectedSql == null ? "Not found" : "<pre>" + expectedSql + "</pre>");
                    sb.Append("</div>");
                }
            }

            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Attempts to add missing ASPNET identity columns to the aspnetusers table
        /// </summary>
        /// <param name="providerName"></param>
        /// <returns></returns>
        public bool AddMissingColumnsToAspNetUsersTable(string providerName)
        {
            // False unless the command loop completes and commits.
            var ret = false;
            var tableName = "AspNetUsers";

            using (var context = new ApplicationDbContext())
            {
                var rowsAffectedCount = 0;
                var ranSqlOk = new List<string>();
                // Any provider name other than the SQLite one takes the SQL Server path.
                if (providerName == "System.Data.SQLite")
                {
                    // Only ADD COLUMN statements for AspNetUsers are generated; nothing is dropped
                    // or retyped.
                    var sqla1 = this.GenerateAddColumnsSql_Sqlite(context, tableName);
                    var rowsAffectedMessages = new List<string>(sqla1.Length);

                    using (var trx = context.Database.BeginTransaction())
                    {
                        try
                        {
                            // Foreign-key enforcement is switched off before the ALTER statements
                            // and back on after them.
                            context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, "PRAGMA foreign_keys = 0;");

                            foreach (var sqlString in sqla1)
                            {
                                var rows = context.Database.ExecuteSqlCommand(sqlString);
                                rowsAffectedMessages.Add(rows.ToString());
                                // rowsAffectedCount counts finished commands, not affected rows.
                                rowsAffectedCount++;
                            }

                            context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, "PRAGMA foreign_keys = 1;");

                            trx.Commit();

                            ranSqlOk.AddRange(sqla1);
                            UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "RecreatedTable", false, 2, null,
                                $"{tableName}. Sql commands:\r\n{string.Join("\r\n", ranSqlOk)}");

                            // After a full loop this is always true; an empty command list also
                            // gives true.
                            ret = rowsAffectedCount == sqla1.Length;

                            return ret;
                        }

                        catch (Exception ex)
                        {
                            if (trx != null)
                            {
                                // Undoes every ADD COLUMN of this call.
                                trx.Rollback();
                            }
                            var sb = new StringBuilder();
                            string failedSql = null;
                            if (rowsAffectedMessages.Count < sqla1.Length)
                            {
                                // The failing command is the one after the last finished command.
                                failedSql = sqla1[rowsAffectedMessages.Count];
                            }
                            sb.AppendLine("SqlCommand:");
                            sb.AppendLine(failedSql);

                            var error = ExceptionUtility.WriteExceptionToString(ex);
                            sb.AppendLine("Threw Exeption: " + error);

                            UsageLogHelper.AddUsageLogEntry("DatabaseUpdateFail", "RecreateTable", false, 2, null, sb.ToString());

                            // attempt to save Sql commands that were not run
                            if (rowsAffectedCount < sqla1.Length)
                            {
                                var failedSql1 = sqla1[rowsAffectedCount];
                                var succeededSql = sqla1.Skip(rowsAffectedCount + 1).ToList();
                                string dbSqlUpdateFilepath = null;

                                // DateTime.Now is local time, so the error script name carries the
                                // offset suffix rather than the UTC prefix.
                                var saved = this.SaveDbUpdateErrorSQL(context, DateTime.Now, sqla1, rowsAffectedCount, error, out dbSqlUpdateFilepath);
                            }
                            ret = false;

                            return ret;
                        }
                    }
                }
                else
                {
                    var sqla1 = this.GenerateAddColumnsSql_MsSql(context, tableName);
                    var rowsAffectedMessages = new List<string>(sqla1.Length);

                    using (var trx = context.Database.BeginTransaction())
                    {
                        try
                        {
                            foreach (var sqlString in sqla1)
                            {
                                var rows = context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, sqlString);
                                rowsAffectedMessages.Add(rows.ToString());
                                rowsAffectedCount++;
                            }

                            // Commit only after every command ran.
                            trx.Commit();

                            ranSqlOk.AddRange(sqla1);
                            UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "RecreatedTable", false, 2, null,
                                $"{tableName}. Sql commands:\r\n{string.Join("\r\n", ranSqlOk)}");

                            // As on SQLite, true after a full loop, including an empty one.
                            ret = rowsAffectedCount == sqla1.Length;

                            return ret;
                        }

                        catch (Exception ex)
                        {
                            if (trx != null)
                            {
                                trx.Rollback();
                            }
                            var sb = new StringBuilder();
                            string failedSql = null;
                            if (rowsAffectedMessages.Count < sqla1.Length)
                            {
                                failedSql = sqla1[rowsAffectedMessages.Count];
                            }
                            sb.AppendLine("SqlCommand:");
                            sb.AppendLine(failedSql);

                            var error = ExceptionUtility.WriteExceptionToString(ex);
                            sb.AppendLine("Threw Exeption: " + error);

                            UsageLogHelper.AddUsageLogEntry("DatabaseUpdateFail", "RecreateTable", false, 2, null, sb.ToString());

                            // attempt to save Sql commands that were not run
                            if (rowsAffectedCount < sqla1.Length)
                            {
                                var failedSql1 = sqla1[rowsAffectedCount];
                                var succeededSql = sqla1.Skip(rowsAffectedCount + 1).ToList();
                                string dbSqlUpdateFilepath = null;

                                // Local time again, so the error file name has the offset form.
                                var saved = this.SaveDbUpdateErrorSQL(context, DateTime.Now, sqla1, rowsAffectedCount, error, out dbSqlUpdateFilepath);
                            }
                            ret = false;

                            return ret;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds required roles, users and default process configuration data to the database
        /// </summary>
        public void AddRequiredDataToDatabase(ref List<string> notes)
        {
            // All steps share one context and run in a fixed order: roles, per-user records, the
            // common folder, folder-permission e-mail replacement, default users, the default
            // process and its configurations, then anonymous user limits.
            using (var db = new ApplicationDbContext())
            {
                var seeder = new DatabaseSeedHelper();

                // add role data to db
                var time1 = DateTime.Now;
                var roleNames = new List<string>();
                // roleNames receives the seeder's output but is not added to notes.
                seeder.SeedAspNetRoles(db, roleNames);
                // Each step appends its elapsed time to notes as a TimeSpan string.
                notes.Add($"Checked roles in {(DateTime.Now.Subtract(time1).ToString())}.");

                // add required folder data to each user
                time1 = DateTime.Now;
                // User ids are loaded into a list first, so no query is still open while the
                // helpers write through the same context.
                var allUsers = db.Users.Select(a => a.Id).ToList();
                // Each Ensure helper is called for every existing user; users seeded further down
                // in this call are not passed through this loop.
                foreach (var userId in allUsers)
                {
                    FolderHelper.EnsureFolderForUser(db, userId);
                    LicensingHelper.EnsureCustomerForUser(db, userId);
                    UserProfileHelper.EnsureUserProfileForUser(db, userId);
                }
                FolderHelper.EnsureCommonFolder(db);
                notes.Add($"Checked user content in {(DateTime.Now.Subtract(time1).ToString())}.");

                // convert email of invited users in Folder permissions
                time1 = DateTime.Now;
                // Runs after the per-user loop and the common folder, so it sees their records.
                FolderHelper.ReplaceFolderPermissionEmailWithIds(db);
                notes.Add($"Checked invited user permissions in {(DateTime.Now.Subtract(time1).ToString())}.");

                // add default users to db
                if (db.Users.Count() == 0)
                {
                    time1 = DateTime.Now;
                    var userNames = new List<string>();
                    seeder.SeedAspNetIdentity(db, userNames);
                    notes.Add($"Added default users in {(DateTime.Now.Subtract(time1).ToString())}.");
                }

                // required data for tpm
                time1 = DateTime.Now;
                // Each default row is looked up by name and created only when absent, so repeated
                // runs add nothing; every new row is saved at once.
                TpmProcess tpmProcDefault = db.TpmProcesses.Where(a => a.Name == "DefaultExperience").FirstOrDefault();
                if (tpmProcDefault == null)
                {
                    tpmProcDefault = new TpmProcess()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = "DefaultExperience"
                    };
                    db.TpmProcesses.Add(tpmProcDefault);
                    db.SaveChanges();
                }

                // Configurations are matched by both the default process's Id and their name, so
                // the same names under another process do not count.
                TpmProcessConfiguration tpmProcConfigDefault =
                    db.TpmProcessConfigurations.Where(a => a.TpmProcessId == tpmProcDefault.Id && a.Name == "Default").FirstOrDefault();
                if (tpmProcConfigDefault == null)
                {
                    tpmProcConfigDefault = new TpmProcessConfiguration()
                    {
                        Id = Guid.NewGuid().ToString(),
                        TpmProcessId = tpmProcDefault.Id,
                        Name = "Default",
                        Description = "Default optimization. A balance between visualization performance and accurancy.",
                        OptionsString = "tol 0.7 dec 5 optTriangleThreshold 500000"
                    };
                    db.TpmProcessConfigurations.Add(tpmProcConfigDefault);
                    db.SaveChanges();
                }

                // Same lookup-or-create pattern for the second configuration.
                TpmProcessConfiguration tpmProcConfigHigherPerfrmance =
                    db.TpmProcessConfigurations.Where(a => a.TpmProcessId == tpmProcDefault.Id && a.Name == "HigherPerformance").FirstOrDefault();
                if (tpmProcConfigHigherPerfrmance == null)
                {
                    tpmProcConfigHigherPerfrmance = new TpmProcessConfiguration()
                    {
                        Id = Guid.NewGuid().ToString(),
                        TpmProcessId = tpmProcDefault.Id,
                        Name = "HigherPerformance",
                        Description = "Increased tolerances and reduced thresholds for optimization. Creates a model with fewer triangles for better visualization performance at the cost of accuracy. ",
                        OptionsString = "tol 1 dec 1 optTriangleThreshold 50000"
                    };
                    db.TpmProcessConfigurations.Add(tpmProcConfigHigherPerfrmance);
                    db.SaveChanges();
                }

                // Same pattern for the third configuration.
                TpmProcessConfiguration tpmProcConfigHigherAccuracy =
                    db.TpmProcessConfigurations.Where(a => a.TpmProcessId == tpmProcDefault.Id && a.Name == "HigherAccuracy").FirstOrDefault();
                if (tpmProcConfigHigherAccuracy == null)
                {
                    tpmProcConfigHigherAccuracy = new TpmProcessConfiguration()
                    {
                        Id = Guid.NewGuid().ToString(),
                        TpmProcessId = tpmProcDefault.Id,
                        Name = "HigherAccuracy",
                        Description = "Reduced tolerances for optimization. Creates a higher accuracy model but the higher quantity of triangles may impact visualization performance.",
                        OptionsString = "tol 0.5 dec 5 optTriangleThreshold 500000"
                    };
                    db.TpmProcessConfigurations.Add(tpmProcConfigHigherAccuracy);
                    db.SaveChanges();
                }
                // One timing line covers the process and all three configurations.
                notes.Add($"Checked default processes and configs in {(DateTime.Now.Subtract(time1).ToString())}.");

                // call Global.FlexLicManager.CheckoutManager's SetAnonymousUserLimits(); to refresh their limit
                // SetAnonymousUserLimits uses the config file settings to set anonymous user limit
                // numberOfUsers for Feature "ANONYMOUSUSER"
                // shareableLevel for Feature "SHAREDANONYMOUSUSER"
                Global.FlexLicManager.CheckoutManager.SetAnonymousUserLimits();


            }

            // Written after the context is disposed, using the AllowSilentFail variant; notes
            // includes any lines the caller had already added.
            UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Startup", "PopulateDatabase", false, 1, null,
                string.Join("\r\n", notes));
        }

        /// <summary>
        /// notes must be non-null, and one timing line is added at the end. An exception from any
        /// statement propagates and leaves the remaining statements unrun.
        /// </summary>
        public void EnsureDatabaseIndexes(string providerName, ref List<string> notes)
        {
            using (var db = new ApplicationDbContext())
            {
                var time1 = DateTime.Now;

                // Only these two provider names run anything; any other name adds just the timing
                // note.
                if (providerName == "System.Data.SQLite")
                {
                    // Every statement uses CREATE INDEX IF NOT EXISTS, so a repeat run changes
                    // nothing once the indexes exist.
                    var sqlArray = new[]
                    {

                         // FileConversionLogs
                        "CREATE INDEX IF NOT EXISTS IX_FileConversionLogs_InputFileId ON FileConversionLogs (InputFileId);",
                        "CREATE INDEX IF NOT EXISTS IX_FileConversionLogs_OutputFileId ON FileConversionLogs (OutputFileId);",

                        // FolderContents
                        "CREATE INDEX IF NOT EXISTS IX_FolderContents_ContentId ON FolderContents (ContentId);",
                        "CREATE INDEX IF NOT EXISTS IX_FolderContents_FolderId ON FolderContents (FolderId);",

                        // UploadedFiles
                        "CREATE INDEX IF NOT EXISTS IX_UploadedFiles_UploadDateTime ON UploadedFile (UploadDateTime);",
                        "CREATE INDEX IF NOT EXISTS IX_UploadedFiles_CadFormatChecked_CadFormat ON UploadedFile (CadFormatChecked, CadFormat);",

                        // ModelOutputs
                        "CREATE INDEX IF NOT EXISTS IX_ModelOutput_OutputId ON ModelOutputs (OutputId);",
                        "CREATE INDEX IF NOT EXISTS IX_ModelOutput_ModelId ON ModelOutputs (ModelId);",

                        // OutputFiles
                        "CREATE INDEX IF NOT EXISTS IX_OutputFiles_Type ON OutputFiles (Type);",

                        // ModelRendererRecommendations
                        "CREATE INDEX IF NOT EXISTS IX_MRR_RendererRecommendationId ON ModelRendererRecommendations (RendererRecommendationId);",
                        "CREATE INDEX IF NOT EXISTS IX_MRR_ModelId ON ModelRendererRecommendations (ModelId);",

                        // RendererRecommendations
                        "CREATE INDEX IF NOT EXISTS IX_RendererRecommendations_Name ON RendererRecommendation (Name);",

                        // RemoteRenderableModels
                        "CREATE INDEX IF NOT EXISTS IX_RemoteRenderableModels_ModelId ON RemoteRenderableModels (ModelId);",

                        // ModelFiles
                        "CREATE INDEX IF NOT EXISTS IX_ModelFiles_ModifiedDate ON ModelFiles (ModifiedDate);",
                        "CREATE INDEX IF NOT EXISTS IX_ModelFiles_Name ON ModelFiles (Name);",
                        "CREATE INDEX IF NOT EXISTS IX_ModelFiles_FileSize ON ModelFiles (FileSize);",

                        // Folders
                        "CREATE INDEX IF NOT EXISTS IX_Folders_Name ON Folders (Name);"
                    };

                    foreach (var sql in sqlArray)
                    {
                        // Each statement runs on its own with EF's default transactional
                        // behaviour.
                        db.Database.ExecuteSqlCommand(sql);
                    }
                }
                else if (providerName == "System.Data.SqlClient")
                {
                    // Statements come in pairs. An IF EXISTS check narrows an nvarchar(max) column
                    // (CHARACTER_MAXIMUM_LENGTH of -1 in INFORMATION_SCHEMA) to NVARCHAR(450) or
                    // NVARCHAR(256), since SQL Server cannot use a max-length column as an index
                    // key; then an IF NOT EXISTS check on sys.indexes creates the index once.
                    // Narrowing also makes the column NULL and fails if stored values are longer.
                    var sqlArray = new[]
                    {
                        // FileConversionLogs: InputFileId
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'FileConversionLogs'
      AND COLUMN_NAME = 'InputFileId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[FileConversionLogs]
    ALTER COLUMN [InputFileId] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_FileConversionLogs_InputFileId' 
                 AND object_id = OBJECT_ID(N'[dbo].[FileConversionLogs]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_FileConversionLogs_InputFileId]
        ON [dbo].[FileConversionLogs]([InputFileId]);
END",
                        // FileConversionLogs: OutputFileId
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'FileConversionLogs'
      AND COLUMN_NAME = 'OutputFileId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[FileConversionLogs]
    ALTER COLUMN [OutputFileId] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_FileConversionLogs_OutputFileId' 
                 AND object_id = OBJECT_ID(N'[dbo].[FileConversionLogs]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_FileConversionLogs_OutputFileId]
        ON [dbo].[FileConversionLogs]([OutputFileId]);
END",
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'FolderContents'
      AND COLUMN_NAME = 'ContentId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[FolderContents]
    ALTER COLUMN [ContentId] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_FolderContents_ContentId' 
                 AND object_id = OBJECT_ID(N'[dbo].[FolderContents]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_FolderContents_ContentId]
        ON [dbo].[FolderContents]([ContentId]);
END",
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'FolderContents'
      AND COLUMN_NAME = 'FolderId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[FolderContents]
    ALTER COLUMN [FolderId] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_FolderContents_FolderId' 
                 AND object_id = OBJECT_ID(N'[dbo].[FolderContents]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_FolderContents_FolderId]
        ON [dbo].[FolderContents]([FolderId]);
END",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_UploadedFiles_UploadDateTime' 
                 AND object_id = OBJECT_ID(N'[dbo].[UploadedFiles]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_UploadedFiles_UploadDateTime]
        ON [dbo].[UploadedFiles]([UploadDateTime]);
END",
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'UploadedFiles'
      AND COLUMN_NAME = 'CadFormat'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[UploadedFiles]
    ALTER COLUMN [CadFormat] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_UploadedFiles_CadFormatChecked_CadFormat' 
                 AND object_id = OBJECT_ID(N'[dbo].[UploadedFiles]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_UploadedFiles_CadFormatChecked_CadFormat]
        ON [dbo].[UploadedFiles]([CadFormatChecked], [CadFormat]);
END",
                        // ModelOutputs: OutputId
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'ModelOutputs'
      AND COLUMN_NAME = 'OutputId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[ModelOutputs]
    ALTER COLUMN [OutputId] NVARCHAR(450) NULL;
END
",
                        // ModelOutputs: ModelId
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'ModelOutputs'
      AND COLUMN_NAME = 'ModelId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[ModelOutputs]
    ALTER COLUMN [ModelId] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes
               WHERE name = 'IX_ModelOutput_OutputId'
                 AND object_id = OBJECT_ID(N'[dbo].[ModelOutputs]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_ModelOutput_OutputId]
        ON [dbo].[ModelOutputs]([OutputId])
        INCLUDE ([ModelId]);
END",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes
               WHERE name = 'IX_ModelOutput_ModelId'
                 AND object_id = OBJECT_ID(N'[dbo].[ModelOutputs]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_ModelOutput_ModelId]
        ON [dbo].[ModelOutputs]([ModelId])
        INCLUDE ([OutputId]);
END",
                        // OutputFiles: Type
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'OutputFiles'
      AND COLUMN_NAME = 'Type'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[OutputFiles]
    ALTER COLUMN [Type] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_OutputFiles_Type' 
                 AND object_id = OBJECT_ID(N'[dbo].[OutputFiles]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_OutputFiles_Type]
        ON [dbo].[OutputFiles]([Type]);
END",
                        // ModelRendererRecommendations: RendererRecommendationId
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'ModelRendererRecommendations'
      AND COLUMN_NAME = 'RendererRecommendationId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[ModelRendererRecommendations]
    ALTER COLUMN [RendererRecommendationId] NVARCHAR(450) NULL;
END
",
                        // ModelRendererRecommendations: ModelId
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'ModelRendererRecommendations'
      AND COLUMN_NAME = 'ModelId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[ModelRendererRecommendations]
    ALTER COLUMN [ModelId] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes
               WHERE name = 'IX_MRR_RendererRecommendationId'
                 AND object_id = OBJECT_ID(N'[dbo].[ModelRendererRecommendations]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_MRR_RendererRecommendationId]
        ON [dbo].[ModelRendererRecommendations]([RendererRecommendationId])
        INCLUDE ([ModelId]);
END",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes
               WHERE name = 'IX_MRR_ModelId'
                 AND object_id = OBJECT_ID(N'[dbo].[ModelRendererRecommendations]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_MRR_ModelId]
        ON [dbo].[ModelRendererRecommendations]([ModelId]);
END",
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'RendererRecommendations'
      AND COLUMN_NAME = 'Name'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[RendererRecommendations]
    ALTER COLUMN [Name] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_RendererRecommendations_Name' 
                 AND object_id = OBJECT_ID(N'[dbo].[RendererRecommendations]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_RendererRecommendations_Name]
        ON [dbo].[RendererRecommendations]([Name]);
END",
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'RemoteRenderableModels'
      AND COLUMN_NAME = 'ModelId'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[RemoteRenderableModels]
    ALTER COLUMN [ModelId] NVARCHAR(450) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_RemoteRenderableModels_ModelId' 
                 AND object_id = OBJECT_ID(N'[dbo].[RemoteRenderableModels]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_RemoteRenderableModels_ModelId]
        ON [dbo].[RemoteRenderableModels]([ModelId]);
END",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_ModelFiles_ModifiedDate' 
                 AND object_id = OBJECT_ID(N'[dbo].[ModelFiles]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_ModelFiles_ModifiedDate]
        ON [dbo].[ModelFiles]([ModifiedDate]);
END",
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'ModelFiles'
      AND COLUMN_NAME = 'Name'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[ModelFiles]
    ALTER COLUMN [Name] NVARCHAR(256) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_ModelFiles_Name' 
                 AND object_id = OBJECT_ID(N'[dbo].[ModelFiles]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_ModelFiles_Name]
        ON [dbo].[ModelFiles]([Name]);
END",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_ModelFiles_FileSize' 
                 AND object_id = OBJECT_ID(N'[dbo].[ModelFiles]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_ModelFiles_FileSize]
        ON [dbo].[ModelFiles]([FileSize]);
END",
                        // Folders: Name
                        @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME = 'Folders'
      AND COLUMN_NAME = 'Name'
      AND DATA_TYPE = 'nvarchar'
      AND CHARACTER_MAXIMUM_LENGTH = -1
)
BEGIN
    ALTER TABLE [dbo].[Folders]
    ALTER COLUMN [Name] NVARCHAR(256) NULL;
END
",
                        @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes 
               WHERE name = 'IX_Folders_Name' 
                 AND object_id = OBJECT_ID(N'[dbo].[Folders]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_Folders_Name]
        ON [dbo].[Folders]([Name]);
END"
                    };

                    // The ModelOutputs and ModelRendererRecommendations indexes INCLUDE the other
                    // id column, so a lookup from one id to the other can be answered from the
                    // index alone.
                    foreach (var sql in sqlArray)
                    {
                        // EnsureTransaction wraps each statement in its own transaction, so a
                        // failure undoes only that statement before the exception propagates.
                        db.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, sql);
                    }
                }

                // Elapsed time covers both branches and is recorded even when nothing ran.
                notes.Add($"Ensured database indexes in {DateTime.Now.Subtract(time1).ToString()}.");
            }
        }
    }
}
