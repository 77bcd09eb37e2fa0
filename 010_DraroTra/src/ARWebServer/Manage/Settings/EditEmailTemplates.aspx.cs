/*
 * Code-behind for the email template editor; it only supplies the root URL, and MainAccordionDiv
 * is a markup panel this code does not fill.
 */
using System;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.ServerSettings;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Settings
{
    public class EditEmailTemplates : System.Web.UI.Page
    {
        public string urlPrefix = null;

        /// <summary>
        /// Panel declared in the markup and bound by ASP.NET.
        /// </summary>
        protected System.Web.UI.WebControls.Panel MainAccordionDiv;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }//end Page_Load

    }//end class
}//end namespace
