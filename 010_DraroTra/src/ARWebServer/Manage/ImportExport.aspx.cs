/*
 * Admin page that exports the application's models to timestamped zip files in the ImportExport
 * folder under the configured DataDir, and imports them back from a chosen zip. Page_Load makes
 * sure the folder exists and fills the drop-down with the zip names found there. A command button
 * routes to the export or import helper. Both helpers open a fresh database context, pass it to
 * DataMigrationHelper and render the returned messages as an HTML list. Any exception is logged as
 * a major usage entry and its text shown on the page.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using DraroTra.EFContext.Application;

namespace DraroTra.ARWebServer.Manage
{
	public partial class ImportExport : System.Web.UI.Page
    {
        /// <summary>
        /// Client-relative application root with the trailing '/' removed, for building links.
        /// </summary>
        public string urlPrefix;

        protected Label exportTestText;
        protected DropDownList selectzipfile;
        protected Label importTestText;

        protected HtmlGenericControl ExceptionResponseDiv;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            // The folder is created on demand, so a fresh DataDir works without manual setup.
            string importexportDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ImportExport");
            if (!Directory.Exists(importexportDir))
            {
                Directory.CreateDirectory(importexportDir);
            }
            string[] filePaths = Directory.GetFiles(importexportDir, "*.zip", SearchOption.TopDirectoryOnly);

            // The drop-down is filled only on first load; on postback its items come back from
            // view state, so a zip created by an export appears only after a fresh page load.
            if (!IsPostBack)
            foreach (var filepath in filePaths)
			{
                selectzipfile.Items.Add(Path.GetFileName(filepath));
            }

        }
        protected void Test_Command(Object sender, CommandEventArgs e)
        {
            string cmdName = e.CommandName.ToLower();
            // The command argument is only a gate: when it is missing or empty, no command runs,
            // and otherwise only its lowercased value is logged.
            string cmdArg = (e.CommandArgument != null ? e.CommandArgument.ToString().ToLower() : "");
            if (!string.IsNullOrEmpty(cmdArg))
            {
                try
                {
                    // Names are compared after lowercasing, so "Export" and "EXPORT" both match;
                    // any other name does nothing.
                    switch (cmdName)
                    {
                        case "export":
                            TestExportModels();
                            break;
                        case "import":
                            TestImportModels();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The exception text is both logged against the current user and written to
                    // the page as plain text.
                    string exceptionText = DraroTra.Logic.ExceptionUtility.WriteExceptionToString(ex, true);
                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("ImportExport", cmdName + " " + cmdArg, true, 4 /*major*/, User.Identity.GetUserId(), exceptionText);
                    ExceptionResponseDiv.InnerText = exceptionText;
                }
            }
        }

        private void TestExportModels()
        {
            string importexportDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ImportExport");
            if (!Directory.Exists(importexportDir))
            {
                Directory.CreateDirectory(importexportDir);
            }
            // Ticks to seven decimal places and the UTC offset keep names unique; colons are
            // removed from the offset, for example "+02:00" becomes "+0200", so the name is a
            // valid file name.
            string zipfilename = Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":","") + ".zip";
            string zipfilepath = Path.Combine(importexportDir, zipfilename);

            Logic.DataMigrationHelper dataMigrationHelper = new Logic.DataMigrationHelper();
            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                List<string> operationResult = null;
                // The "Saved as" line is added only when the export reports success; the message
                // list is rendered either way.
                if (dataMigrationHelper.ExportModels(dbContext, zipfilepath, out operationResult)) {
                    operationResult.Add(string.Format("Saved as {0}", zipfilename));
                }
                exportTestText.Text = "<ul>" + string.Join("", operationResult.Select(a => "<li>" + a + "</li>")) + "</ul>";
            }
        }

        private void TestImportModels()
		{
            string importexportDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ImportExport");

            // The selected name is combined with the same ImportExport folder that the drop-down
            // was filled from.
            string selectedValue = selectzipfile.SelectedValue;
            string zipfilepath = Path.Combine(importexportDir, selectedValue);
            if (selectedValue == null) zipfilepath = null;

            Logic.DataMigrationHelper dataMigrationHelper = new Logic.DataMigrationHelper();
            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                if (zipfilepath != null)
                {
                    List<string> operationResult = null;
                    // The import's boolean result is not checked; only the messages it returns are
                    // shown.
                    dataMigrationHelper.ImportModels(dbContext, zipfilepath, out operationResult);
                    importTestText.Text = "<ul>" + string.Join("", operationResult.Select(a => "<li>" + a + "</li>")) + "</ul>";
                }
            }

        }
    }
}
