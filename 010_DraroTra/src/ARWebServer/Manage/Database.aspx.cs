/*
 * Web Forms page that checks the live database schema against the EF models and lets an admin
 * apply update scripts. Page_Load answers 404 unless AllowManageDatabase is true. Otherwise it
 * reads the DefaultConnection provider to fill either the SQLite folders or the MSSQL folders and
 * server details, runs both validators of the DatabaseIntegrityHelper, and renders their issue
 * lists into labels. The update button relies on Page_Load having run on the same postback,
 * because it reuses the helper and isAzureSql. It runs the update, records a clean validation
 * globally, re-renders both lists, rechecks the connection and re-executes the same URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage
{
    public partial class Database : System.Web.UI.Page
    {
        public string urlPrefix;
        /// <summary>
        /// Created anew in each Page_Load. The update click handler can use this instance because
        /// Web Forms runs Page_Load before postback event handlers.
        /// </summary>
        DatabaseIntegrityHelper dih;

        /// <summary>
        /// Backup and update-script folders under DataDir, set only when the provider is SQLite and
        /// left null otherwise.
        /// </summary>
        public string SqliteBackupDir;
        public string SqliteUpdateDir;


        public bool isSqliteDb;

        /// <summary>
        /// Set only in the MSSQL branch: the backup folder on the SQL server from
        /// BackupLocationOnMssqlServer, or (NotSet) when that key is missing, then the local backup
        /// and update-script folders under DataDir.
        /// </summary>
        public string blmssql;
        public string bldd;
        public string usl;

        /// <summary>
        /// Read by the update click to decide whether the backup may be skipped.
        /// </summary>
        public bool isAzureSql;

        public string mssqlServerName;
        public string mssqlDatabaseName;

        //------------------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            bool AllowManageDatabase = false;
            // TryParse fails on a missing or non-boolean value, so the page is served only when
            // the setting parses to true; a missing key, for example, gives 404.
            if (!bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["AllowManageDatabase"], out AllowManageDatabase)
                || (!AllowManageDatabase))
            {
                Response.ClearContent();
                Response.StatusCode = 404;
                // Response.End stops the request here, so neither the validation below nor a
                // postback's click handler runs.
                Response.End();
                return;
            }

            // only show this functionality if the schema is to be shown
            bool showdbschema = false;
            // A missing or unparsable ShowDatabaseSchema leaves this false, which skips the schema
            // comparison at the end of Page_Load.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["ShowDatabaseSchema"], out showdbschema);

            string appdata = System.Configuration.ConfigurationManager.AppSettings["DataDir"];

            dih = new DatabaseIntegrityHelper();
            // ------------------------

            var cs = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"];

            string providerName = cs.ProviderName;

            // The match is exact and case-sensitive, so any other provider name is treated as
            // MSSQL.
            if (providerName == "System.Data.SQLite")
            {
                isSqliteDb = true;
                SqliteBackupDir = System.IO.Path.Combine(appdata, "Database", "SqliteBackup");
                SqliteUpdateDir = System.IO.Path.Combine(appdata, "Database", "SqliteUpdateScripts");
            }
            else
            {
                isSqliteDb = false;
                blmssql = System.Configuration.ConfigurationManager.AppSettings["BackupLocationOnMssqlServer"] ?? "(NotSet)";
                bldd = System.IO.Path.Combine(appdata, "Database", "MssqlBackup");
                usl = System.IO.Path.Combine(appdata, "Database", "MssqlUpdateScripts");

                /// Connection string for MS SQL server

                var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"];

                /// Parse the address from the connection string
                string serverName = null;
                // The pattern accepts the Data Source or Server keyword, with or without a trailing
                // semicolon.
                System.Text.RegularExpressions.Regex rgexDs = new System.Text.RegularExpressions.Regex("\\b(?:Data Source|Server)\\s*=\\s*([^;]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // For Data Source=srv.database.windows.net;Initial Catalog=App; the capture is
                // srv.database.windows.net, because it stops at the first semicolon.
                var matchDs = rgexDs.Match(connectionString.ConnectionString);
                if (matchDs.Success)
                {
                    serverName = matchDs.Groups[1].Value;
                }

                /// Parse the DB Name from the connection string
                string databaseName = null;
                // Unlike the server pattern, this one needs a semicolon after the name and no
                // spaces around the equals sign; without a match, databaseName stays null.
                System.Text.RegularExpressions.Regex rgexIc = new System.Text.RegularExpressions.Regex("Initial Catalog=([^;]+);", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var matchIc = rgexIc.Match(connectionString.ConnectionString);
                if (matchIc.Success)
                {
                    databaseName = matchIc.Groups[1].Value;
                }

                // Azure is detected only by the host suffix, compared without regard to case, and
                // a null server name gives false.
                isAzureSql = serverName != null && serverName.EndsWith(".database.windows.net", StringComparison.InvariantCultureIgnoreCase);
                mssqlServerName = serverName;
                mssqlDatabaseName = databaseName;
            }

            var issues1 = new List<string>();
            var issues2 = new List<string>();

            using (var db = new DraroTra.EFContext.Application.ApplicationDbContext())
            {
                // Each validator appends its findings to its own list. The boolean result of the
                // first one is not used here.
                dih.ValidateDatabaseAgainstModels(db, providerName, ref issues1);
                dih.ValidateDatabaseAgainstModels2(db, providerName, ref issues2);
            }

            ListToHtmlUnorderedList(Issues1, issues1);
            ListToHtmlUnorderedList(Issues2, issues2);

            // ListToHtmlUnorderedList leaves a bare <ul></ul> for an empty list, so that markup is
            // replaced here with a No Issues Found line.
            if (issues1.Count == 0)
            {
                Issues1.Text = "<ul><li>No Issues Found</li></ul>";
            }
            if (issues2.Count == 0)
            {
                Issues2.Text = "<ul><li>No Issues Found</li></ul>";
            }

            if (showdbschema)
            {
                // The comparison markup fills this label only when ShowDatabaseSchema is true.
                CompareTableSql.Text = dih.CreateHtmlMarkupToCompareSqlTableDefinitionsFromDatabaseToExpectedByEf(providerName);
            }
        }
        /// <summary>
        /// Wraps each string in li tags without changing it and sets the result on the label. An
        /// empty list produces just &lt;ul&gt;&lt;/ul&gt;.
        /// </summary>
        private void ListToHtmlUnorderedList(Label label, List<string> list)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<ul>");
            foreach (var item in list)
            {
                sb.AppendFormat("<li>{0}</li>", item);
            }
            sb.Append("</ul>");
            label.Text = sb.ToString();
        }

        protected void UpdateDatabaseBtn_Click(object sender, EventArgs e)
        {
            // A backup runs before the update unless the server is Azure SQL and the confirm
            // checkbox is ticked. Both conditions are needed, so on a non-Azure server the
            // checkbox has no effect.
            bool malakeBackupFirst = true;
            if (this.isAzureSql && ConfirmAzureBackup_CB.Checked)
            {
                malakeBackupFirst = false;
            }

            using (var db = new DraroTra.EFContext.Application.ApplicationDbContext())
            {
                string socketResp = null;
                var cs = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"];
                // The helper fills socketResp with text to show the user, and it may stay null.
                var success = dih.AttemptToUpdateDatabase(db, cs.ProviderName, malakeBackupFirst, ref socketResp);

                List<string> issues = new List<string>();

                // The global ok flag is set only when validation returns true and the issue list
                // is empty; otherwise it is left unchanged.
                if ((dih.ValidateDatabaseAgainstModels(db, cs.ProviderName, ref issues)) && (issues.Count == 0))
                {
                    Global.SetValidateOk();
                }

                if (!success)
                {
                    // failure
                    MssqlUpdateAlertDiv.Visible = true;

                    if (socketResp != null)
                    {
                        // Only CRLF pairs become <br/>, so the multi-line message keeps its breaks
                        // in HTML, while a bare newline stays as it is.
                        MssqlUpdateAlertText.Text = socketResp.Replace("\r\n", "<br/>");
                    }
                    else
                    {
                        MssqlUpdateSuccessText.Text = "";
                    }

                    MssqlUpdateSuccessDiv.Visible = false;
                }
                else
                {
                    MssqlUpdateSuccessDiv.Visible = true;

                    if (socketResp != null)
                    {
                        MssqlUpdateSuccessText.Text = socketResp.Replace("\r\n", "<br/>");
                    }
                    else
                    {
                        MssqlUpdateSuccessText.Text = "";
                    }

                    MssqlUpdateAlertDiv.Visible = false;
                }




                // Validation is repeated after the update so the lists show the updated schema
                // rather than the one Page_Load saw.
                var issues1 = new List<string>();
                var issues2 = new List<string>();

                dih.ValidateDatabaseAgainstModels(db, cs.ProviderName, ref issues1);
                dih.ValidateDatabaseAgainstModels2(db, cs.ProviderName ,ref issues2);

                ListToHtmlUnorderedList(Issues1, issues1);
                ListToHtmlUnorderedList(Issues2, issues2);

                if (issues1.Count == 0)
                {
                    Issues1.Text = "<ul><li>No Issues Found</li></ul>";
                }
                if (issues2.Count == 0)
                {
                    Issues2.Text = "<ul><li>No Issues Found</li></ul>";
                }
            }
            // The connection is rechecked after the update. TransferRequest then re-executes the
            // same URL, so Page_Load runs again against the updated database.
            Global.DatabaseConnectionHelper.CheckConnection();
            Server.TransferRequest(Request.RawUrl);
        }
    }
}
