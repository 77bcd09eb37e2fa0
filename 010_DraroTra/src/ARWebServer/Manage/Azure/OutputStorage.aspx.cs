/*
 * Works out the Azure output storage page's rights. Admin or SubAdmin gets upload and delete
 * rights, but only while the web config holds storage details. The account and output container
 * names are read from app settings.
 */
using System;
using System.Configuration;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Azure
{
    public class OutputStorage : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public bool canUseStorage = false;
        public string cantUseStorageError = null;
        public bool canCreateSasUrls = false;
        public bool canUploadBlob = false;
        public bool canDeleteBlob = false;

        public string storageAccountName = null;
        public string outputContainerName = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');


            canUploadBlob = false;
            canDeleteBlob = false;
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                canUploadBlob = true;
                canDeleteBlob = true;
            }

            storageAccountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            outputContainerName = ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"];

            bool canCreate = false;
            canUseStorage = AzureRemoteRendererHelper.DoesWebConfigContainArrStorageDetails(ref cantUseStorageError, ref canCreate);
            
            // A missing storage configuration cancels the role-based rights, so the markup can
            // rely on canUploadBlob implying canUseStorage.
            if (!canUseStorage)
            {
                canUploadBlob = false;
                canDeleteBlob = false;
            }
            // Reported independently of role, straight from the helper's ref output.
            canCreateSasUrls = canCreate;
        }//end Page_Load
    }//end class
}//end namespace
