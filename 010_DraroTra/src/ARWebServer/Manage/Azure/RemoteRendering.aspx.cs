/*
 * Prepares the remote rendering management page. Every visitor who reaches it gets session and
 * blob rights. The ARR-capable regions are rendered as both list items and select options, and the
 * web config is checked for ARR details, with any error text kept for display.
 */
using System;
using System.Text;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Azure
{
    public class RemoteRendering : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public string regionListItemMarkup = "";
        public string regionSelectOptionsMarkup = "";

        public bool canUseArr = false;
        public string cantUseArrError = null;

        public bool canCreateSession = false;
        public bool canEditSession = false;
        public bool canStopSession = false;

        public bool canDeleteBlob = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
            // No role is checked here; these flags are set to true unconditionally.
            canCreateSession = true;
            canEditSession = true;
            canStopSession = true;

            canDeleteBlob = true;

            var itemSb = new StringBuilder();
            var optionSb = new StringBuilder();
            // Keys are display names and values are the API region names. For example, an entry
            // with key "X" and value "y" produces <li>X</li> and <option value="y">X</option>.
            var regionDict = AzureRemoteRendererHelper.GetRegionsThatSupportArr();
            foreach (string regionName in regionDict.Keys)
            {
                string displayName = regionName;
                string apiName = regionDict[regionName];
                itemSb.AppendFormat("<li>{0}</li>", displayName);
                optionSb.AppendFormat("<option value=\"{1}\">{0}</option>", displayName, apiName);
            }//end iter regions
            // Both markup strings are emitted in the dictionary's key order.
            regionListItemMarkup = itemSb.ToString();
            regionSelectOptionsMarkup = optionSb.ToString();

            string error = null;
            canUseArr = AzureRemoteRendererHelper.DoesWebConfigContainArrDetails(ref error);
            cantUseArrError = error;
        }//end Page_Load
    }//end class
}//end namespace
