/*
 * Web Forms admin page for data retention rules and for controlling a Windows service. On load it
 * reads eight retention settings through DataRetentionManager and turns each one into radio-button
 * states ("Checked" or null) plus a day count, held in public fields. It then looks for the
 * service under two possible names, shows its status and run-as account, and disables the command
 * buttons that don't fit that status. Saving rebuilds all eight settings from the posted form,
 * writes them and redirects to the same URL. Service commands act on the name that the load step
 * found, then redirect the same way.
 */
using System;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DraroTra.Logic;

namespace ExperienceServer.ARWebServer.Manage
{
    public class DataRetention : System.Web.UI.Page
    {
        /// <summary>
        /// App root as a URL relative to this page, with its trailing slash trimmed so that paths
        /// starting with "/" can be appended to it.
        /// </summary>
        public string urlPrefix;
        /// <summary>
        /// Name of the service Page_Load found, or the second name tried when neither exists;
        /// WinService_Command acts on this name.
        /// </summary>
        public string tvpServiceString;

        /// <summary>
        /// Each rule gets four fields: suffixes 0, 1 and 2 hold "Checked" or null for delete now,
        /// keep for a number of days, and keep; suffix d holds the day count as text.
        /// </summary>
        public string unp0;
        public string unp1;
        public string unp2;
        public string unpd;
        public string upf0;
        public string upf1;
        public string upf2;
        public string upfd;
        public string ups0;
        public string ups1;
        public string ups2;
        public string upsd;
        public string pi0;
        public string pi1;
        public string pi2;
        public string pid;
        public string plf0;
        public string plf1;
        public string plf2;
        public string plfd;
        public string pls0;
        public string pls1;
        public string pls2;
        public string plsd;
        public string me0;
        public string me1;
        public string me2;
        public string med;
        /// <summary>
        /// The event log rule has no delete-now field, so only its keep-for-days and keep options
        /// are filled.
        /// </summary>
        public string sel1;
        public string sel2;
        public string seld;

        /// <summary>
        /// Server controls for the service status, its run-as account, the four command buttons and
        /// the error text.
        /// </summary>
        protected HtmlGenericControl TesServiceStatusSpan;
        protected HtmlGenericControl TesServiceRunAsSpan;
        protected LinkButton StartTes;
        protected LinkButton PauseTes;
        protected LinkButton StopTes;
        protected LinkButton KillTes;
        protected Label TesErrorLabel;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');            

            // Read setting
            var ds = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnNonProc);
            // A rule with no stored setting is shown from a new DataRetentionSetting, so the page
            // still renders, using that object's default values.
            if (ds==null)
            {
                ds = new DataRetentionSetting();
            }
            // Example: DeleteNow false, DeleteAfterDays true and Days 30 give unp0 null, unp1
            // "Checked", unp2 null and unpd "30"; with both flags false, only the third option is
            // checked.
            unp0 = ds.DeleteNow ? "Checked" : null;
            unp1 = ds.DeleteAfterDays ? "Checked" : null;
            unp2 = (!ds.DeleteNow && !ds.DeleteAfterDays) ? "Checked" : null;
            unpd = ds.Days.ToString();

            // The same mapping repeats for each rule below, in the order of the field groups
            // declared above.
            var ds2 = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnProcFail);
            if (ds2 == null)
            {
                ds2 = new DataRetentionSetting();
            }
            upf0 = ds2.DeleteNow ? "Checked" : null;
            upf1 = ds2.DeleteAfterDays ? "Checked" : null;
            upf2 = (!ds2.DeleteNow && !ds2.DeleteAfterDays) ? "Checked" : null;
            upfd = ds2.Days.ToString();

            var ds3 = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnProcOk);
            if (ds3 == null)
            {
                ds3 = new DataRetentionSetting();
            }
            ups0 = ds3.DeleteNow ? "Checked" : null;
            ups1 = ds3.DeleteAfterDays ? "Checked" : null;
            ups2 = (!ds3.DeleteNow && !ds3.DeleteAfterDays) ? "Checked" : null;
            upsd = ds3.Days.ToString();

            var ds4 = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.BellelinFile);
            if (ds4 == null)
            {
                ds4 = new DataRetentionSetting();
            }
            pi0 = ds4.DeleteNow ? "Checked" : null;
            pi1 = ds4.DeleteAfterDays ? "Checked" : null;
            pi2 = (!ds4.DeleteNow && !ds4.DeleteAfterDays) ? "Checked" : null;
            pid = ds4.Days.ToString();

            var ds5 = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.LogsOnProcFail);
            if (ds5 == null)
            {
                ds5 = new DataRetentionSetting();
            }
            plf0 = ds5.DeleteNow ? "Checked" : null;
            plf1 = ds5.DeleteAfterDays ? "Checked" : null;
            plf2 = (!ds5.DeleteNow && !ds5.DeleteAfterDays) ? "Checked" : null;
            plfd = ds5.Days.ToString();

            var ds6 = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.LogsOnProcOk);
            if (ds6 == null)
            {
                ds6 = new DataRetentionSetting();
            }
            pls0 = ds6.DeleteNow ? "Checked" : null;
            pls1 = ds6.DeleteAfterDays ? "Checked" : null;
            pls2 = (!ds6.DeleteNow && !ds6.DeleteAfterDays) ? "Checked" : null;
            plsd = ds6.Days.ToString();

            var ds7 = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.ExcelMetadata);
            if (ds7 == null)
            {
                ds7 = new DataRetentionSetting();
            }
            me0 = ds7.DeleteNow ? "Checked" : null;
            me1 = ds7.DeleteAfterDays ? "Checked" : null;
            me2 = (!ds7.DeleteNow && !ds7.DeleteAfterDays) ? "Checked" : null;
            med = ds7.Days.ToString();

            var ds8 = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.EventLog);
            if (ds8 == null)
            {
                ds8 = new DataRetentionSetting();
            }

            // If DeleteNow is set and DeleteAfterDays is clear, neither event log option is
            // checked.
            sel1 = ds8.DeleteAfterDays ? "Checked" : null;
            sel2 = (!ds8.DeleteNow && !ds8.DeleteAfterDays) ? "Checked" : null;
            seld = ds8.Days.ToString();

            // Read TES windows service info
            var tesServiceName = "Theorem Visualization Pipeline Service";
            // If the first name isn't found the second is tried, and tvpServiceString keeps the
            // last name tried even when neither exists.
            bool serviceExist = WindowsServiceHelper.DoesWindowsServiceExist(tesServiceName);
            if (!serviceExist)
            {
                tesServiceName = "DraroTra Service";
                serviceExist = WindowsServiceHelper.DoesWindowsServiceExist(tesServiceName);
            }

            tvpServiceString = tesServiceName;
            if (serviceExist)
            {
                var serviceStatus = WindowsServiceHelper.GetWindowsServiceStatus(tesServiceName);
                TesServiceStatusSpan.InnerText = serviceStatus;

                // Only these four status texts disable buttons, and any other text leaves all four
                // enabled; Kill is disabled only for a stopped service.
                if (serviceStatus=="Running")
                {
                    StartTes.Attributes.Add("disabled", "disabled");
                }
                else if (serviceStatus == "Paused")
                {
                    PauseTes.Attributes.Add("disabled", "disabled");
                }
                else if (serviceStatus == "Stopped")
                {
                    PauseTes.Attributes.Add("disabled", "disabled");
                    StopTes.Attributes.Add("disabled", "disabled");
                    KillTes.Attributes.Add("disabled", "disabled");
                }
                else if (serviceStatus == "Stopping")
                {
                    StartTes.Attributes.Add("disabled", "disabled");
                    PauseTes.Attributes.Add("disabled", "disabled");
                    StopTes.Attributes.Add("disabled", "disabled");
                }
            }
            else
            {
                // With no service under either name, every command button is disabled, yet the
                // run-as query below still runs with the second name.
                TesServiceStatusSpan.InnerText = "Service not found!";
                StartTes.Attributes.Add("disabled", "disabled");
                PauseTes.Attributes.Add("disabled", "disabled");
                StopTes.Attributes.Add("disabled", "disabled");
                KillTes.Attributes.Add("disabled", "disabled");
            }
  
            string logonAs = null;

            // Read log in as
            string queryString = "select name, startname from Win32_Service where name = '" + tesServiceName + "'";
            // WMI is asked for the start account of the service with exactly this name. The first
            // result fills the run-as span and ends Page_Load; with no result, the span keeps
            // whatever text it had.
            try
            {
                using (var searcher = new ManagementObjectSearcher(new SelectQuery(queryString)))
                {
                    foreach (var service in searcher.Get())
                    {
                        logonAs = service["startname"] as string;
                        TesServiceRunAsSpan.InnerText = logonAs;
                        return;
                    }
                }
            }
            catch (NotImplementedException)
            {
                // Mono on Linux has no WMI, so the account the service runs as stays unknown.
            }
        }

        /// <summary>
        /// Click handler that hands all of the saving to UpdateSettings.
        /// </summary>
        protected void Save_Click(object sender, EventArgs e)
        {
            UpdateSettings();
        }

        /// <summary>
        /// Reads all eight rules from the posted form before writing any of them, then redirects so
        /// that a browser refresh repeats a GET instead of the post.
        /// </summary>
        private void UpdateSettings()
        {
            // Each radio group name maps to one DataRetentionRule in ReadSettingsFromFormData; a
            // name not listed there would give null.
            var ds1 = ReadSettingsFromFormData("sourcefail0");
            var ds2 = ReadSettingsFromFormData("sourcefail");
            var ds3 = ReadSettingsFromFormData("sourcesuccess");
            var ds4 = ReadSettingsFromFormData("inter");
            var ds5 = ReadSettingsFromFormData("logfail");
            var ds6 = ReadSettingsFromFormData("logsuccess");
            var ds7 = ReadSettingsFromFormData("metadataexcel");
            var ds8 = ReadSettingsFromFormData("eventlog");

            DataRetentionManager.WriteDataRetentionSetting(ds1);
            DataRetentionManager.WriteDataRetentionSetting(ds2);
            DataRetentionManager.WriteDataRetentionSetting(ds3);
            DataRetentionManager.WriteDataRetentionSetting(ds4);
            DataRetentionManager.WriteDataRetentionSetting(ds5);
            DataRetentionManager.WriteDataRetentionSetting(ds6);
            DataRetentionManager.WriteDataRetentionSetting(ds7);
            DataRetentionManager.WriteDataRetentionSetting(ds8);

            // Response.Redirect ends the request here, and the following GET runs Page_Load, which
            // shows what was saved.
            Response.Redirect(Request.RawUrl);
        }

        /// <summary>
        /// Builds a setting for one radio group. The posted value "delete" sets DeleteNow;
        /// "keepdays" with a whole-number days field sets DeleteAfterDays and Days. Any other or
        /// missing value leaves both flags as the new object sets them.
        /// </summary>
        private DataRetentionSetting ReadSettingsFromFormData(string name)
        {
            DataRetentionRule rule;
            switch (name)
            {
                case "sourcefail0": rule = DataRetentionRule.UploadedFileOnNonProc; break;
                case "sourcefail": rule = DataRetentionRule.UploadedFileOnProcFail; break;
                case "sourcesuccess": rule = DataRetentionRule.UploadedFileOnProcOk; break;
                case "inter": rule = DataRetentionRule.BellelinFile; break;
                case "logfail": rule = DataRetentionRule.LogsOnProcFail; break;
                case "logsuccess": rule = DataRetentionRule.LogsOnProcOk; break;
                case "metadataexcel": rule = DataRetentionRule.ExcelMetadata; break;
                case "eventlog": rule = DataRetentionRule.EventLog; break;
                // Names outside the eight known groups yield null instead of a setting.
                default: return null;
            }
            DataRetentionSetting s = null;
            // Only the first posted value of the group is used; FirstOrDefault gives null when
            // none was posted, and string.Compare then matches neither option.
            var setting = WebApiHelper.GetValuesFromNvc(Request.Form, name).FirstOrDefault();

            s = new DataRetentionSetting();
            s.Rule = rule;
            if (string.Compare(setting, "delete") == 0)
            {
                s.DeleteNow = true;
            }   
            else if (string.Compare(setting, "keepdays") == 0)
            {
                s.DeleteNow = false;
                // The day count comes from a field named after the group plus "days", so "logfail"
                // reads "logfaildays".
                string days = WebApiHelper.GetValuesFromNvc(Request.Form, name + "days").FirstOrDefault();
                int d = 0;
                // Example: "14" gives DeleteAfterDays true and Days 14; an empty or non-numeric
                // value leaves DeleteAfterDays and Days as the new object sets them.
                if (int.TryParse(days, out d))
                {
                    s.DeleteAfterDays = true;
                    s.Days = d;
                }
            }               
            return s;
        }

        // Handle events from buttions
        // If button name starts with "TesService", it is for starting/stopping/pausing/killing the TES windows service
        protected void WinService_Command(object sender, CommandEventArgs e)
        {
            // The command name and argument are lower-cased, so they match whatever their case.
            string cn = e.CommandName.ToLower();
            // A null argument becomes an empty string, so the check below ignores that command.
            string ca = e.CommandArgument != null ? e.CommandArgument.ToString().ToLower() : "";

            if (!string.IsNullOrEmpty(ca))
            {
                // Only the tesservice command is handled; other command names do nothing and make
                // no redirect.
                if (string.Compare(cn, "tesservice") == 0)
                {
                    // Page_Load runs before postback events, so tvpServiceString already holds the
                    // name resolved on this request.
                    var wsname = tvpServiceString;

                    // If no service has this name, nothing is done and the page renders as loaded.
                    if (WindowsServiceHelper.DoesWindowsServiceExist(wsname))
                    {
                        try
                        {
                            // Command is to start things
                            if (ca == "start")
                            {
                                WindowsServiceHelper.StartService(wsname);
                            }
                            else if (ca == "pause")
                            {
                                WindowsServiceHelper.PauseService(wsname);
                            }
                            else if (ca == "stop")
                            {
                                WindowsServiceHelper.StopService(wsname);
                            }
                            else if (ca == "kill")
                            {
                                WindowsServiceHelper.KillService(wsname);
                            }
                            // Reloading the page makes Page_Load show the status after the
                            // command; an argument that matches none of the four branches still
                            // reaches this redirect.
                            Response.Redirect(Request.RawUrl);
                        }
                        catch (Exception ex)
                        {
                            if (string.Compare(cn, "tesservice") == 0)
                            {
                                // A helper failure is written into the error label, and the page
                                // renders without redirecting, so the message stays visible.
                                var errStr = ExceptionUtility.WriteExceptionToString(ex);
                                TesErrorLabel.Text = errStr;
                            }

                        }
                    }
                }
            }
        }
    }
}
