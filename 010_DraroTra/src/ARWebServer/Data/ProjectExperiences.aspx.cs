/*
 * Prepares the values an Experiences page for one project renders: role-based edit and download
 * flags, the experience type dropdown options, predefined property JSON, and a project dropdown
 * whose entry matching the ProjectId query value is preselected. Page_Load fills every public
 * field on each request. It opens one database context for both the folder list and the project
 * name lookup, then builds the page title from that name.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.ClusterCache;
using DraroTra.EFModels.ExperienceModels;
using DraroTra.EFModels.ExperienceTracking;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.LibraryImport;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Data
{
    public class ProjectExperiences : System.Web.UI.Page
    {
        public string urlPrefix;

        public bool canEditDelete;
        public bool canDownload;
        public bool canDownloadAs;
        public string ExperienceTypeChoicesHtml;
        public string predefinedPropertyJson;

        public string projectId;
        public string projectName;

        public string projectSelectOptionsMarkup;

        protected void Page_Load(object sender, EventArgs e)
        {
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            this.projectId = null;
            this.projectName = null;

            this.projectSelectOptionsMarkup = null;
            // Editing, deleting and plain download are limited to Admin and SubAdmin, while
            // canDownloadAs is granted to every user of the page.
            this.canEditDelete = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
            this.canDownload = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
            this.canDownloadAs = true;

            this.ExperienceTypeChoicesHtml = MakeHtmlTypeChoiceMarkup();
            // Only LibraryUploader users get GetJson with no arguments; everyone else passes a
            // one-element array naming BinContent.
            if (User.IsInRole("LibraryUploader"))
            {
                this.predefinedPropertyJson = PredefinedProperties.GetJson();
            }
            else
            {
                this.predefinedPropertyJson = PredefinedProperties.GetJson(new string[] { "BinContent" });
            }


            // Read before the option markup is built, because each option's selected marker
            // compares against it; with no ProjectId value FirstOrDefault yields null and no
            // option is preselected.
            this.projectId = WebApiHelper.GetValuesFromNvc(this.Request.QueryString, "ProjectId").FirstOrDefault();



            StringBuilder sb = new StringBuilder();
            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                Folder[] projectFolders = null;
                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                {
                    projectFolders = FolderHelper.GetAllProjectFolders(db, User.Identity.GetUserId());
                }
                else
                {
                    projectFolders = FolderHelper.GetProjectFoldersForUser(db, User.Identity.GetUserId(), FolderHelper.FolderPermissionLevel.Read);
                }

                foreach (Folder prj in projectFolders)
                {
                    // The third format argument is either " selected" or null, which String.Format
                    // renders as empty; e.g. projectId "42" and a folder with Id "42" give <option
                    // value='42' selected>Name</option>.
                    sb.AppendFormat("<option value='{0}'{2}>{1}</option>", HttpUtility.HtmlEncode(prj.Id), HttpUtility.HtmlEncode(prj.Name), (this.projectId != null && this.projectId == prj.Id) ? " selected" : null);
                }

                this.projectSelectOptionsMarkup = sb.ToString();


                // Looks the name up by Id across all folders; with no match or a null projectId
                // the name stays null and the title reads Project '' Experiences.
                this.projectName = db.Folders
                    .Where(a => (a.Id == this.projectId))
                    .Select(a => a.Name).FirstOrDefault();
            }

            this.Page.Title = String.Format("Project '{0}' Experiences", HttpUtility.HtmlEncode(this.projectName));
        }

        /// <summary>
        /// Builds the experience type options: a leading "--- Not Specified ---" entry with an
        /// empty value, then one option per expected type name whose value has its spaces removed,
        /// so a name "A B" gets value 'AB' and label "A B".
        /// </summary>
        private string MakeHtmlTypeChoiceMarkup()
        {
            string[] typelist = ExperienceDataHelper.GetExpectedExperienceTypeNames();
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<option value='{1}'>{0}</option>", "--- Not Specified ---", "");
            foreach (string name in typelist)
            {
                sb.AppendFormat("<option value='{1}'>{0}</option>", name, name.Replace(" ", ""));
            }
            return sb.ToString();
        }
    }
}
