/*
 * Tells the SAS URL page whether storage details exist in the web config and whether SAS URLs can
 * be created. The helper's error text goes straight into cantUseStorageError by ref, and no role
 * check is made.
 */
using System;
using DraroTra.EFModels.ServerSettings;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Azure
{
    public class ModelSasUrls : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public bool canUseStorage = false;
        public string cantUseStorageError = null;
        public bool canCreateSasUrls = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            bool canCreate = false;
            canUseStorage = AzureRemoteRendererHelper.DoesWebConfigContainArrStorageDetails(ref cantUseStorageError, ref canCreate);
            canCreateSasUrls = canCreate;
        }//end Page_Load
    }//end class
}//end namespace
