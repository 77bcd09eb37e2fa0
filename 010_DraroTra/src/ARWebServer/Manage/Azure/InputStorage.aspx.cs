/*
 * Works out what the Azure input storage page may offer. Upload and delete rights come from the
 * Admin or SubAdmin role but are withdrawn when the web config lacks storage details. Separate
 * flags, each with an error text, report whether ARR settings exist and whether SAS URLs can be
 * created. The storage account and input container names are copied from app settings for display.
 */
using System;
using System.Configuration;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Azure
{
    public class InputStorage : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public bool canUseArr = false;
        public string cantUseArrError = null;

        public bool canUseStorage = false;
        public string cantUseStorageError = null;
        public bool canCreateSasUrls = false;
        public bool canUploadBlob = false;
        public bool canDeleteBlob = false;

        public string storageAccountName = null;
        public string inputContainerName = null;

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
            inputContainerName = ConfigurationManager.AppSettings["RemoteRendererInputBlobContainerName"];


            string error = null;
            // The helper can write a message into error through ref; that message is exposed to
            // the markup as cantUseArrError.
            canUseArr = AzureRemoteRendererHelper.DoesWebConfigContainArrDetails(ref error);
            cantUseArrError = error;

            // The canCreate flag tells whether SAS URLs can be made.
            bool canCreate = false;
            // cantUseStorageError and canCreate are both filled through ref by the same call.
            canUseStorage = AzureRemoteRendererHelper.DoesWebConfigContainArrStorageDetails(ref cantUseStorageError, ref canCreate);
            // Storage availability overrides the role check, so even an Admin gets no upload or
            // delete rights without storage settings.
            if (!canUseStorage)
            {
                canUploadBlob = false;
                canDeleteBlob = false;
            }
            // SAS URL availability comes only from the helper and does not depend on role.
            canCreateSasUrls = canCreate;
        }//end Page_Load
    }//end class
}//end namespace
