/*
 * Sets the scenes page's capability flags from the user's roles and two appSettings values. Admins
 * and SubAdmins can upload, download and edit or delete. CadFileUploader users can only upload,
 * and all other users, signed in or not, get none of these. Visualising requires both a signed-in
 * user and the RemoteRendererAvailable setting.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace DraroTra.ARWebServer.Data
{
    public partial class Scenes : System.Web.UI.Page
    {
        #region Protected Members
        public string urlPrefix;

        public bool canVisualize;
        public bool canUpload;
        public bool canDownload;
        public bool canDownloadAs;
        public bool showViewMetadata;
        public bool canEditDelete;
        #endregion

        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            canVisualize = false;
            canUpload = false;
            canDownload = false;
            // Download-as is on for every user; no branch below changes it.
            canDownloadAs = true;
            canEditDelete = false;
            showViewMetadata = false;

            // Branches are checked in order, so an admin who is also a CAD file uploader keeps the
            // admin grants.
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                canUpload = true;
                canDownload = true;
                canEditDelete = true;
            }
            else if (User.IsInRole("CadFileUploader"))
            {
                canUpload = true;
                canDownload = false;
                canEditDelete = false;
            }
            else
            {
                canUpload = false;
                canDownload = false;
                canEditDelete = false;
            }

            var remoteRendererAvailable = false;
            bool.TryParse(ConfigurationManager.AppSettings["RemoteRendererAvailable"], out remoteRendererAvailable);

            if (User.Identity.IsAuthenticated && remoteRendererAvailable)
            {
                canVisualize = true;
            }

            // Unlike the visualise flag, the metadata view follows the setting for anonymous users
            // too; a missing or malformed value leaves it false.
            bool.TryParse(ConfigurationManager.AppSettings["ModelPageViewMetadata"], out showViewMetadata);
        }

        #endregion

    }
}
