/*
 * Prepares the upload history page. Admin and SubAdmin users get canManage, plus input-file
 * download when AllowDownloadInputData parses as true. The default TPM process is then decided and
 * its id looked up. Finally, checkbox markup for current and previous additional outputs is
 * generated together with the script for them.
 */
using System;
using System.Configuration;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage
{
    public class UploadHistory : System.Web.UI.Page
    {
        public string urlPrefix = null;
        public bool canDownloadInputFile = false;
        public bool canManage = false;

        public string additionalOutputsCheckboxMarkup = "";
        public string prevAdditionalOutputsCheckboxMarkup = "";
        public string additionalOutputsCheckboxMarkupScript = "";

        public string DefaultProcId = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
                        canDownloadInputFile = false;
            canManage = false;
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                bool b = false;
                // A missing or invalid setting leaves b false, so input downloads stay off even
                // for admins.
                Boolean.TryParse(ConfigurationManager.AppSettings["AllowDownloadInputData"], out b);
                if (b) 
                { 
                    canDownloadInputFile = true; 
                }
                canManage = true;
            }

            //try and set up the best defaults
            FileConversionHelper.DecideTpmProcess();

            // Runs after DecideTpmProcess so the query sees what it set up. DefaultProcId is the
            // id of the first process whose name starts with "Default", or null when none exists.
            using (var dbContext = new ApplicationDbContext())
            {
                DefaultProcId =
                (from proc in dbContext.TpmProcesses
                where proc.Name.StartsWith("Default")
                select proc.Id)
                .FirstOrDefault();
            } //end using DB context

            // The two sets use different name prefixes so their checkboxes do not clash; the
            // second is generated with the flag set to true.
            additionalOutputsCheckboxMarkup = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkup("AdditionalOutput",false);
            prevAdditionalOutputsCheckboxMarkup = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkup("AdditionalOutputPrev", true);

            // An id selector for the element the generated script is built against.
            string parent = "#outputSelectDiv";
            additionalOutputsCheckboxMarkupScript = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkupScript(parent);
        }
    }//end class
}//end namespace
