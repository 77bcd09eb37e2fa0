/*
 * Copies the data of a SQLite database file from DataDir/Database/MigrateFromSqlite into the
 * site's SQL Server database. On first load, Page_Load prepares the working folders and lists the
 * *.db files. It also disables the Migrate button, with a warning list, when folders, files or the
 * SQL Server provider are missing. Test_Command reads the chosen file and options on the request
 * thread and runs MigrateSqliteToMssql on a background task. That method backs up, clears and
 * refills tables page by page with generated T-SQL, and can restore the current user. It then
 * moves the SQLite file into a backup folder and logs each step through UsageLogHelper.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Logic.Constants;
using DraroTra.Logic.Database;
using DraroTra.Logic.Database.Sqlite;
using DraroTra.Models;

namespace DraroTra.ARWebServer.Manage {
    public class MigrateSqliteDatabase : Page {
        /// <summary>
        /// Application root URL as seen by the client, with no trailing slash; filled on every
        /// request.
        /// </summary>
        public string urlPrefix;

        /// <summary>
        /// Root data folder from the DataDir app setting; the folder paths below are built under
        /// it.
        /// </summary>
        public string dataDir;
        /// <summary>
        /// BackupLocationOnMssqlServer setting, or the text "(NotSet)" when the setting is absent.
        /// </summary>
        public string blmssql;
        /// <summary>
        /// Folder that receives the copy of the SQLite file after a migration; MigrateSqliteToMssql
        /// writes there too.
        /// </summary>
        public string blsqlite;

        public string bldd;
        /// <summary>
        /// Folder where the generated import T-SQL is saved when that option is checked.
        /// </summary>
        public string usl;

        /// <summary>
        /// ASP.NET assigns these protected control fields from the page controls that have the same
        /// IDs.
        /// </summary>
        protected Label MigrateSqliteText;
        protected DropDownList SqliteLocationDropdown_DD;
        protected CheckBox BackupTheMssqlDb_CB;
        protected CheckBox RequireMssqlBackupOk_CB;
        protected CheckBox SaveMssqlImportSql_CB;
        protected CheckBox KeepCurrentUser_CB;
        protected LinkButton MigrateButton;
        protected HtmlGenericControl MssqlUpdateSuccessDiv;
        protected Label MssqlUpdateSuccessText;
        protected HtmlGenericControl MssqlUpdateAlertDiv;
        protected Label MssqlUpdateAlertText;
        protected HtmlGenericControl ExceptionResponseDiv;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The paths are computed on every request, postbacks included, because Page_Load runs
            // before Test_Command and that handler reads dataDir.
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
            dataDir = ConfigurationManager.AppSettings["DataDir"];
            blmssql = ConfigurationManager.AppSettings["BackupLocationOnMssqlServer"] ?? "(NotSet)";
            blsqlite = Path.Combine(dataDir, "Database", "SqliteBackup");

            usl = Path.Combine(dataDir, "Database", "MssqlUpdateScripts");

            // The checks and the dropdown fill run only on the first GET; on postbacks the items
            // and the button's Enabled value come back from view state.
            if (!Page.IsPostBack) {
                var alertTemplate = @"<div class=""alert alert-warning""><strong>Warning! </strong><ul>{0}</ul><span>Migrate button is disabled.</span></div>";

                var errorsList = new List<string>();
                // Creating either folder can fail, for example for lack of permission; that
                // failure disables migration and adds one message naming both paths.
                try {
                    if (!Directory.Exists(blsqlite)) {
                        Directory.CreateDirectory(blsqlite);
                    }

                    if (!Directory.Exists(usl)) {
                        Directory.CreateDirectory(usl);
                    }
                }
                catch (Exception) {
                    errorsList.Add($@"""{blsqlite}"" or ""{usl}"" directories don't exist and couldn't be created.");
                    //no perms , disable button
                    MigrateButton.Enabled = false;
                }


                // When DataDir does not exist, discovery is skipped: the dropdown stays empty and
                // this block adds no message.
                if (Directory.Exists(dataDir)) {
                    var migrateDir = Path.Combine(dataDir, "Database", "MigrateFromSqlite");
                    if (!Directory.Exists(migrateDir)) {
                        Directory.CreateDirectory(migrateDir);
                    }

                    // Discover SQLite databases in Database/MigrateFromSqlite/ (*.db)
                    var migrateSqliteFiles = Directory.GetFiles(migrateDir, "*.db", SearchOption.TopDirectoryOnly);
                    // Each item shows the bare file name and uses it as its value; Test_Command
                    // combines it with the migrate folder again later.
                    foreach (var migrateSqliteFile in migrateSqliteFiles) {
                        var migrateSqliteFileName = Path.GetFileName(migrateSqliteFile);
                        var dropdownListItem = new ListItem(migrateSqliteFileName, migrateSqliteFileName);
                        SqliteLocationDropdown_DD.Items.Add(dropdownListItem);
                    }

                    // An empty folder leaves the dropdown empty, so the button is disabled as
                    // well.
                    if (migrateSqliteFiles.Length == 0) {
                        errorsList.Add($@"No SQLite databases ""*.db"" files found in of ([DataDir]/Database/MigrateFromSQLite) ""{migrateDir}"".");
                        //disable button
                        MigrateButton.Enabled = false;
                    }
                }

                // Only the System.Data.SqlClient provider keeps the button enabled. For
                // System.Data.SQLite, and for any other provider, a different message is shown.
                var adConnStr = ConfigurationManager.ConnectionStrings["DefaultConnection"];
                var providerName = adConnStr.ProviderName;

                bool notSelf = providerName == "System.Data.SQLite";
                var isSelf = providerName == "System.Data.SqlClient";
                if (notSelf) {
                    errorsList.Add("TVP is using SQLite database. Migration is not applicable here, just replace the database file (in addition to data directory).");
                    // Disable button
                    MigrateButton.Enabled = false;
                }
                else if (!isSelf) {
                    errorsList.Add("TVP is not using MSSQL database. Migration is not applicable here.");
                    // Disable button
                    MigrateButton.Enabled = false;
                }

                // The messages are joined in the order they were added, each as one list item. The
                // result is placed into the warning template as raw HTML, because Label.Text is
                // not encoded.
                if (errorsList.Count > 0) {
                    var errorsListReversed = string.Join("", errorsList.Select(a => $"<li>{a}</li>").ToArray());
                    MigrateSqliteText.Text = string.Format(alertTemplate, errorsListReversed);
                }
            }

            // Runs on every request. The Contains check stops the " disabled" class from being
            // appended again on each postback, since CssClass also round-trips in view state.
            if (!MigrateButton.Enabled && !MigrateButton.CssClass.Contains(" disabled")) {
                MigrateButton.CssClass += " disabled";
            }
        }

        /// <summary>
        /// Handles the Migrate button's command. It acts only when the command argument is
        /// non-empty, the command name is "MigrateSqlite" and a file is selected. Otherwise nothing
        /// happens.
        /// </summary>
        protected void Test_Command(object sender, CommandEventArgs e) {
            var commandName = e.CommandName;
            // The lower-cased command argument only gates the handler and labels the error log
            // entry; it is not used to pick the file.
            var zipEntryName = e.CommandArgument != null ? e.CommandArgument.ToString().ToLower() : "";
            if (!string.IsNullOrEmpty(zipEntryName)) {
                try {
                    if (commandName == "MigrateSqlite" && !string.IsNullOrWhiteSpace(SqliteLocationDropdown_DD.SelectedValue)) {
                        // The options, the file path and the user's id and name are copied into
                        // locals. The background task then uses only these values and never the
                        // controls or the request's user.
                        bool backupMssql = BackupTheMssqlDb_CB.Checked;
                        bool requireMssqlBackupOk = RequireMssqlBackupOk_CB.Checked;
                        bool saveTsql = SaveMssqlImportSql_CB.Checked;
                        bool keepCurrentUser = KeepCurrentUser_CB.Checked;

                        var migrateLocationDir = Path.Combine(dataDir, "Database", "MigrateFromSqlite");
                        var sqliteLocationFile = Path.Combine(migrateLocationDir, SqliteLocationDropdown_DD.SelectedValue);
                        // A path beginning with a double backslash gets two more backslashes
                        // prefixed before it becomes the SQLite data source.
                        if (sqliteLocationFile.StartsWith(@"\\")) {
                            sqliteLocationFile = @"\\" + sqliteLocationFile;
                        }

                        var userId = User.Identity.GetUserId();
                        var userName = User.Identity.GetUserName();

                        // Fire-and-forget. The result and any exception from the task go to the
                        // event log, and the button reports only that the task started.
                        var actionTask = new Task(() => {
                            try {
                                // The bool result is discarded; outcomes are known only from the
                                // log entries the method writes.
                                MigrateSqliteToMssql(sqliteLocationFile, backupMssql, requireMssqlBackupOk, saveTsql, keepCurrentUser, userId, userName);
                            }
                            catch (Exception taskEx) {
                                UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "Error", true, (int)LogSeverity.Error, userId, ExceptionUtility.WriteExceptionToString(taskEx));
                            }
                        }, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach);
                        // Start returns immediately, so the response is sent while the migration
                        // may still be running.
                        actionTask.Start();

                        // Both panels are reset before the success panel is shown, which leaves
                        // only the "started" message visible.
                        MssqlUpdateSuccessDiv.Visible = false;
                        MssqlUpdateSuccessText.Text = "";
                        MssqlUpdateAlertDiv.Visible = false;
                        MssqlUpdateAlertText.Text = "";

                        MssqlUpdateSuccessDiv.Visible = true;
                        MssqlUpdateSuccessText.Text = "Started migration task, please check \'Event Log\' for status.";
                    }
                }
                catch (Exception ex) {
                    var exStr = ExceptionUtility.WriteExceptionToString(ex);
                    // Logged under "ImportExport" with the command name and argument as the action
                    // text, unlike the task's own entries.
                    UsageLogHelper.AddUsageLogEntry("ImportExport", commandName + " " + zipEntryName, true, (int)LogSeverity.Error, User.Identity.GetUserId(), exStr);

                    var alertTemplate = "<div class=\"alert alert-danger\"><strong>Exception! </strong><span>{0}</span></div>";
                    // The full exception text is written into the alert as raw HTML.
                    ExceptionResponseDiv.InnerHtml = string.Format(alertTemplate, exStr);
                }
            }
        }

        /// <summary>
        /// Does the whole migration and returns false only when a required SQL Server backup fails.
        /// In order, it: opens the T-SQL log, backs up if asked, lists the tables, then clears and
        /// refills each one. It then restores the current user if asked, closes the log, and copies
        /// the SQLite file to the backup folder, deleting the original when the hashes match.
        /// Exceptions that are not caught here escape to the task's catch in Test_Command.
        /// </summary>
        private bool MigrateSqliteToMssql(string sqliteDbFilepath, bool backupMssqlDb, bool requireMssqlBackupOk, bool saveTsql, bool keepCurrentUser, string userId, string userName) {
            // Number of SQLite rows read and inserted per generated statement. Example: 250 rows
            // give Math.Ceiling(2.5) = 3 pages, at offsets 0, 100 and 200.
            const int rowStep = 100;
            new DataMigrationHelper();
            var dih = new DatabaseIntegrityHelper();
            var utcNow = DateTime.UtcNow;

            // Folder for TSQL magic
            var dataDir = ConfigurationManager.AppSettings["DataDir"];
            var mssqlUpdateScriptsDir = Path.Combine(dataDir, "Database", "MssqlUpdateScripts");

            // DateTime.UtcNow always has Kind Utc, so the first format applies. It gives "UTC",
            // then the date, an underscore and the time with seven fractional digits. The same
            // stamp names both the T-SQL log and the SQLite backup copy.
            var timestamp_string = utcNow.Kind == DateTimeKind.Utc ? utcNow.ToString("UTCyyyyMMdd_HHmmssfffffff").Replace(":", "") : utcNow.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "");
            var importSqlFile = Path.Combine(mssqlUpdateScriptsDir, $"Db_ImportSqlite_{timestamp_string}.sql");
            FileStream importSqlLog = null;
            if (saveTsql) {
                // Append creates the file if it is missing. FileShare.Read lets others read it
                // while the migration writes to it. The stream stays open for all pages and is
                // closed after the tables are done.
                importSqlLog = new FileStream(importSqlFile, FileMode.Append, FileAccess.Write, FileShare.Read);
            }

            // Options as follows; database must have a successful backup, run regardless or maybe just always force a backup, ignoring the options
            bool backupSuccessful = false;
            // When a backup is requested, its failure is logged with a note saying whether the
            // migration will still run, depending on requireMssqlBackupOk.
            if (backupMssqlDb) {
                using (var newModel = new ApplicationDbContext()) {
                    string messageContent = null;
                    string messageJson = null;
                    backupSuccessful = dih.BackupMssqlDatabaseFile(newModel, utcNow, ref messageContent, ref messageJson);
                    if (!backupSuccessful) {
                        var extraInformation = "";
                        if (requireMssqlBackupOk) {
                            extraInformation = @"Migration of SQLite database won't run.";
                        }
                        else {
                            extraInformation = @"Migration of SQLite database will run regardless.";
                        }
                        UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "BackupFail", false, (int)LogSeverity.Info, null, extraInformation);
                    }
                    else {
                        UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "BackupSuccessful", false, (int)LogSeverity.Info, null, messageContent);
                    }
                }
            }

            // Example: with backup checked, "require OK" checked and a failed backup, the method
            // logs "Denied" and returns false before any table is touched. Without "require OK",
            // it continues.
            if (backupMssqlDb && requireMssqlBackupOk && !backupSuccessful) {
                // Stop if a backup was required, but it wasn't made. This prevents importing before a backup - should something happen.
                var resultMsg = $@"Failed to backup MSSQL database but backup was set as required. Migration not performed";
                UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "Denied", true, (int)LogSeverity.Info, userId, resultMsg);
                return false;
            }

            // Counters for the final summary: importChunks counts tables, importTasks counts
            // generated INSERT statements, importTasksFailed counts those that threw, and
            // importRows counts inserted rows.
            int importChunks = 0;
            int importTasks = 0;
            int importTasksFailed = 0;
            long importRows = 0;

            using (ApplicationDbContext theoremDb = new ApplicationDbContext()) {
                using (var sqliteConnection = new SQLiteConnection(@"Data Source=" + sqliteDbFilepath)) {
                    sqliteConnection.Open();

                    // Grab the user for after the migration - should we want to keep the current (temporary) user
                    var userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(theoremDb));

                    // The identity tables are excluded while scanning the model and are appended
                    // afterwards. This way each appears once, at the end, with roles and users
                    // before the tables that refer to them.
                    var skipTables = new List<string> {
                            "AspNetRoles",
                            "AspNetUserClaims",
                            "AspNetUserLogins",
                            "AspNetUserRoles",
                            "AspNetUsers",
                        };
                    var migrateTables = new List<string>();
                    // The store-space container describes the SQL Server tables. Each entity set's
                    // "Table" metadata gives the table name. A table is queued only when the
                    // SQLite file also has a table of that name.
                    var itemCollection = ((IObjectContextAdapter) theoremDb).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace);
                    EntityContainer container = itemCollection.FirstOrDefault();
                    if (container != null) {
                        foreach (var set in container.EntitySets) {
                            var tableName = set.MetadataProperties["Table"].Value as string;
                            var sqliteTableExists = SqliteSqlHelper.GetSqliteDatabaseTableDefinition(sqliteConnection, tableName) != null;
                            if (sqliteTableExists && !skipTables.Contains(tableName)) {
                                migrateTables.Add(tableName);
                            }
                        }
                    }

                    // These five are queued whether or not the SQLite file contains them.
                    migrateTables.AddRange(new List<string>
                    {
                        "AspNetRoles",
                        "AspNetUsers",
                        "AspNetUserRoles",
                        "AspNetUserClaims",
                        "AspNetUserLogins",
                    });

                    // The current user and roles are read before any delete, because the AspNet
                    // tables are cleared later in the loop.
                    var currentUser = userManager.FindById(userId);
                    var currentUserRoles = userManager.GetRoles(userId).ToArray();

                    foreach (string migrateTable in migrateTables) {
                        // First delete all data - table by table.
                        // The logged events table is excluded so it doesn't contaminate the result
                        if (migrateTable != "LoggedEvents")
                        {
                            // Tables are deleted in list order, and each delete is immediately
                            // followed by the insert for that table. A foreign key from a table
                            // not yet cleared can make a delete fail, and that exception ends the
                            // migration; the task writes it to the event log.
                            var deleteTableQuery = $"DELETE FROM {migrateTable};";
                            var deleteResult = theoremDb.Database.ExecuteSqlCommand(deleteTableQuery);
                            UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "ClearExistingData", true,
                                (int)LogSeverity.Info, userId, $@"Deleted {deleteResult} rows from table ""{migrateTable}""");
                        }

                        // We need all the columns, integer primary keys included
                        var migrateTableColumnNames = new List<string>();
                        // Set when any copied column is an integer primary key. It switches on
                        // IDENTITY_INSERT around each page's INSERT for this table.
                        bool keepIdentity = false;
                        var sqliteTableColumnsForNames = SqliteSqlHelper.GetColumnsOfTableFromSqliteDatabase(sqliteConnection, migrateTable);
                        var efTableColumnsForNames = dih.GetEntityFrameworkCodeFirstTableColumns(theoremDb, migrateTable);
                        // Only columns that exist both in the SQLite table and in the model are
                        // copied; SQLite-only columns are dropped. A table with no readable SQLite
                        // columns gets an empty list.
                        if (sqliteTableColumnsForNames != null) {
                            foreach (var column in sqliteTableColumnsForNames) {
                                if (efTableColumnsForNames.Select(b => b.Name).Contains(column.Name)) {
                                    var efColumn = efTableColumnsForNames.Where(b => b.Name == column.Name);
                                    var efColumnDefinition = efColumn.FirstOrDefault();

                                    // Integer primary keys keep their SQLite ids (identity insert on
                                    // where SQL Server generates them), so the foreign keys that point
                                    // at them still find their rows.
                                    if (efColumnDefinition?.IsPrimaryKey == true &&
                                        (efColumnDefinition.Type == typeof(Int16) ||
                                            efColumnDefinition.Type == typeof(Int32) ||
                                                efColumnDefinition.Type == typeof(Int64))) {
                                        keepIdentity = true;
                                    }
                                    migrateTableColumnNames.Add(column.Name);
                                }
                            }
                        }

                        //define specialDefaultValues.
                        var specialDefaultValues = new Dictionary<string, string>();
                        // Model columns missing from SQLite that are non-nullable get a literal
                        // constant instead. DateTime becomes '0001-01-01T00:00:00.000', numbers
                        // and booleans become 0, and text becomes ''. Integer primary keys and
                        // other type codes get no entry and are left out of the INSERT.
                        foreach (var column in efTableColumnsForNames) {
                            if (!migrateTableColumnNames.Contains(column.Name) && !column.IsNullable) { // We only want to set special "default" values here
                                if (column.IsPrimaryKey &&
                                    (column.Type == typeof(Int16) ||
                                        column.Type == typeof(Int32) ||
                                            column.Type == typeof(Int64))) {
                                    continue;
                                }
                                switch (Type.GetTypeCode(column.Type)) {
                                    case TypeCode.DateTime:
                                        specialDefaultValues.Add(column.Name, $@"'{default(DateTime):yyyy-MM-ddTHH:mm:ss.fff}'");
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
                                        specialDefaultValues.Add(column.Name, $@"0");
                                        break;
                                    case TypeCode.Char:
                                    case TypeCode.String:
                                        specialDefaultValues.Add(column.Name, @"''");
                                        break;
                                }
                            }
                        }

                        long rowCount = 0;
                        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long. A
                        // count of 0 gives zero pages, so an empty source table is cleared but
                        // nothing is inserted.
                        using (var sqliteCommand = new SQLiteCommand($"SELECT Count(*) FROM {migrateTable};", sqliteConnection)) {
                            var rowCountObj = sqliteCommand.ExecuteScalar();
                            if (rowCountObj != null) {
                                rowCount = (long) rowCountObj;
                            }
                        }
                        var pagesCount = (int) Math.Ceiling((double) rowCount / rowStep);

                        var insertTableQueryBase = new StringBuilder();
                        // A format string whose {0} (written {{0}} inside the interpolation) is
                        // filled with ON before the INSERT and OFF after it. The OBJECTPROPERTY
                        // test makes the SET run only if the SQL Server table really has an
                        // identity column. When keepIdentity is false, the string is empty and
                        // both AppendFormat calls add nothing.
                        var identityInsert = keepIdentity ? $"IF OBJECTPROPERTY(OBJECT_ID('{migrateTable}'), 'TableHasIdentity') = 1 SET IDENTITY_INSERT {migrateTable} {{0}};\r\n" : "";
                        insertTableQueryBase.AppendFormat(identityInsert, "ON");
                        insertTableQueryBase.AppendFormat($"INSERT INTO {migrateTable} (\r\n");
                        var insertTableColumnNames = new List<string>();
                        insertTableColumnNames.AddRange(migrateTableColumnNames);
                        // The default-value keys are sorted here and in the SELECT list below, so
                        // each inserted column name lines up with its constant from the SQLite
                        // query.
                        insertTableColumnNames.AddRange(specialDefaultValues.OrderBy(a => a.Key).Select(a => a.Key));
                        for (int i = 0, c = insertTableColumnNames.Count; i < c; i++) {
                            insertTableQueryBase.AppendFormat($"    {insertTableColumnNames[i]}");
                            if (i < c - 1) {
                                insertTableQueryBase.Append(",");
                            }

                            insertTableQueryBase.Append($"\r\n");
                        }
                        insertTableQueryBase.Append($")\r\n");

                        // Each page is one SQLite SELECT with LIMIT/OFFSET and one T-SQL
                        // statement: "INSERT ... VALUES" with a tuple per row read.
                        for (int i = 0; i < pagesCount; i++) {
                            // Dynamic building of SQL query
                            var insertTableQuery = new StringBuilder();
                            insertTableQuery.Append(insertTableQueryBase);

                            insertTableQuery.Append("VALUES");

                            var getDataQuery = new StringBuilder();
                            getDataQuery.Append($"SELECT\r\n");
                            var allMigrateTableColumnNames = new List<string>();
                            allMigrateTableColumnNames.AddRange(migrateTableColumnNames);
                            // The default constants become literal select expressions, so SQLite
                            // returns them as extra columns after the copied ones.
                            allMigrateTableColumnNames.AddRange(specialDefaultValues.OrderBy(a => a.Key).Select(a => a.Value));

                            for (int j = 0, c = allMigrateTableColumnNames.Count; j < c; j++) {
                                getDataQuery.AppendFormat($"    {allMigrateTableColumnNames[j]}");
                                if (j < c - 1) {
                                    getDataQuery.Append(",");
                                }

                                getDataQuery.Append($"\r\n");
                            }

                            getDataQuery.Append($"FROM {migrateTable}\r\n");

                            var tableColumns = efTableColumnsForNames;
                            // The GROUP BY uses the model's primary key columns, so SQLite returns
                            // one row per key value. A table with no key in the model gets no
                            // GROUP BY.
                            var primaryKeyColumns = tableColumns.Where(a => a.IsPrimaryKey).Select(a => a.Name).ToList();
                            if (primaryKeyColumns.Count > 0) {
                                getDataQuery.Append(
                                    $"GROUP BY {string.Join(@", ", primaryKeyColumns.ToArray())}\r\n");
                            }
                            getDataQuery.Append($"LIMIT {rowStep} OFFSET {i * rowStep};");

                            using (var command = new SQLiteCommand(getDataQuery.ToString(), sqliteConnection)) {
                                var reader = command.ExecuteReader();

                                while (reader.Read()) {
                                    // StepCount is the number of rows read so far, so every tuple
                                    // after the first is preceded by a comma.
                                    if (reader.StepCount > 1) {
                                        insertTableQuery.Append(",");
                                    }
                                    insertTableQuery.Append($"\r\n");
                                    insertTableQuery.Append($"    (");
                                    for (int j = 0; j < reader.VisibleFieldCount; j++) {
                                        // The reader returns DBNull.Value for SQL NULL, and the
                                        // DBNull branch turns that into NULL. Each other branch
                                        // chooses the literal from the runtime type of the value.
                                        var type = reader[j].GetType();
                                        if (type.IsAssignableFrom(typeof(string))) {
                                            // normal string
                                            string valueLiteral = "NULL";
                                            if (reader[j] != null) {
                                                // Quotes are doubled and the N prefix makes a
                                                // Unicode literal. Example: O'Brien becomes
                                                // N'O''Brien'.
                                                valueLiteral = $@"N'{reader.GetString(j).Replace("'", "''")}'";
                                            }
                                            insertTableQuery.AppendFormat("{0}", valueLiteral);
                                        }
                                        else if (type.IsAssignableFrom(typeof(DateTime))) {
                                            string ts = "NULL";
                                            if (reader[j] != null) {
                                                // Written in ISO form with milliseconds, so finer
                                                // fractions of a second are not carried over.
                                                ts = $@"'{reader.GetDateTime(j):yyyy-MM-ddTHH:mm:ss.fff}'";
                                            }
                                            insertTableQuery.AppendFormat("{0}", ts);
                                        }
                                        else if (type.IsAssignableFrom(typeof(bool))) {
                                            string ts = "0";
                                            if (reader[j] != null) {
                                                // Booleans become the bit literals 1 and 0.
                                                ts = $@"{((reader.GetBoolean(j)) ? "1" : "0")}";
                                            }
                                            insertTableQuery.AppendFormat("{0}", ts);
                                        }
                                        else if (type.IsAssignableFrom(typeof(DBNull))) {
                                            insertTableQuery.Append("NULL");
                                        }
                                        else {
                                            string valueLiteral = "NULL";
                                            if (reader[j] != null) {
                                                // Numbers and other values use the invariant culture's
                                                // ToString, so floating-point values always use a
                                                // point as decimal separator.
                                                valueLiteral = Convert.ToString(reader[j], CultureInfo.InvariantCulture);
                                            }

                                            insertTableQuery.AppendFormat("{0}", valueLiteral);
                                        }

                                        if (j < reader.VisibleFieldCount - 1) {
                                            insertTableQuery.Append(", ");
                                        }
                                    }
                                    insertTableQuery.Append(")");
                                }
                            }
                            // With keepIdentity, the statement is terminated and IDENTITY_INSERT
                            // is turned OFF. Without it, nothing is appended.
                            insertTableQuery.Append(keepIdentity ? ";\r\n" : "").AppendFormat(identityInsert, "OFF");

                            if (saveTsql && importSqlLog != null) {
                                // leaveOpen is true, so disposing the writer flushes this page to
                                // the shared log stream without closing it for the next page.
                                using (var sw = new StreamWriter(importSqlLog, Encoding.UTF8, 256, true)) {
                                    sw.WriteLine(insertTableQuery + "\r\n");
                                }
                            }

                            // A failing page is logged and counted, and the loop goes on with the
                            // next page and table. Failures from DELETE or the SQLite reads are
                            // not caught here and end the migration.
                            try {
                                var currentCommand = insertTableQuery.ToString();
                                // Migrate data from SQLite to MSSQL
                                var recordsInserted = theoremDb.Database.ExecuteSqlCommand(currentCommand);

                                // Example: the third page (i = 2) of a 250-row table inserting 50
                                // rows logs "Imported 50 rows (201 to 250 of 250)".
                                var importSuccessString = $@"Imported {recordsInserted} rows ({1 + i * rowStep} to {i * rowStep + recordsInserted} of {rowCount}) from SQLite table ""{migrateTable}""";
                                UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "ImportRowsOk", true, (int)LogSeverity.Info, userId, importSuccessString);
                                importRows += recordsInserted;
                            }
                            catch (Exception e) {
                                var importErrorString = ExceptionUtility.WriteExceptionToString(e, true);
                                UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "ImportRowsError", true, (int)LogSeverity.Info, userId, importErrorString);
                                importTasksFailed++;
                            }
                            importTasks++;
                        }

                        // Counts each processed table once, whether or not its pages succeeded.
                        importChunks++;
                    }

                    // The user is looked up by name, then by email, in the freshly imported
                    // tables. Only if both lookups fail is the captured user object created again
                    // and given its earlier roles. The results of Create's follow-up role
                    // assignment are not checked.
                    if (keepCurrentUser) {
                        // Begin by ensuring the current user is the same as the existing user
                        var existingUser = userManager.FindByName(currentUser.UserName);
                        if (existingUser == null) {
                            existingUser = userManager.FindByEmail(currentUser.Email);
                        }

                        // If we were unable to locate an existing user, add the current user to the database
                        if (existingUser == null && userManager.Create(currentUser).Succeeded) {
                            existingUser = currentUser;

                            // "currentUserRoles" recorded before migration (empty/invalidated when we deleted all tables)
                            userManager.AddToRoles(existingUser.Id, currentUserRoles);
                        }
                    }
                    sqliteConnection.Close();
                }
            }

            // Closed only after every table is written, because all pages share this one stream.
            if (saveTsql && importSqlLog != null) {
                importSqlLog.Close();
            }

            // Backup the imported sqlite database
            var sqliteBackupDir = Path.Combine(dataDir, "Database", "SqliteBackup");
            if (!Directory.Exists(sqliteBackupDir)) {
                Directory.CreateDirectory(sqliteBackupDir);
            }

            // CreateNew fails if this file already exists; the timestamp in its name makes that
            // unlikely.
            var repackageDatabaseFilepath = Path.Combine(sqliteBackupDir, $"DbPostMssqlMigrate_{timestamp_string}.db");

            var sqliteIsMoved = false;
            // The source is opened for reading while others may still read or write it. Lock then
            // blocks other processes from the whole range during the copy and the hashing.
            using (var source = new FileStream(sqliteDbFilepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                using (var dest = new FileStream(repackageDatabaseFilepath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                    source.Lock(0, long.MaxValue);
                    source.CopyTo(dest);
                    // Both streams are rewound after the copy so each hash covers the file from
                    // its first byte.
                    source.Position = 0;
                    dest.Position = 0;

                    var sourceSha256Hash = dih.CalculateSha256HashString(source);
                    var destinationSha256Hash = dih.CalculateSha256HashString(dest);
                    // The original is treated as moved only when the SHA-256 strings of the source
                    // and the copy match exactly.
                    sqliteIsMoved = String.Compare(sourceSha256Hash, destinationSha256Hash) == 0;
                    source.Unlock(0, long.MaxValue);
                    source.Close();
                }
            }

            // If the hashes differ, the original stays, the copy remains, and no move or copy
            // entry is logged.
            if (sqliteIsMoved) {
                // We've copied it successfully, so we can delete the original one
                try {
                    // If the delete throws, for example because the file is still in use, the copy
                    // is kept and logged as "CopySqliteDb" instead of "MoveSqliteDb".
                    File.Delete(sqliteDbFilepath);
                    var moveString = $@"Moved SQLite database from ""{sqliteDbFilepath}"" to ""{repackageDatabaseFilepath}""";
                    UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "MoveSqliteDb", true, (int)LogSeverity.Info, userId, moveString);
                }
                catch (Exception) {
                    var copyString = $@"Copied SQLite database from ""{sqliteDbFilepath}"" to ""{repackageDatabaseFilepath}""";
                    UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "CopySqliteDb", true, (int)LogSeverity.Info, userId, copyString);
                }
            }

            // The summary reports totals over all tables, including pages that failed, and is
            // logged even when some imports failed.
            var resultString = $"Migrated {importRows} rows from {importChunks} tables. Ran {importTasks} import queries of which {importTasksFailed} failed.";
            UsageLogHelper.AddUsageLogEntry("MigrateSqliteDatabase", "Result", true, (int)LogSeverity.Info, userId, resultString);

            return true;
        }
    }
}
