/*
 * Fills the fields and HTML blocks of a page that reports application start-up progress and, where
 * possible, hints for resolving failed steps. Page_Load lists every start-up step from Global with
 * its status. Only when Global has no not-ready text does it add help for a failed data directory
 * step and for whichever database step failed, using the DefaultConnection string and the last
 * connection error. Admin users also get a second not-ready text for ErrorResolveLink, and the
 * build date and version are formatted for display. All state is read from Global and
 * configuration on each load.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using System.Web.UI;

namespace DraroTra.Error
{
    public partial class StartupError : System.Web.UI.Page
    {
        public string urlPrefix;

        /// <summary>
        /// Holds the not-ready text from Global, or an empty string when Global has none; blank
        /// text is what enables the resolution hints below.
        /// </summary>
        public string AppError;
        public string ErrorResolveLink;

        public string BuildDate;

        public string BuildVersion;


        protected void Page_Load(object sender, EventArgs e)
        {
            // The application root URL with any trailing '/' removed, so markup can append "/path"
            // without doubling the slash.
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            AppError = Global.ApplicationNotReadyText ?? "";

            StringBuilder startStepHtml = new StringBuilder();

            startStepHtml.Append("<ul>");
            // Every StartupSteps value except None gets one list item. Completed takes priority
            // over Failed, so a step flagged as both shows Completed, and a step flagged as
            // neither shows Pending. The status also forms the item's class, for example
            // 'StepFailed'.
            foreach (Global.StartupSteps curStep in Enum.GetValues(typeof(Global.StartupSteps)).Cast<Global.StartupSteps>())
            {
                if (curStep == Global.StartupSteps.None)
                {
                    continue;
                }

                bool completed = Global.HasCompletedStep(curStep);
                bool failed = Global.HasFailedStep(curStep);

                string stepStatus = completed ? "Completed" : (failed ? "Failed" : "Pending");

                startStepHtml.AppendFormat("<li class='Step{1}'>{0}, <span>{1}</span></li>", curStep.ToString(), stepStatus);
            }
            startStepHtml.Append("</ul>");

            StartupDisplayDiv.InnerHtml = startStepHtml.ToString();

            //=================

            if (string.IsNullOrWhiteSpace(AppError))
            {
                StringBuilder errorResolveHtml = new StringBuilder();


                // The data directory help shows the configured DataDir value and the Windows
                // identity the process runs as, because the folder permissions that matter belong
                // to that account.
                if (Global.HasFailedStep(Global.StartupSteps.AccessDataDir))
                {
                    string currentUser = WindowsIdentity.GetCurrent().Name.ToString();
                    string interpretedDataDir = ConfigurationManager.AppSettings["DataDir"];

                    string dataDirectoryHelperText = string.Format("Please check that the data directory exists and that the application is running as a user with read and write permissions for it.\r\nData Directory: {0}\r\nRunning as:     {1}\r\nLocal and built-in accounts are unlikely to have permissions on network drives. You may need to change the IIS app pool identity of this web application to a user with permission.", interpretedDataDir, currentUser);


                    errorResolveHtml.AppendFormat("<h4>Failed to access data directory</h4>");

                    string escapedBlock = dataDirectoryHelperText;

                    errorResolveHtml.AppendFormat("<pre style='white-space: pre-wrap; min-height: 100px; max-height: 300px; overflow-wrap: break-word; word-break:normal;'>{0}</pre>", escapedBlock);
                }



                // Both flags are read up front, but only one database block is shown: a failed
                // AccessDatabase step takes precedence over a failed read/write test.
                bool accessDbFailed = Global.HasFailedStep(Global.StartupSteps.AccessDatabase);
                bool readWriteDbFailed = Global.HasFailedStep(Global.StartupSteps.TestReadWriteToDatabase);
                if (accessDbFailed)
                {
                    System.Configuration.ConnectionStringSettings connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"];

                    string dbTypeName = connectionString.ProviderName;
                    // Provider names are compared ignoring case. Known ones get a readable label,
                    // and any other provider name is shown as given.
                    if (string.Compare(connectionString.ProviderName, "System.Data.SqlClient", true) == 0)
                    {
                        dbTypeName = "Microsoft SQL Server";
                    }
                    else if (string.Compare(connectionString.ProviderName, "System.Data.SQLite", true) == 0)
                    {
                        dbTypeName = "SQLite";
                    }

                    string interpretedDbSource = null;
                    // Only a value followed by ';' is captured. So "Data Source=srv;Initial
                    // Catalog=app;" yields srv and app, while a final key without ';' leaves the
                    // value null, which prints as empty.
                    Regex dataSourceRegex = new Regex(@"Data Source\s*=\s*([^;]+);", RegexOptions.IgnoreCase);
                    Match dataSourceMatch = dataSourceRegex.Match(connectionString.ConnectionString);
                    if (dataSourceMatch.Success)
                    {
                        interpretedDbSource = dataSourceMatch.Groups[1].Value;
                    }

                    string interpretedCatalog = null;
                    Regex catalogRegex = new Regex(@"Initial Catalog\s*=\s*([^;]+);", RegexOptions.IgnoreCase);
                    Match catalogMatch = catalogRegex.Match(connectionString.ConnectionString);
                    if (catalogMatch.Success)
                    {
                        interpretedCatalog = catalogMatch.Groups[1].Value;
                    }

                    // The last connection error is passed as a format argument, so any
                    // braces in it are shown as given.
                    string errorDetails = string.Format("{0}\r\nDatabase Type: {1}\r\nData Source:   {2}\r\n", Global.DatabaseConnectionHelper.LastConnectionError, dbTypeName, interpretedDbSource);
                    // The catalog line is added only when a catalog value was found.
                    if (!string.IsNullOrWhiteSpace(interpretedCatalog))
                    {
                        errorDetails += string.Format("Initial Catalog: {0}\r\n", interpretedCatalog);
                    }

                    errorResolveHtml.AppendFormat("<h4>Failed to connect to database</h4>");

                    errorResolveHtml.AppendFormat("<p>Please review the connection info below.</p>");

                    errorResolveHtml.AppendFormat("<pre style='white-space: pre-wrap; min-height: 100px; max-height: 300px; overflow-wrap: break-word; word-break:normal;'>{0}</pre>", errorDetails);
                }
                else if (readWriteDbFailed)
                {
                    // The read/write block repeats the same connection parsing and adds a
                    // permission hint chosen by the mapped database label.
                    System.Configuration.ConnectionStringSettings connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"];

                    string dbTypeName = connectionString.ProviderName;
                    if (string.Compare(connectionString.ProviderName, "System.Data.SqlClient", true) == 0)
                    {
                        dbTypeName = "Microsoft SQL Server";
                    }
                    else if (string.Compare(connectionString.ProviderName, "System.Data.SQLite", true) == 0)
                    {
                        dbTypeName = "SQLite";
                    }

                    string interpretedDbSource = null;
                    Regex dataSourceRegex = new Regex(@"Data Source\s*=\s*([^;]+);", RegexOptions.IgnoreCase);
                    Match dataSourceMatch = dataSourceRegex.Match(connectionString.ConnectionString);
                    if (dataSourceMatch.Success)
                    {
                        interpretedDbSource = dataSourceMatch.Groups[1].Value;
                    }

                    string interpretedCatalog = null;
                    Regex catalogRegex = new Regex(@"Initial Catalog\s*=\s*([^;]+);", RegexOptions.IgnoreCase);
                    Match catalogMatch = catalogRegex.Match(connectionString.ConnectionString);
                    if (catalogMatch.Success)
                    {
                        interpretedCatalog = catalogMatch.Groups[1].Value;
                    }

                    string errorDetails = string.Format("{0}\r\nDatabase Type: {1}\r\nData Source:   {2}\r\n", Global.DatabaseConnectionHelper.LastConnectionError, dbTypeName, interpretedDbSource);
                    if (!string.IsNullOrWhiteSpace(interpretedCatalog))
                    {
                        errorDetails += string.Format("Initial Catalog: {0}\r\n", interpretedCatalog);
                    }

                    string accessDenied = "";

                    // This comparison uses the labels assigned above, so an unrecognised provider
                    // leaves the hint paragraph empty.
                    if (dbTypeName == "Microsoft SQL Server")
                    {
                        accessDenied = "Please check if the user that this web application is running as (or SQL user if credentials rather than integrated) has suffienct permissions on the database instance.";
                    }
                    else if (dbTypeName == "SQLite")
                    {
                        accessDenied = "Please check if the user that this web application is running as has sufficient permissions on the database file.";
                    }

                    errorResolveHtml.AppendFormat("<h4>Failed to read/write to database</h4>");

                    errorResolveHtml.AppendFormat("<p>{0}</p>", accessDenied);

                    errorResolveHtml.AppendFormat("<pre style='white-space: pre-wrap; min-height: 100px; max-height: 300px; overflow-wrap: break-word; word-break:normal;'>{0}</pre>", errorDetails);
                }

                // Assigned only when there was no not-ready text; otherwise the div keeps its
                // markup content.
                ErrorResolveDisplayDiv.InnerHtml = errorResolveHtml.ToString();
            }

            // =================

            if (User.IsInRole("Admin"))
            {
                // Only users in the Admin role get the second not-ready text; for everyone else
                // the field stays null.
                ErrorResolveLink = Global.ApplicationNotReadyText2 ?? "";
            }




            // The 'R' pattern writes an RFC 1123 string labelled GMT without converting the value,
            // so it relies on BuildDateUtc already holding UTC.
            BuildDate = Global.BuildDateUtc.ToString("R");
            BuildVersion = Global.BuildVersion.ToString();
        }
    }
}
