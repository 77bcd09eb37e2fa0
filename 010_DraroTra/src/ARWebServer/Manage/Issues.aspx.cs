/*
 * Shows the stored results of earlier TPM health checks as table rows and lets the user rerun all
 * the checks over a new socket connection.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using DraroTra.Logic;
using DraroTra.Logic.TpmSocket;

namespace DraroTra.ARWebServer.Manage
{
    public partial class Issues : System.Web.UI.Page
    {
        public string urlPrefix;
        /// <summary>
        /// Number of stored results, read by the markup. It stays 0 when the checks are not shown.
        /// </summary>
        public int IssueCount;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            // When the helper is null or files are processed on an external server, the table
            // stays empty and IssueCount stays 0.
            if (Global.ExternalFileProcessingHelper != null && !Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer)
            {
                var stats = Global.HealthAnalyser.GetResultsFromPreviousHealthChecks();
                this.IssueCount = stats.Count;

                foreach (var stat in stats)
                {
                    TableRow row = new TableRow();
                    row.Cells.Add(new TableCell() { Text = stat.Name });
                    row.Cells.Add(new TableCell() { Text = stat.Description });
                    row.Cells.Add(new TableCell() { Text = stat.Repercussions});
                    row.Cells.Add(new TableCell() { Text = stat.Resolution });
                    IssueTable.Rows.Add(row);
                }
            }
        }

        protected void CheckIssues_Click(object sender, EventArgs e)
        {
            if (!Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer)
            {
                using (var tpm = new SocketConnectionToTpm())
                {
                    // The using block disposes of the socket connection once the checks return.
                    Global.HealthAnalyser.RunAllTpmHealthChecks(tpm);
                }
                // Redirecting to the same URL makes a fresh GET, and its Page_Load reads the
                // results the checks have just stored.
                Response.Redirect(Request.RawUrl);
            }
        }
    }
}
