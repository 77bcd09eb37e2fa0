/*
 * Reads three default schedule settings and a default duration from the application settings
 * during page load and exposes them as public fields for the page markup. The schedule settings
 * are packed into a name-value collection under index-0 keys and parsed into a WeeklyScheduleTime.
 * When parsing yields a row, that row is written out as an object-literal string. The duration
 * replaces the built-in default only when it parses as a positive integer.
 */
using System;
using System.Linq;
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
using DraroTra.EFModels.MaterialPallet;
using DraroTra.EFModels.ScheduledReprocessing;
using System.Collections.Specialized;

namespace DraroTra.ARWebServer.Data
{
    public class FileReprocessingSchedules : System.Web.UI.Page
    {
        public string urlPrefix;

        /// <summary>
        /// Stays empty when the configured schedule settings do not parse into any row, so the
        /// markup then gets no default row.
        /// </summary>
        public string DefaultNewSubscriptionRow = "";

        public int DefaultDurationDays = 49;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The trailing slash is removed so markup can append paths that begin with a slash
            // without doubling it.
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');


            // All three keys end in _0 so the parser reads them as one row, and only the first
            // parsed row is kept.
            WeeklyScheduleTime defaultNewSubscriptionRow = WeeklyScheduleTime.ParseFromNvc(new NameValueCollection() {
                { "WeeklySchedule_Period_0", ConfigurationManager.AppSettings["FileReprocessingSchedule_DefaultSchedulePeriod"] },
                { "WeeklySchedule_Days_0", ConfigurationManager.AppSettings["FileReprocessingSchedule_DefaultScheduleDays"] },
                { "WeeklySchedule_Times_0", ConfigurationManager.AppSettings["FileReprocessingSchedule_DefaultScheduleTimes"] },
            }).FirstOrDefault();

            if (defaultNewSubscriptionRow != null)
            {
                // Period is written bare while Days and Times are wrapped in double quotes, all
                // inside one pair of braces.
                this.DefaultNewSubscriptionRow = "{" + string.Format(
                    "Period: {0}, Days: \"{1}\", Times: \"{2}\""
                    ,
                    defaultNewSubscriptionRow.Period,
                    defaultNewSubscriptionRow.Days,
                    defaultNewSubscriptionRow.Times
                ) + "}";
            }


            int durationDays = 0;
            // A missing, non-numeric, zero or negative setting keeps the default of 49; for
            // example "14" gives 14, while "0" or "abc" leaves 49.
            if (int.TryParse(ConfigurationManager.AppSettings["FileReprocessingSchedule_DefaultDurationDays"], out durationDays) && durationDays > 0)
            {
                DefaultDurationDays = durationDays;
            }
        }




    }
}
