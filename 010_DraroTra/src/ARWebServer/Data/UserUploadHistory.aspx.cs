/*
 * Sets the history page's permission flags by role and prepares checkbox markup for additional
 * outputs. Admin and SubAdmin can manage conversions and, when AllowDownloadInputData is true,
 * download input files. CadFileUploader can manage only, and other users get neither. The page
 * also runs FileConversionHelper.DecideTpmProcess and looks up a default process id.
 */
using System;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using System.Text;

namespace DraroTra.ARWebServer.Data
{
    public partial class UserUploadHistory : System.Web.UI.Page
    {
        public string urlPrefix;
        public bool canDownloadInputFile;
        public string DefaultProcId;
        public bool canManage;

        protected void Page_Load(object sender, EventArgs e)
        {
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            this.canDownloadInputFile = false;
            this.canManage = false;
            // if admin then need checkbox to showall of all users conversions and ability to manage all conversions
            // if subadmin - also similar
            // otherwise only show own conversions - hide show all for users

            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                bool outResult = false;
                // A missing or non-boolean setting leaves outResult false, so input downloads stay
                // off.
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["AllowDownloadInputData"], out outResult);
                if (outResult)
                {
                    this.canDownloadInputFile = true;
                }

                this.canManage = true;
            }
            else if (User.IsInRole("CadFileUploader"))
            {
                this.canManage = true;
            }

            FileConversionHelper.DecideTpmProcess();
            StringBuilder builder = new StringBuilder();
            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                // Null when no process name starts with 'Default'; no fallback to another process
                // is made here.
                this.DefaultProcId = db.TpmProcesses.Where(a => a.Name.StartsWith("Default")).Select(a => a.Id).FirstOrDefault();
            }

            this.additionalOutputsCheckboxMarkup = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkup("AdditionalOutput");
            // The separate 'AdditionalOutputPrev' name keeps this second checkbox set apart from
            // the first.
            this.prevAdditionalOutputsCheckboxMarkup = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkup("AdditionalOutputPrev", true);
            string parentMarkup_dontUse = "#outputSelectDiv";
            // The script is generated for the '#outputSelectDiv' selector.
            this.additionalOutputsCheckboxMarkupScript = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkupScript(parentMarkup_dontUse);
        }

        public string additionalOutputsCheckboxMarkup = "";
        public string prevAdditionalOutputsCheckboxMarkup = "";
        public string additionalOutputsCheckboxMarkupScript = "";
    }
}
