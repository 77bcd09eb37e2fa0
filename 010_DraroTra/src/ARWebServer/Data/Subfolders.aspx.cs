/*
 * Handles page load for the subfolders page. It records the application root path for the markup,
 * and it answers with status 404 when the EnableSubFolders setting is not true.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Configuration;

using Newtonsoft.Json;
using System.Data.SqlClient;
using static DraroTra.Logic.WebApiHelper;
using System.Web.UI.HtmlControls;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Main;
using DraroTra.EFModels.Organizations;
using CsvHelper;
using CsvHelper.Configuration;
using DraroTra.Logic;
using static DraroTra.Logic.WebApiHelper;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using DraroTra.Logic.AzureStorageFileHandling;
using Azure.Storage.Blobs;

namespace DraroTra.ARWebServer.Data
{
    public class Subfolders : System.Web.UI.Page
    {
        public string urlPrefix;


        protected void Page_Load(object sender, EventArgs e)
        {
            // The trailing slash is removed so markup can append paths starting with a slash.
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');


            bool enableSubFolders = false;
            // A missing or non-boolean setting leaves enableSubFolders false, which leads to the
            // 404 branch.
            bool.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);

            if (enableSubFolders == false)
            {
                Response.StatusCode = 404;
                return;
            }
        }




    }
}
