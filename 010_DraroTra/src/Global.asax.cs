/*
 * Runs the web application's lifecycle. At start it reads the instance id from the registry,
 * configures the database connection, checks out licences and registers routes, then drives a set
 * of flagged startup steps: validating, filling and indexing the database, creating shared
 * managers, and checking licences and the TPM services. Each step's success or failure is kept in
 * two bit sets guarded by one lock, and RunStartupStepsIfNecessary is re-entered from a background
 * task and from the connection-open event until every step is done. For each request, the handlers
 * compress responses, strip identifying headers and, while the application is unready or
 * unlicensed or the user's password has expired, answer API calls with status codes and send pages
 * elsewhere. Application_Error sorts exceptions into those that are logged, ignored or shown on
 * the error page.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Principal;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Routing;
using System.Web.Optimization;
using System.Web.Routing;
using System.Web.SessionState;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Owin;
using Microsoft.Identity.Client;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Jwt;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Threading.Tasks;
using CredentialManagement;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Cad;
using DraroTra.EFContext.Download;
using DraroTra.EFModels.UsageLogging;
using DraroTra.Logic;
using DraroTra.Models;
using ZstdSharp;

namespace DraroTra
{
    /// <summary>
    /// Application-wide state lives in static members, so every HttpApplication instance sees the
    /// same startup flags, managers and licence manager. The instance methods that run the startup
    /// steps work only on that static state.
    /// </summary>
    public class Global : HttpApplication
    {
        /// <summary>
        /// Serializes the database setup methods (validation, read/write test, data population,
        /// indexes), so the background startup task and a connection-open event cannot run them at
        /// the same time.
        /// </summary>
        private static object _DbSetupLock = new object();
        /// <summary>
        /// Used for a double-checked lock around the licence feature check, so only one caller runs
        /// CheckFlexLmLicenseFeatures at a time.
        /// </summary>
        private static object _LicenseCheckLock = new object();

        public static List<OpenIdConnectAuthenticationOptions> OidcAuthOptions = new List<OpenIdConnectAuthenticationOptions>();

        /// <summary>
        /// HTML shown on the not-ready pages. The failure handlers and the startup code set it; it
        /// is cleared once ApplicationReady turns true or database validation passes.
        /// </summary>
        private static string _ApplicationNotReadyText;
        /// <summary>
        /// A second HTML block, set only by database validation when AllowManageDatabase is true,
        /// holding a link to the database troubleshooter page.
        /// </summary>
        private static string _ApplicationNotReadyText2;
        /// <summary>
        /// True only when the licence manager exists and reports the web application licence as
        /// checked out. It is false before Application_Start creates the manager.
        /// </summary>
        public static bool WebAppLicensed
        {
            get
            {
                return (_FlexLicManager != null && _FlexLicManager.IsWebApplicationLicensed);
            }
        }
        public static string ApplicationNotReadyText
        {
            get
            {
                return _ApplicationNotReadyText;
            }
            set
            {
                _ApplicationNotReadyText = value;
            }
        }
        public static string ApplicationNotReadyText2
        {
            get
            {
                return _ApplicationNotReadyText2;
            }
            set
            {
                _ApplicationNotReadyText2 = value;
            }
        }
        /// <summary>
        /// Each step owns one bit, so a set of steps fits in one value and can be tested with
        /// HasFlag. A new step needs the next unused bit and must be added to the checks in
        /// AllStartupStepsCompleted and ApplicationReady, or it never gates readiness.
        /// </summary>
        [Flags]
        public enum StartupSteps
        {
            None = 0,
            AccessDataDir = 1 << 0,
            AccessDatabase = 1 << 1,
            ValidateDatabase = 1 << 2,
            TestReadWriteToDatabase = 1 << 3,
            PopulateDatabase = 1 << 4,
            CreateManagers = 1 << 5,
            CheckFlexLmLicenses = 1 << 6,
            CheckTpmHealth = 1 << 7,
            CheckExternalServerSettings = 1 << 8,
            CheckConfigXmlContent = 1 << 9,
            EnsureDatabaseIndexes = 1 << 10,
        }
        /// <summary>
        /// Bits of steps that have succeeded. SetCompletedStep adds a bit here and clears the same
        /// bit in the failed set.
        /// </summary>
        private static StartupSteps _StartupStepsCompleted;
        /// <summary>
        /// Bits of steps whose last attempt failed. A bit here can sit beside the same bit in the
        /// completed set, because SetFailedStep does not clear the completed one.
        /// </summary>
        private static StartupSteps _StartupStepsFailed;
        /// <summary>
        /// Guards both step bit sets. Every read and write of them goes through the helper methods
        /// at the end of the class, which take this lock.
        /// </summary>
        private static object _StepUpdateLock = new object();
        /// <summary>
        /// True when all eleven step bits are set. Each HasCompletedStep call takes the lock on its
        /// own, so the result is not one atomic snapshot of the flags.
        /// </summary>
        public static bool AllStartupStepsCompleted
        {
            get
            {
                if (HasCompletedStep(StartupSteps.AccessDataDir) && HasCompletedStep(StartupSteps.AccessDatabase) && HasCompletedStep(StartupSteps.ValidateDatabase) && HasCompletedStep(StartupSteps.TestReadWriteToDatabase)
                    && HasCompletedStep(StartupSteps.PopulateDatabase) && HasCompletedStep(StartupSteps.EnsureDatabaseIndexes) && HasCompletedStep(StartupSteps.CreateManagers) && HasCompletedStep(StartupSteps.CheckFlexLmLicenses)
                    && HasCompletedStep(StartupSteps.CheckTpmHealth) && HasCompletedStep(StartupSteps.CheckExternalServerSettings) && HasCompletedStep(StartupSteps.CheckConfigXmlContent)
                    )
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Tests the same eleven bits as AllStartupStepsCompleted. The request handlers use it to
        /// decide whether the database may be used and which response branch runs.
        /// </summary>
        public static bool ApplicationReady
        {
            get
            {
                if (HasCompletedStep(StartupSteps.AccessDataDir) && HasCompletedStep(StartupSteps.AccessDatabase) && HasCompletedStep(StartupSteps.ValidateDatabase) && HasCompletedStep(StartupSteps.TestReadWriteToDatabase)
                    && HasCompletedStep(StartupSteps.PopulateDatabase) && HasCompletedStep(StartupSteps.EnsureDatabaseIndexes) && HasCompletedStep(StartupSteps.CreateManagers) && HasCompletedStep(StartupSteps.CheckFlexLmLicenses)
                    && HasCompletedStep(StartupSteps.CheckTpmHealth) && HasCompletedStep(StartupSteps.CheckExternalServerSettings) && HasCompletedStep(StartupSteps.CheckConfigXmlContent)
                    )
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// True as soon as any failed bit is set. Combined with ApplicationReady being false, it
        /// selects the startup error branch in Application_PreSendRequestHeaders instead of the
        /// please-wait branch.
        /// </summary>
        public static bool ApplicationStartUpError
        {
            get
            {
                lock (_StepUpdateLock)
                {
                    return (_StartupStepsFailed > 0);
                }
            }
        }
        public static int IcemRefMan_SurfDbReadCount { get; set; }
        public static int IcemRefMan_JtWriteCount { get; set; }
        /// <summary>
        /// Last write time of the customer logo file, or the time of the check when no logo exists;
        /// set by CheckCustomerLogoDate.
        /// </summary>
        public static DateTime? CustomerLogoChangeDateTime;

        /// <summary>
        /// Filled by a background task started in CheckConfigXmlContent, so it stays null until
        /// that task has finished.
        /// </summary>
        public static string ClientAppMarkup { get; set; }
        /// <summary>
        /// Created near the end of Application_Start. It stays null if startup returned early
        /// because the data directory or the database could not be reached.
        /// </summary>
        public static HttpClient HttpClient
        {
            get
            {
                return _httpClient;
            }
        }
        public static FlexLmLicenseManager FlexLicManager
        {
            get
            {
                return _FlexLicManager;
            }
        }
        public static bool TeamcenterApiAvailable
        {
            get
            {
                return _TeamcenterApiAvailable;
            }
        }
        /// <summary>
        /// Absolute URL from the ServerUrlForTpm setting with trailing slashes trimmed. It is null
        /// when the setting is blank or is not a valid absolute URI.
        /// </summary>
        public static string ServerUrlForTpm
        {
            get
            {
                return _ServerUrlForTpm;
            }
        }
        /// <summary>
        /// Read from the registry at start. When present, it is sent as the X-Cache-ID header on
        /// web API responses.
        /// </summary>
        public static string TvpInstanceId
        {
            get
            {
                return _TvpInstanceId;
            }
        }
        /// <summary>
        /// Input formats that have both software and a read licence. It stays empty unless
        /// CheckReadLegLicensesOnStartup is true.
        /// </summary>
        public static string[] AvailableInputs = new string[0];
        /// <summary>
        /// Output formats found both in FileConversionHelper.GetOutputsWithSoftware and in the
        /// licence manager's LicensedOutputs; filled by CheckFlexLmLicenseFeatures.
        /// </summary>
        public static string[] AvailableOutputs = new string[0];
        /// <summary>
        /// These three managers are created together in the CreateManagers step, so they are null
        /// until the startup steps reach it.
        /// </summary>
        public static HealthAnalyser HealthAnalyser;
        public static MultiUserSessionManager MultiUserSessionManager;
        public static ExternalFileProcessingHelper ExternalFileProcessingHelper;
        public static DatabaseConnectionHelper DatabaseConnectionHelper;
        /// <summary>
        /// Compared with If-Modified-Since and used as Last-Modified in the caching branch of
        /// Application_PreSendRequestHeaders.
        /// </summary>
        public static DateTime BuildDateUtc;
        public static Version BuildVersion;
        private static HttpClient _httpClient;
        private static FlexLmLicenseManager _FlexLicManager;
        private static bool _TeamcenterApiAvailable;
        private static string _ServerUrlForTpm;
        private static string _TvpInstanceId;
        /// <summary>
        /// Runs once per application domain, and the order of its parts matters. The database
        /// configuration and licence manager come first because the SQL Server licence check needs
        /// the provider and the licence mode. Routes are registered before any step runs, and the
        /// event handlers are attached before the first database attempt. The heavy database work
        /// is handed to a background task. An early return leaves HttpClient unset and writes no
        /// "Started" entry to the usage log.
        /// </summary>
        void Application_Start(object sender, EventArgs e)
        {
            try
            {
                // Collects timing and registry lines that are written as one usage log entry at
                // the end, but only when startup gets that far.
                var logTime = new List<string>();
                BuildDateUtc = LicensingHelper.GetLinkerTimeUtc();
                BuildVersion = LicensingHelper.GetVersion();
                DateTime StartTime = DateTime.Now;
                DateTime LoopStartTime = StartTime;
                logTime.Add(string.Format("Application_Start: @{0}", DateTime.Now));

                string registry = @"SOFTWARE\PelmeRio\TVP";
                try
                {
                    // Instance id
                    string regValName = "InstanceId";
                    // The 64-bit registry view is opened explicitly, so the key is found even when
                    // the process runs as 32-bit.
                    var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    var settingsRegkey = hklm.OpenSubKey(registry, false);
                    // The value is used only when the key exists, the value is a registry string
                    // and the string is not blank. A DWORD or an empty string leaves
                    // _TvpInstanceId null.
                    if (settingsRegkey != null && settingsRegkey.GetValue(regValName) != null && settingsRegkey.GetValueKind(regValName) == Microsoft.Win32.RegistryValueKind.String
                        && !string.IsNullOrWhiteSpace((string)settingsRegkey.GetValue(regValName)))
                    {
                        _TvpInstanceId = settingsRegkey.GetValue(regValName) as string;
                        logTime.Add(string.Format("Found TVP instance id {0} from registry", _TvpInstanceId));
                    }

                    if (string.IsNullOrWhiteSpace(_TvpInstanceId))
                    {
                        logTime.Add(string.Format("Didn't find TVP instance id in registry key HKLM\\{0}", registry));
                    }
                }
                catch (Exception ex)
                {
                    // Registry errors such as a missing permission are only logged; startup goes
                    // on without an instance id.
                    logTime.Add(string.Format("Failed find registry key: HKLM\\{0}. [{1}] {2}", registry, ex.GetType().Name, ex.Message));
                }

                LoopStartTime = DateTime.Now;
                DatabaseConnectionHelper = new DatabaseConnectionHelper();
                // Must run before the licence checks, which read DatabaseConnectionHelper.Provider
                // to decide whether an enterprise licence is required.
                DatabaseConnectionHelper.SetDbConfiguration();

                logTime.Add(string.Format("Set Db Connection: {0}", DateTime.Now.Subtract(LoopStartTime)));
                LoopStartTime = DateTime.Now;


                // Step 1. Check we have license manager and checkout web app license
                _FlexLicManager = new FlexLmLicenseManager(ConfigurationManager.AppSettings["DataDir"]);

                logTime.Add(string.Format("License manager: {0}", DateTime.Now.Subtract(LoopStartTime)));
                LoopStartTime = DateTime.Now;

                _FlexLicManager.CheckoutWebApplicationLicense();
                if (!_FlexLicManager.IsWebApplicationLicensed)
                {
                    // When the first checkout fails, a retry is started with 120 seconds for both
                    // timespan arguments. The retry is not awaited, so WebAppLicensed can turn
                    // true later while the application is running.
                    TimeSpan interval = new TimeSpan(0, 0, 120);
                    _FlexLicManager.GetWebAppLicenseRetryAsync(interval, interval);
                }
                

                bool failedToGetLicenseRequiredForSqlServer = false;
                string failedToGetLicenseRequiredForSqlServerError = null;
                // In the 2021 licensing mode the enterprise licence is always checked out. Only
                // for the SQL Server provider does a failed checkout block the database, through
                // failedToGetLicenseRequiredForSqlServer.
                if (_FlexLicManager.LicensingMode2021)
                {
                    bool gotLicense = _FlexLicManager.CheckoutEnterpriseLicense();

                    // SQL Server requires Enterprise License
                    if (DatabaseConnectionHelper.Provider == "System.Data.SqlClient")
                    {
                        if (!gotLicense)
                        {
                            failedToGetLicenseRequiredForSqlServer = true;
                            failedToGetLicenseRequiredForSqlServerError = string.Format("Missing FlexLm feature 'XR_Experience_ENT' is required to use a database provided by Microsoft SQL server.");
                        }
                    }
                }


                logTime.Add(string.Format("License checks: {0}", DateTime.Now.Subtract(LoopStartTime)));

                // Server url used by TPM
                string serverUrlForTpm = ConfigurationManager.AppSettings["ServerUrlForTpm"];
                if (!string.IsNullOrWhiteSpace(serverUrlForTpm))
                {
                    Uri serverUri = null;
                    if (Uri.TryCreate(serverUrlForTpm.TrimEnd('/'), UriKind.Absolute, out serverUri))
                    {
                        _ServerUrlForTpm = serverUri.ToString();
                    }
                }

                // Register api routes before open identity configuration
                _StartupStepsCompleted = StartupSteps.None;
                LoopStartTime = DateTime.Now;
                // Registers the Web API routes through SetupConfig.Register.
                // IsRequestForWebApiEndpoint later reads these same routes from
                // GlobalConfiguration on every request.
                System.Web.Http.GlobalConfiguration.Configure(SetupConfig.Register);
                logTime.Add(string.Format("Configure: {0}", DateTime.Now.Subtract(LoopStartTime)));
                LoopStartTime = DateTime.Now;

                // Forces bundling and minification on, whatever the compilation debug setting is.
                BundleTable.EnableOptimizations = true;
                RouteConfig.RegisterRoutes(RouteTable.Routes);
                try
                {
                    BundleConfig.RegisterBundles(BundleTable.Bundles);
                }
                catch (TypeLoadException ex)
                {
                    // Mono's System.Web.Extensions has no ScriptManager.ScriptResourceMapping, so the
                    // bundles cannot be registered there; the rest of the start goes on.
                    logTime.Add(string.Format("Bundles not registered: {0}", ex.Message));
                }


                logTime.Add(string.Format("Configure2: {0}", DateTime.Now.Subtract(LoopStartTime)));
                LoopStartTime = DateTime.Now;

                // Setup as much as is possible without reference to the database
                // Check we can write to the data dir
                string error = null;
                // Data directory access is tested before any database work. A failure is recorded
                // here, but the early return comes only after the database block below, so the
                // database is still tried.
                bool success = TestWriteAccessToDataDir(ref error);
                if (success)
                {
                    SetCompletedStep(StartupSteps.AccessDataDir);
                }
                else
                {
                    SetFailedStep(StartupSteps.AccessDataDir);
                }
                logTime.Add(string.Format("Test write access: {0}", DateTime.Now.Subtract(LoopStartTime)));
                LoopStartTime = DateTime.Now;

                // A failed connection attempt replaces ApplicationNotReadyText with the connection
                // details and, while the application is not ready, marks AccessDatabase as failed.
                DatabaseConnectionHelper.ConnectionOpenFail += new EventHandler(SetApplicationNotReadyDb);

                // So long as SignalR is not used, this should run once per session
                var onDbConnEvent = new EventHandler((eh1_s, eh1_ea) =>
                {
                    try
                    {
                        // The steps are rerun only while one of the five database steps is still
                        // missing. Once all five are done, later connection opens cost only these
                        // flag checks.
                        if (!HasCompletedStep(StartupSteps.AccessDatabase) || !HasCompletedStep(StartupSteps.ValidateDatabase) || !HasCompletedStep(StartupSteps.TestReadWriteToDatabase)
                            || !HasCompletedStep(StartupSteps.PopulateDatabase) || !HasCompletedStep(StartupSteps.EnsureDatabaseIndexes))
                        {
                            RunStartupStepsIfNecessary(eh1_s, eh1_ea);
                        }
                    }
                    catch (Exception onDbConnEx)
                    {
                        string onDbConnExStr = ExceptionUtility.WriteExceptionToString(onDbConnEx);
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupChecks (OnDbOpen)", "Error", false, 2, null, onDbConnExStr);

                        ExceptionUtility.LogExceptionToFile(onDbConnEx, "OnDbConnection_StartupSteps");
                    }
                });
                // Attached before the first connection attempt below, so a connection that comes
                // up on a later retry resumes the startup steps.
                DatabaseConnectionHelper.ConnectionOpenOk += onDbConnEvent;

                // When SQL Server is configured without the enterprise licence, the database is
                // never touched: no retry timer and no connection attempt, and AccessDatabase is
                // neither completed nor failed here.
                if (!failedToGetLicenseRequiredForSqlServer)
                {
                    // Set retry timer
                    TimeSpan oneMinute = new TimeSpan(0, 1, 0);
                    DatabaseConnectionHelper.StartTimer(oneMinute, oneMinute);
                    bool gotDatabase = DatabaseConnectionHelper.InitializeDatabase();

                    logTime.Add(string.Format("Database config: {0}", DateTime.Now.Subtract(LoopStartTime)));

                    if (gotDatabase)
                    {
                        SetCompletedStep(StartupSteps.AccessDatabase);

                        // Report license check results
                        StringBuilder sb = new StringBuilder();
                        // Reached only once the database is reachable. The entry holds either the
                        // info or the error text for the web application licence, and the
                        // enterprise info or error when the manager holds one.
                        if (FlexLicManager.IsWebApplicationLicensed)
                        {
                            sb.AppendLine(FlexLicManager.WebApplicationLicenseInfo);
                        }
                        else
                        {
                            sb.AppendLine(FlexLicManager.WebApplicationLicenseError);
                        }
                        if (FlexLicManager.IsEnterpriseFeatureLicensed && FlexLicManager.EnterpriseFeatureLicenseInfo != null)
                        {
                            sb.AppendLine(FlexLicManager.EnterpriseFeatureLicenseInfo);
                        }
                        else if (!FlexLicManager.IsEnterpriseFeatureLicensed && FlexLicManager.EnterpriseFeatureLicenseError != null)
                        {
                            sb.AppendLine(FlexLicManager.EnterpriseFeatureLicenseError);
                        }
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Startup", "LicenseCheckout", false, 1, null, sb.ToString());

                        // LongRunning hints that the steps need their own thread. The continuation
                        // is attached before Start, so a fault is not missed; it runs only on a
                        // fault and then logs the aggregate exception and sets the not-ready text.
                        Task startupTask = new Task(() => RunStartupStepsIfNecessary(null, new EventArgs()), TaskCreationOptions.LongRunning);
                        startupTask.ContinueWith((t) =>
                        {
                            string OnDbConnExStr = null;
                            if (t.IsFaulted && t.Exception != null)
                            {
                                // handle the task exception
                                OnDbConnExStr = ExceptionUtility.WriteAggregateExceptionsToString(t.Exception);
                                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupChecks", "Error", false, 2, null, OnDbConnExStr);
                                ExceptionUtility.LogExceptionToFile(t.Exception, "OnDbConnection_StartupSteps");
                                ApplicationNotReadyText = string.Format("Exception rasised during startup. {0}", t.Exception);
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);

                        startupTask.Start();
                    }
                    else
                    {
                        SetFailedStep(StartupSteps.AccessDatabase);
                    }
                }

                // The not-ready messages are set after the database block. When the data directory
                // fails, its message therefore overwrites any database message set by the failure
                // event.
                if (!success)
                {
                    SetApplicationNotReadyDataDir(null, new EventArgs());
                    return;
                }
                else
                {
                    if (!DatabaseConnectionHelper.IsConnectionOk)
                    {
                        SetApplicationNotReadyDb(null, new EventArgs());
                        if (failedToGetLicenseRequiredForSqlServer)
                        {
                            // The licence error is appended to the database message as a danger
                            // alert box, so both show on the not-ready page.
                            string text2 = string.Format(@"<div class='alert alert-danger'><strong>Error! </strong><span>{0}</span></div>", failedToGetLicenseRequiredForSqlServerError);
                            ApplicationNotReadyText += text2;
                        }
                        return;
                    }
                }

                // Http setup
                LoopStartTime = DateTime.Now;
                string httpTimeoutConfig = ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
                // int.TryParse writes 0 when the setting is missing or fails to parse, so the
                // 300-second default is set again below. A parsed value, even 0 or a negative
                // number, goes straight into the TimeSpan.
                int httpTimeoutSeconds = 300;
                if (!int.TryParse(httpTimeoutConfig, out httpTimeoutSeconds))
                {
                    httpTimeoutSeconds = 300;
                }
                _httpClient = new HttpClient();
                _httpClient.Timeout = new TimeSpan(0, 0, httpTimeoutSeconds);

                logTime.Add(string.Format("Http setup: {0}", DateTime.Now.Subtract(LoopStartTime)));

                // Teamcenter API
                bool useTcApi = false;
                bool.TryParse(ConfigurationManager.AppSettings["Ford_TeamcenterApiAvailable"], out useTcApi);
                string tcApiUrl = ConfigurationManager.AppSettings["Ford_TeamcenterApiServerUrl"];
                // TeamcenterApiAvailable turns true only when the flag setting parses as true and
                // the URL setting is not blank. A missing or unparsable flag leaves it false.
                if (useTcApi && !string.IsNullOrWhiteSpace(tcApiUrl))
                {
                    _TeamcenterApiAvailable = true;
                }

                // Written only when startup got this far. It joins the collected timing lines with
                // CRLF and adds the total time elapsed since StartTime.
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Application", "Started", false, 0, null, string.Format("{0}\r\nTime taken: {1}"
                    , string.Join("\r\n", logTime), DateTime.Now.Subtract(StartTime)));
            }
            catch (Exception ex)
            {
                // Any exception thrown by the start code ends up here. Its text goes to the
                // not-ready page and to the log file, and the later setup parts, such as
                // HttpClient, are left unset.
                string exStr = ExceptionUtility.WriteExceptionToString(ex);
                ApplicationNotReadyText = string.Format("Exception rasised during startup. {0}", exStr);

                ExceptionUtility.LogExceptionToFile(ex, "OnApplicationStart");
            }
        }
        /// <summary>
        /// Checks both licences back in, then ends every multi-user session. The null checks cover
        /// a start that failed before these objects were created.
        /// </summary>
        void Application_End(object sender, EventArgs e)
        {
            // Release any FlexLm license checkouts
            if (FlexLicManager != null)
            {
                FlexLicManager.CheckinWebApplicationLicense();
                FlexLicManager.CheckinEnterpriseLicense();
            }

            if (MultiUserSessionManager != null)
            {
                MultiUserSessionManager.EndAllSessions();
            }

            UsageLogHelper.AddUsageLogEntry("Application", "End", false, 0, null, null);
        }
        /// <summary>
        /// Runs on every request. When the application is ready, a signed-in user whose id is no
        /// longer in the user store loses the application cookie, and the request goes on
        /// anonymously.
        /// </summary>
        void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            string userId = null;
            // Check that current user exists
            ApplicationUserManager userMan = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            if (User != null)
            {
                userId = User.Identity.GetUserId();
                // Avoid using the database if we are still starting
                if (ApplicationReady)
                {
                    try
                    {
                        // Users Id has changed when migrating from HSD Anywhere
                        ApplicationUser appUser = userMan.FindById(userId);
                        if (appUser == null)
                        {
                            Context.GetOwinContext().Authentication.SignOut(new string[] { DefaultAuthenticationTypes.ApplicationCookie });
                            Context.User = null;
                        }
                    }
                    catch (Exception)
                    {
                        // A failed lookup is treated as a database connection problem and reported
                        // to the helper, instead of failing the request.
                        DatabaseConnectionHelper.ReportConnectionError();
                    }
                }
            }
        }

        /// <summary>
        /// Runs just before the page or handler executes. It first rejects unmatched web API paths
        /// with 404. Then, for pages and sessionless handlers only, it wraps Response.Filter in a
        /// compressing stream chosen from Accept-Encoding and sets a matching Content-Encoding
        /// header.
        /// </summary>
        void Application_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            var app = sender as HttpApplication;

            // absurllow becomes the lower-case path relative to the application root, so the
            // checks work under a virtual directory. With root "/tvp", "/tvp/Account/Login" gives
            // "/account/login". With root "/", the remainder "Account/Login" gets a "/" added
            // back, giving "/account/login".
            string absurllow = this.Request.Url.AbsolutePath.ToLower();
            string apppath = VirtualPathUtility.ToAbsolute("~");
            if (!string.IsNullOrEmpty(apppath))
            {
                if (absurllow.Length > 1)
                {
                    if (this.Request.Url.AbsolutePath.StartsWith(apppath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        string astr = this.Request.Url.AbsolutePath.Substring(apppath.Length);
                        absurllow = (astr.StartsWith("/") ? "" : "/") + astr.ToLower();
                    }
                }
            }

            // A path that starts like a registered API route but matched no route is logged and
            // answered with 404 here, before any handler runs.
            if (this.Request.RequestContext.RouteData.Route == null && IsRequestForWebApiEndpoint(absurllow))
            {
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("WebApi", "Invalid Endpoint", false, 0, null, string.Format("Request was made to endpoint \"{0}\" that does not exist.", Request.Url));
                Response.StatusCode = 404;
                Context.ApplicationInstance.CompleteRequest();
                return;
            }

            var acceptEncoding = app.Request.Headers["Accept-Encoding"];
            var prevUncompressedStream = app.Response.Filter;

            // Compression is skipped when no handler is set, when the handler is neither a Page
            // nor a type named SyncSessionlessHandler, or when the request carries the
            // MicrosoftAjax marker. This grouping holds because && binds more tightly than || in
            // this condition.
            if (app.Context.CurrentHandler == null || !(app.Context.CurrentHandler is System.Web.UI.Page) && !app.Context.CurrentHandler.GetType().Name.Equals("SyncSessionlessHandler")
                || app.Request["HTTP_X_MICROSOFTAJAX"] != null)
                return;

            if (acceptEncoding == null || acceptEncoding.Length == 0)
                return;

            acceptEncoding = acceptEncoding.ToLower();

            // {"Accept-Encoding":"gzip, deflate"}
            // Circumvent MVC4 issue at least for IIS7.x
            List<StringWithQualityHeaderValue> headerValues = new List<StringWithQualityHeaderValue>();
            // Each comma-separated token is parsed on its own, and tokens that fail to parse are
            // dropped. "gzip;q=0.5, br" gives two values: gzip with quality 0.5 and br with none.
            string[] headerValuesStrings = acceptEncoding.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string headerValueString in headerValuesStrings)
            {
                StringWithQualityHeaderValue headerValue = null;
                if (StringWithQualityHeaderValue.TryParse(headerValueString, out headerValue))
                {
                    headerValues.Add(headerValue);
                }
            }
            // A missing quality counts as 1.0, and OrderByDescending keeps header order among
            // ties, so "gzip;q=0.5, br" becomes br, gzip.
            headerValues = headerValues.OrderByDescending(a => (a.Quality == null ? 1.0 : (double)a.Quality)).ToList();

            // If all the header requests the same thing, us the server preference.
            // zstd, br, gzip, deflate
            var showPreference = headerValues.All(a => !a.Quality.HasValue);
            // When no token carries a q value, the server order is used instead: "gzip, deflate,
            // br" becomes br, gzip, deflate. In that case tokens outside the four names, including
            // "*", are dropped, and an empty header list stays empty.
            if (showPreference)
            {
                List<StringWithQualityHeaderValue> prefOrdered = new List<StringWithQualityHeaderValue>();
                foreach (var preference in new string[] { "zstd", "br", "gzip", "deflate" })
                {
                    // string.Compare with ignoreCase false is an exact match, which works because
                    // acceptEncoding was lower-cased above.
                    var pref = headerValues.Where(a => string.Compare(a.Value, preference, false) == 0).FirstOrDefault();
                    if (pref != null)
                        prefOrdered.Add(pref);
                }
                headerValues = prefOrdered;
            }

            // The first supported name wins and the loop stops; if none matches, the response is
            // left uncompressed. "*" falls back to deflate, which can only happen when some token
            // has a q value.
            foreach (var headerValue in headerValues)
            {
                if (string.Compare(headerValue.Value, "zstd", false) == 0)
                {
                    // Each new stream wraps the filter that was in place before, so output still
                    // passes through that earlier stream.
                    app.Response.Filter = new CompressionStream(prevUncompressedStream, 3, 4096, true);
                    app.Response.AppendHeader("Content-Encoding", "zstd");
                    break;
                }
                else if (string.Compare(headerValue.Value, "br", false) == 0)
                {
                    app.Response.Filter = new Brotli.BrotliStream(prevUncompressedStream, CompressionMode.Compress);
                    ((Brotli.BrotliStream)app.Response.Filter).SetQuality(4);
                    app.Response.AppendHeader("Content-Encoding", "br");
                    break;
                }
                else if (string.Compare(headerValue.Value, "gzip", false) == 0)
                {
                    app.Response.Filter = new GZipStream(prevUncompressedStream, CompressionMode.Compress);
                    app.Response.AppendHeader("Content-Encoding", "gzip");
                    break;
                }
                else if (string.Compare(headerValue.Value, "deflate", false) == 0 || headerValue.Value == "*")
                {
                    app.Response.Filter = new DeflateStream(prevUncompressedStream, CompressionMode.Compress);
                    app.Response.AppendHeader("Content-Encoding", "deflate");
                    break;
                }
            }
        }
        void Application_PreSendRequestHeaders(object sender, EventArgs e)
        {
            // Normalise the url to lower case, in most cases seems to help flush issues with visual studio host/dev app server pool
            string absurllow = this.Request.Url.AbsolutePath.ToLower();
            // Same root-relative normalization as in Application_PreRequestHandlerExecute. The two
            // copies must stay in step, because the path lists below compare against this form.
            string apppath = VirtualPathUtility.ToAbsolute("~");
            if (!string.IsNullOrEmpty(apppath))
            {
                if (absurllow.Length > 1)
                {
                    if (this.Request.Url.AbsolutePath.StartsWith(apppath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        string astr = this.Request.Url.AbsolutePath.Substring(apppath.Length);
                        absurllow = (astr.StartsWith("/") ? "" : "/") + astr.ToLower();
                    }
                }
            }

            // Remove information leakage headers
            Response.Headers.Remove("Server");
            Response.Headers.Remove("X-Powered-By");
            Response.Headers.Remove("X-AspNet-Version");

            // Branch for startup that finished while the web application licence is missing.
            // Signing out removes the application cookie before any error page is shown.
            if (ApplicationReady && !WebAppLicensed)
            {
                // Sign out
                Response.Headers.Set("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
                Response.Headers.Set("Pragma", "no-cache"); // HTTP 1.0.
                Response.Headers.Set("Expires", "0"); // Proxies.
                try
                {
                    Context.GetOwinContext().Authentication.SignOut(new string[] { DefaultAuthenticationTypes.ApplicationCookie });
                    Context.User = null;
                }
                catch { /* Expected issue when there's a db connection. */ }

                // These paths stay reachable while unlicensed, so the unlicensed page can load its
                // logo, scripts and styles.
                if (absurllow != "/userdata/companylogo.png" && absurllow != "/userdata/companylogo" && absurllow != "/error/unlicensed" && !IsRequestForOurStaticContent(absurllow))
                {
                    if (IsRequestForWebApiEndpoint(absurllow))
                    {
                        Response.StatusCode = 403;
                        Response.SuppressContent = true;
                        Response.StatusDescription = "Unlicensed";

                        string logdetails2 = string.Format("RequestUrl={0}", Request.RawUrl);
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("NoServerLicense", "WebApiEndpointForbidden", false, 0, null, logdetails2);
                    }
                    else if (!absurllow.StartsWith("/error/"))
                    {
                        var redirectUrl = "~/Error/Unlicensed";
                        string logdetails2 = string.Format("RequestUrl={0}, RedirectUrl={1}, root={2}, absurllow={3}", Request.RawUrl, redirectUrl, apppath, absurllow);
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("NoServerLicense", "PageRedirect", false, 0, null, logdetails2);

                        redirectUrl = "~/Error/Unlicensed.aspx";
                        // The logged RedirectUrl is the route form, while the transfer goes to the
                        // .aspx page. TransferRequest falls back to a redirect where transfer is
                        // not supported.
                        TransferRequest(redirectUrl);
                    }
                }
            }
            else if (!ApplicationReady && ApplicationStartUpError)
            {
                // Branch for a startup step that failed.
                Response.Headers.Set("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
                Response.Headers.Set("Pragma", "no-cache"); // HTTP 1.0.
                Response.Headers.Set("Expires", "0"); // Proxies.

                // Still allowed during a startup error: the error page, the login page, a form
                // POST to the site root (raw URL "/" with form content type), the logo, the
                // database manage page for Admin users, and static content. Anything else is
                // blocked.
                if (absurllow != "/error/startuperror" && absurllow != "/account/login" && (Request.HttpMethod != "POST"
                    || Request.RawUrl != "/" || String.Compare(Request.ContentType, "application/x-www-form-urlencoded", true) != 0)
                    && absurllow != "/userdata/companylogo.png" && absurllow != "/userdata/companylogo" && (!Request.GetOwinContext().Request.User.IsInRole("Admin") || absurllow != "/arwebserver/manage/database")
                    && !IsRequestForOurStaticContent(absurllow))
                {
                    if (IsRequestForWebApiEndpoint(absurllow))
                    {
                        Response.StatusCode = 403;
                        Response.SuppressContent = true;
                        Response.StatusDescription = "StartupError";
                    }
                    else if (!absurllow.StartsWith("/error/"))
                    {
                        var redirectUrl = "~/Error/StartupError";
                        string logdetails2 = string.Format("RequestUrl={0}, RedirectUrl={1}, Root={2}, absurllow={3}", Request.RawUrl, redirectUrl, apppath, absurllow);
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupError", "PageRedirect", false, 0, null, logdetails2);

                        redirectUrl = "~/Error/StartupError.aspx";
                        TransferRequest(redirectUrl);
                    }
                }
            }
            else if (!ApplicationReady && !ApplicationStartUpError)
            {
                // Branch for startup still running with no failure recorded. Blocked API calls get
                // 503, and pages go to the please-wait page with the original raw URL as
                // ReturnUrl.
                Response.Headers.Set("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
                Response.Headers.Set("Pragma", "no-cache"); // HTTP 1.0.
                Response.Headers.Set("Expires", "0"); // Proxies.

                if (absurllow != "/userdata/companylogo.png" && absurllow != "/userdata/companylogo" && (Request.HttpMethod != "POST" || Request.RawUrl != "/" || String.Compare(Request.ContentType, "application/x-www-form-urlencoded", true) != 0)
                    && absurllow != "/error/pleasewait" && !IsRequestForOurStaticContent(absurllow))
                {
                    if (IsRequestForWebApiEndpoint(absurllow))
                    {
                        Response.StatusCode = 503;
                        Response.SuppressContent = true;
                        Response.StatusDescription = "StartupInProgress";

                        // The blocked call is logged only once AccessDatabase has completed.
                        if (HasCompletedStep(StartupSteps.AccessDatabase))
                        {
                            string logdetails2 = string.Format("RequestUrl={0}", Request.RawUrl);
                            try
                            {
                                //Skipping logging for many number of requests when the database is not connected because it slows a lot.
                                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("NotReady", "WebApiEndpointForbidden", false, 0, null, logdetails2);
                            }
                            catch (Exception)
                            {
                                DatabaseConnectionHelper?.ReportConnectionError();
                            }
                        }
                    }
                    else if (!absurllow.StartsWith("/error/"))
                    {
                        // For example, "/Models?id=5" becomes
                        // "~/Error/PleaseWait.aspx?ReturnUrl=%2fModels%3fid%3d5".
                        string queryStr = "?ReturnUrl=" + HttpUtility.UrlEncode(this.Request.RawUrl);
                        var redirectUrl = "~/Error/PleaseWait" + queryStr;
                        redirectUrl = "~/Error/PleaseWait.aspx" + queryStr;
                        TransferRequest(redirectUrl);
                    }
                }
            }
            else
            {
                // Check that if the user has an expired password that they are only allowed to access the partner mode page, login page, and unlicensed page
                bool userHasExpiredPassword = false;
                // Ready and licensed branch; the expired-password check needs an authenticated
                // user with claims.
                if (User.Identity.IsAuthenticated)
                {
                    // Takes the first PasswordExpires claim that has a value. If that value does
                    // not parse as a date, the result is null and the password counts as not
                    // expired. The parsed date is compared with UtcNow as it stands, with no time
                    // zone conversion.
                    DateTime? value = ((ClaimsIdentity)User.Identity).Claims.Where(a => a.Type == "PasswordExpires" && a.Value != null)
                        .Select(a => { DateTime date = DateTime.MinValue; return (DateTime.TryParse(a.Value, out date)) ? new DateTime?(date) : null; }).FirstOrDefault();
                    if (value != null && DateTime.Compare(value.Value, DateTime.UtcNow) < 0)
                    {
                        // Password has expired
                        userHasExpiredPassword = true;
                    }
                }
                if (userHasExpiredPassword)
                {
                    var redirectUrl = "~/Account/ManagePassword?PasswordExpired=true";
                    // While the password is expired, only static content, API calls and the
                    // account and manage pages listed here are let through. Any other page is
                    // redirected to the change-password page and the request ends.
                    if(!IsRequestForOurStaticContent(absurllow) && !IsRequestForWebApiEndpoint(absurllow) && !absurllow.StartsWith("/account/managelogins") 
                        && !absurllow.StartsWith("/account/managepassword") && absurllow != "/manage" && absurllow != "/manage/" && !absurllow.StartsWith("/manage/database") 
                        && !absurllow.StartsWith("/manage/database") && !absurllow.StartsWith("/manage/issues"))
                    {
                        string logdetails2 = string.Format("RequestUrl={0}, RedirectUrl={1}, root={2}, absurllow={3}", Request.RawUrl, redirectUrl, apppath, absurllow);
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("PasswordExpired", "PageRedirect", false, 0, null, logdetails2);
                        // Redirect with endResponse false, followed by CompleteRequest, ends the
                        // request without the thread abort that a plain Redirect(url) raises.
                        Response.Redirect(redirectUrl, false);
                        Context.ApplicationInstance.CompleteRequest();
                        return;
                    }
                }

                // Add X-Cache-ID header for web api requests
                if (!string.IsNullOrWhiteSpace(_TvpInstanceId) && IsRequestForWebApiEndpoint(absurllow))
                {
                    // Only web API responses get this header, and only when an instance id was
                    // found at start.
                    Response.Headers.Add("X-Cache-ID", _TvpInstanceId);
                }

                // Check stream is still correct for compression preference
                if (Response.Filter != null)
                {
                    // Makes sure Content-Encoding matches the filter set in
                    // Application_PreRequestHandlerExecute. Only the Brotli, gzip and deflate
                    // streams are checked here.
                    var responseEncoding = Response.Headers.Get("Content-Encoding");
                    if (Response.Filter is Brotli.BrotliStream)
                    {
                        if (responseEncoding != "br")
                            Response.AppendHeader("Content-Encoding", "br");
                    }
                    else if (Response.Filter is GZipStream)
                    {
                        if (responseEncoding != "gzip")
                            Response.AppendHeader("Content-Encoding", "gzip");
                    }
                    else if (Response.Filter is DeflateStream)
                    {
                        if (responseEncoding != "deflate")
                            Response.AppendHeader("Content-Encoding", "deflate");
                    }
                }

                // With useBrowserCache false, the paths below always get the no-cache headers, and
                // the If-Modified-Since branch does not run.
                bool useBrowserCache = false;

                // don't cache home page, or anything under account
                if (absurllow == "/default" || absurllow.StartsWith("/account/") || absurllow.StartsWith("/arwebserver/"))
                {

                    if (useBrowserCache)
                    {
                        // If-Modified-Since header will be set if we must check if content is still valid, but not causing a round trip if it's not changed.
                        var ifModSince = Request.Headers["If-Modified-Since"];
                        if (ifModSince != null)
                        {
                            // Content counts as unchanged when the client's date, converted to
                            // UTC, is at or after the build date.
                            if (DateTime.Parse(ifModSince).ToUniversalTime() >= BuildDateUtc)
                            {
                                Response.StatusCode = (int)HttpStatusCode.NotModified;
                                Response.SuppressContent = true;
                                Response.StatusDescription = "Page has not been modified";
                                Context.ApplicationInstance.CompleteRequest();
                                return;
                            }
                        }

                        Response.Cache.SetLastModified(BuildDateUtc);
                    }
                    else
                    {
                        Response.Headers.Set("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
                        Response.Headers.Set("Pragma", "no-cache"); // HTTP 1.0.
                        Response.Headers.Set("Expires", "0"); // Proxies.
                    }
                }

            }
        }
        // Server.TransferRequest needs IIS's integrated pipeline (Mono's System.Web throws
        // PlatformNotSupportedException): there the browser is redirected to the same page.
        void TransferRequest(string redirectUrl)
        {
            try
            {
                // ToAbsolute resolves "~" to the application root, so under root "/tvp",
                // "~/Error/Unlicensed.aspx" becomes "/tvp/Error/Unlicensed.aspx". Passing false
                // for preserveForm drops the posted form.
                Server.TransferRequest(VirtualPathUtility.ToAbsolute(redirectUrl), false);
            }
            catch (PlatformNotSupportedException)
            {
                Response.Redirect(redirectUrl, false);
            }
        }
        /// <summary>
        /// Matches either by prefix of the normalized path or by a JavaScript or CSS request
        /// Content-Type. The path must already be lower case, since StartsWith here is
        /// case-sensitive.
        /// </summary>
        bool IsRequestForOurStaticContent(string absurllow)
        {
            if (absurllow.StartsWith("/content/") || absurllow.StartsWith("/contents/") || absurllow.StartsWith("/script/") 
                || absurllow.StartsWith("/scripts/") || absurllow.StartsWith("/bundle/") || absurllow.StartsWith("/bundles/") || absurllow.StartsWith("/images/")
                || absurllow.StartsWith("/fonts/") || Request.ContentType == "text/javascript" || Request.ContentType == "text/css")
                return true;
            return false;
        }
        // Returns true for urls from webforms and webapi
        bool IsRequestForWebApiEndpoint(string absurllow)
        {
            // The routes are read on every call, so routes added after start are included, at the
            // cost of walking all routes for each request.
            var routeTemplates = new List<string>();
            foreach (var route in GlobalConfiguration.Configuration.Routes)
            {
                // Routes that are collections are enumerated and their child templates used; every
                // other route gives its own template.
                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(route.GetType()))
                {
                    foreach(var subRoute in route as IEnumerable<IHttpRoute>)
                    {
                        if (!string.IsNullOrWhiteSpace(subRoute.RouteTemplate))
                        {
                            routeTemplates.Add(subRoute.RouteTemplate);
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(route.RouteTemplate))
                    {
                        routeTemplates.Add(route.RouteTemplate);
                    }
                }
            }

            var routesPartialPaths = new List<string>();
            foreach (string routeTemplate in routeTemplates)
            {
                // Only the first template segment is kept. "api/{controller}/{id}" gives "/api/",
                // while a one-segment template "token" gives "/token" with no trailing slash,
                // which also matches "/tokens".
                var routeTemplateParts = routeTemplate.Split(new string[] { "/" }, StringSplitOptions.None);
                if (routeTemplateParts.Length == 1)
                {
                    routesPartialPaths.Add("/" + routeTemplateParts.First());
                }
                else
                {
                    routesPartialPaths.Add("/" + routeTemplateParts.First() + "/");
                }
            }

            routesPartialPaths = routesPartialPaths.Distinct().ToList();
            // The match is a case-insensitive prefix test against any collected path.
            return routesPartialPaths.Where(a => absurllow.StartsWith(a, StringComparison.InvariantCultureIgnoreCase)).Any();
        }

        /// <summary>
        /// Handles the last server error of a request. Login page errors are logged and transferred
        /// to the error page. Connection failures and empty InvalidOperationExceptions skip the
        /// usage log, and viewstate MAC failures end the session. Most other errors go to the usage
        /// log, and unhandled page and database errors are then shown on the error page.
        /// </summary>
        void Application_Error(Object sender, EventArgs e)
        {
            // Get the exception object. 
            Exception exc = Server.GetLastError();

            string exTypeString = null;
            if (exc != null)
            {
                exTypeString = exc.GetType().Name;
            }
            else
            {
                // No error, ignore
                return;
            }

            // Login errors are handled first and end with a transfer to the error page, so the
            // later branches never see them.
            bool dbConnectionFailed = false;
            if (Request != null && String.Compare(Request.Url.AbsolutePath, "/Account/Login", true) == 0)
            {
                ExceptionUtility.LogExceptionToFile(exc, "Application_Error");
                string excstring = ExceptionUtility.WriteExceptionToString(exc);
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Login Error", "Exception", false, 7, null, excstring);
                // Clear the error from the server
                Server.ClearError();

                string title = "Login Error";
                string msg = "Please review this server's logged events for more info.";
                // The title and message are URL-encoded into the query string that ErrorPage.aspx
                // reads.
                Server.Transfer("~/Error/ErrorPage.aspx?type=" + HttpUtility.UrlEncode(title) + "&msg=" + HttpUtility.UrlEncode(msg), true);
                Context.ApplicationInstance.CompleteRequest();
                return;
            }
            // Log db errors
            else if (exc is DbException || exc is EntityException || exc is SqlException)
            {
                // Only these two open-failure messages count as a lost connection. Other database
                // errors fall through to the usage log and then to the error page below.
                if (exc.Message == "The underlying provider failed on Open."
                    || exc.Message.StartsWith("A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections."))
                {
                    // Connection failure: report db connection error and only write it to the log file
                    DatabaseConnectionHelper.ReportConnectionError();
                    dbConnectionFailed = true;
                }
            }
            // Ignore bad headers, can't do much else
            if (dbConnectionFailed || (exc is InvalidOperationException && exc.Message == ""))
            {
                // no Message to write log, carry on
                // Some exceptions have no inner exception on our server and don't seem to be Thrown by our code
            }
            else if (exc is HttpException && exc.Message.StartsWith("Validation of viewstate MAC failed."))
            {
                // A failed viewstate MAC check signs the user out, expires the anti-forgery cookie
                // while headers can still be written, clears the session and ends the request
                // without an error page.
                Context.GetOwinContext().Authentication.SignOut(new string[] { DefaultAuthenticationTypes.ApplicationCookie });
                if (!Logic.HttpResponseCompat.HeadersWritten(Response))
                {
                    // An Expires value of DateTime.MinValue tells the browser to drop the cookie.
                    var c = new HttpCookie("__AntiXsrfToken")
                    {
                        Expires = DateTime.MinValue,
                        Value = null
                    };
                    Response.SetCookie(c);
                }
                Session.Clear();
                Context.ApplicationInstance.CompleteRequest();
                ExceptionUtility.LogExceptionToFile(exc, "Application_Error " + exTypeString);
                Server.ClearError();
                return;
            }
            else if (exc.Message != "Server cannot append header after HTTP headers have been sent."
                && exc.Message != "サーバーは、HTTP ヘッダーが送信された後にヘッダーを追加することはできません。"
                && !exc.StackTrace.Contains("Microsoft.Owin.Infrastructure.ChunkingCookieManager.AppendResponseCookie"))
            {
                // Sometimes when another page is opened (javascript) before the page from the user has finished loading, an exception can be caused by a response header being added after the
                // the previous request has sent its headers.  Ignore these exceptions for now, or at least until a consistent way to reproduce the issue can be found.
                string excstring = ExceptionUtility.WriteExceptionToString(exc);
                // Other exceptions go to the usage log at importance 5. The exceptions are the
                // header-already-sent message, in either language listed, and errors thrown from
                // the OWIN cookie chunking manager.
                UsageLogHelper.AddUsageLogEntry("Application Exception", exTypeString, false, 5, null, excstring);
            }

            // Exceptions we cannot handle.
            if (exc is HttpUnhandledException || exc is DbEntityValidationException || exc is DbUnexpectedValidationException || exc is DbException || exc is EntityException || exc is SqlException)
            {
                // Don't write it any usage log, it may have caused database connection issues and clog the log file.
                ExceptionUtility.LogExceptionToFile(exc, "Application_Error");

                // Clear the error from the server
                Server.ClearError();

                // For these types the user is sent to ErrorPage.aspx. The error is cleared first,
                // so the runtime does not also render its own error page.
                Server.Transfer("~/Error/ErrorPage.aspx", true);
                Context.ApplicationInstance.CompleteRequest();
            }
            else
            {
                // Any other exception is logged to file with its type name and cleared, so the
                // request goes on with whatever response it already had.
                ExceptionUtility.LogExceptionToFile(exc, "Application_Error " + exTypeString);
                // Clear the error from the server
                Server.ClearError();
            }
        }

        /// <summary>
        /// Runs the startup steps in order, skipping those already marked complete, so it can be
        /// called again after a failure. Validation runs only after AccessDatabase, and everything
        /// from the read/write test on runs only after ValidateDatabase. A failed read/write test
        /// does not stop the later steps. Both the background task and the connection-open handler
        /// call this, which is why the database setup methods recheck their flags under
        /// _DbSetupLock.
        /// </summary>
        public void RunStartupStepsIfNecessary(object sender, EventArgs e)
        {
            if (!HasCompletedStep(StartupSteps.AccessDataDir))
            {
                string error = null;
                bool success = TestWriteAccessToDataDir(ref error);
                if (success)
                {
                    SetCompletedStep(StartupSteps.AccessDataDir);
                }
                else
                {
                    SetFailedStep(StartupSteps.AccessDataDir);
                }
            }
            if (!HasCompletedStep(StartupSteps.AccessDatabase))
            {
                bool gotDatabase = DatabaseConnectionHelper.InitializeDatabase();
                if (gotDatabase)
                {
                    SetCompletedStep(StartupSteps.AccessDatabase);
                }
                else
                {
                    SetFailedStep(StartupSteps.AccessDatabase);
                }
            }

            // Validation waits for a database connection. If AccessDatabase failed above, nothing
            // after this runs, and a later connection-open event retries.
            if (HasCompletedStep(StartupSteps.AccessDatabase) && !HasCompletedStep(StartupSteps.ValidateDatabase))
            {
                bool isValid = RunDatabaseValidation();
                if (isValid)
                {
                    SetCompletedStep(StartupSteps.ValidateDatabase);
                }
                else
                {
                    SetFailedStep(StartupSteps.ValidateDatabase);
                }
            }

            if (HasCompletedStep(StartupSteps.ValidateDatabase))
            {
                if (!HasCompletedStep(StartupSteps.TestReadWriteToDatabase))
                {
                    bool canReadWrite = TestReadWriteToDatabase();
                    if (canReadWrite)
                    {
                        SetCompletedStep(StartupSteps.TestReadWriteToDatabase);
                    }
                    else
                    {
                        SetFailedStep(StartupSteps.TestReadWriteToDatabase);
                    }
                }

                // If AddRequiredDataToDatabase throws, the flag stays unset and the exception
                // leaves this method, to be logged by the task continuation or by the event
                // handler.
                if (!HasCompletedStep(StartupSteps.PopulateDatabase))
                {
                    AddRequiredDataToDatabase();

                    SetCompletedStep(StartupSteps.PopulateDatabase);
                }

                // AddIndexesToDatabase sets the completed or failed bit itself.
                if (!HasCompletedStep(StartupSteps.EnsureDatabaseIndexes))
                {
                    AddIndexesToDatabase();
                }

                // Created after the database steps. RunTpmHealthChecks and
                // CheckCredentialManagerForExternalServerLogins below use HealthAnalyser and
                // ExternalFileProcessingHelper.
                if (!HasCompletedStep(StartupSteps.CreateManagers))
                {
                    HealthAnalyser = new HealthAnalyser();
                    ExternalFileProcessingHelper = new ExternalFileProcessingHelper();
                    MultiUserSessionManager = new MultiUserSessionManager();
                    SetCompletedStep(StartupSteps.CreateManagers);
                }

                if (!HasCompletedStep(StartupSteps.CheckExternalServerSettings))
                {
                    CheckCredentialManagerForExternalServerLogins();
                    SetCompletedStep(StartupSteps.CheckExternalServerSettings);
                }

                // RunTpmHealthChecks does nothing when files are processed on an external server,
                // yet the step is still marked complete.
                if (!HasCompletedStep(StartupSteps.CheckTpmHealth))
                {
                    RunTpmHealthChecks();

                    SetCompletedStep(StartupSteps.CheckTpmHealth);
                }

                // CheckConfigXmlContent only starts two tasks, so this step is marked complete
                // before ClientAppMarkup and the preferences are in place.
                if (!HasCompletedStep(StartupSteps.CheckConfigXmlContent))
                {
                    // Parse clientapplinks to html
                    CheckConfigXmlContent();
                    // Write the last modified date of the logo file
                    CheckCustomerLogoDate();

                    SetCompletedStep(StartupSteps.CheckConfigXmlContent);
                }

                if (!HasCompletedStep(StartupSteps.CheckFlexLmLicenses))
                {
                    lock (_LicenseCheckLock)
                    {
                        // The flag is checked again inside the lock, because another caller may
                        // have finished the check while this one was waiting.
                        if (!HasCompletedStep(StartupSteps.CheckFlexLmLicenses))
                        {
                            if (CheckFlexLmLicenseFeatures())
                            {
                                if (FlexLicManager.DeviceBasedLicensing)
                                {
                                    // Remove user license features and disable user licenses 
                                    int disabledLicenses = 0;
                                    int removedFeatures = 0;
                                    // The numbers of disabled licences and removed features come
                                    // back through the ref arguments and are logged only when
                                    // either is above zero.
                                    FlexLicManager.EnforceCustomerMachineLicenceLimits(ref disabledLicenses, ref removedFeatures);
                                    if (disabledLicenses > 0 || removedFeatures > 0)
                                    {
                                        string log = string.Format("Disabled {0} license(s) and removed {1} feature(s) to meet web application license requirements", disabledLicenses, removedFeatures);
                                        UsageLogHelper.AddUsageLogEntry("Startup", "LicenseLimits", false, 2, null, log);
                                    }
                                }

                                if (FlexLicManager.UserBasedLicensing)
                                {
                                    // Check retained checkouts as well
                                    int ignoredRetainedCheckouts = 0;
                                    // Retained checkouts are loaded before their limits are
                                    // enforced. The number of ignored checkouts comes back by ref
                                    // and is logged when it is above zero.
                                    FlexLicManager.CheckoutManager.LoadRetainedCheckouts();
                                    FlexLicManager.CheckoutManager.EnforceUserLicenseFeatureRetainedCheckoutLimits(ref ignoredRetainedCheckouts);
                                    if (ignoredRetainedCheckouts > 0)
                                    {
                                        string log = string.Format("Ignored {0} retained checkouts to meet web application license requirements", ignoredRetainedCheckouts);
                                        UsageLogHelper.AddUsageLogEntry("Startup", "LicenseLimits", false, 2, null, log);
                                    }
                                }

                                // The step is marked complete only when CheckFlexLmLicenseFeatures
                                // returns true.
                                SetCompletedStep(StartupSteps.CheckFlexLmLicenses);
                            }
                        }
                    }
                }
            }

            // Besides RunDatabaseValidation, this is where the not-ready message is cleared.
            // Without it, a message from an earlier failure would stay after the application
            // became ready.
            if (ApplicationReady && ApplicationNotReadyText != null)
            {
                ApplicationNotReadyText = null;
            }
        }
        /// <summary>
        /// Builds the not-ready page HTML for an unreachable data directory, naming the configured
        /// DataDir and the Windows account the process runs as. It sets no failed step itself.
        /// </summary>
        public void SetApplicationNotReadyDataDir(object sender, EventArgs e)
        {
            string winIdentity = WindowsIdentity.GetCurrent().Name.ToString();
            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            var shortMsg = string.Format("Please check that the data directory exists and that the application is running as a user with read and write permissions for it.\r\nData Directory: {0}\r\nRunning as:     {1}" +
                                         "\r\nLocal and built-in accounts are unlikely to have permissions on network drives. You may need to change the IIS app pool identity of this web application to a user with permission.", dataDir, winIdentity);

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<h4>Failed to access data directory</h4>");
            sb.AppendFormat("<pre style='white-space: pre-wrap; min-height: 100px; max-height: 300px; overflow-wrap: break-word; word-break:normal;'>{0}</pre>", shortMsg);
            ApplicationNotReadyText = sb.ToString();
        }
        /// <summary>
        /// Handler for ConnectionOpenFail, also called directly by Application_Start. It shows the
        /// friendly provider name, the Data Source from the connection string and the helper's last
        /// connection error as HTML. AccessDatabase is marked failed only while the application is
        /// not ready; after that only the message changes.
        /// </summary>
        public void SetApplicationNotReadyDb(object sender, EventArgs e)
        {
            ConnectionStringSettings ConnSettings = ConfigurationManager.ConnectionStrings["DefaultConnection"];
            // Providers other than the two matched below are shown under their configured
            // invariant name.
            string provider = ConnSettings.ProviderName;
            if (String.Compare(ConnSettings.ProviderName, "System.Data.SqlClient", true) == 0)
            {
                provider = "Microsoft SQL Server";
            }
            else if (String.Compare(ConnSettings.ProviderName, "System.Data.SQLite", true) == 0)
            {
                provider = "SQLite";
            }
            string dataSrc = null;
            // The Data Source value runs to the next semicolon or the end of the string. "Data
            // Source=C:\db.sqlite;Version=3;" gives "C:\db.sqlite".
            var regex = new Regex("Data Source=([^;]+)", RegexOptions.IgnoreCase);
            var match = regex.Match(ConnSettings.ConnectionString);
            if (match.Success)
            {
                dataSrc = match.Groups[1].Value;
            }
            var shortMsg = string.Format("{0}\r\nDatabase Type: {1}\r\nData Source:   {2}", DatabaseConnectionHelper.LastConnectionError, provider, dataSrc);
            var title = "Failed to connect to database";
            var msg = "Please review the connection info below.";

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<h4>{0}</h4><p>{1}</p>", title, msg);
            sb.AppendFormat("<pre style='white-space: pre-wrap; min-height: 100px; max-height: 300px; overflow-wrap: break-word; word-break:normal;'>{0}</pre>", shortMsg);
            ApplicationNotReadyText = sb.ToString();

            if (!ApplicationReady)
            {
                SetFailedStep(StartupSteps.AccessDatabase);
            }
        }
        /// <summary>
        /// Works like SetApplicationNotReadyDb, but for a database that connects and cannot be read
        /// or written. The advice line depends on the mapped provider name, and
        /// TestReadWriteToDatabase is marked failed while the application is not ready.
        /// </summary>
        public void SetApplicationNotReadyDbPermission(object sender, EventArgs e)
        {
            ConnectionStringSettings ConnSettings = ConfigurationManager.ConnectionStrings["DefaultConnection"];
            string provider = ConnSettings.ProviderName;
            if (String.Compare(ConnSettings.ProviderName, "System.Data.SqlClient", true) == 0)
            {
                provider = "Microsoft SQL Server";
            }
            else if (String.Compare(ConnSettings.ProviderName, "System.Data.SQLite", true) == 0)
            {
                provider = "SQLite";
            }
            string dataSrc = null;
            var regex = new Regex("Data Source=([^;]+)", RegexOptions.IgnoreCase);
            var match = regex.Match(ConnSettings.ConnectionString);
            if (match.Success)
            {
                dataSrc = match.Groups[1].Value;
            }
            var shortMsg = string.Format("{0}\r\nDatabase Type: {1}\r\nData Source:   {2}", DatabaseConnectionHelper.LastConnectionError, provider, dataSrc);
            var title = "Failed to read/write to database";
            var msg = "Please review the connection info below.";

            if (provider == "Microsoft SQL Server")
            {
                msg = "Please check if the user that this web application is running as (or SQL user if credentials rather than integrated) has suffienct permissions on the database instance.";
            }
            else if (provider == "SQLite")
            {
                msg = "Please check if the user that this web application is running as has sufficient permissions on the database file.";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<h4>{0}</h4><p>{1}</p>", title, msg);
            sb.AppendFormat("<pre style='white-space: pre-wrap; min-height: 100px; max-height: 300px; overflow-wrap: break-word; word-break:normal;'>{0}</pre>", shortMsg);
            ApplicationNotReadyText = sb.ToString();

            if (!ApplicationReady)
            {
                SetFailedStep(StartupSteps.TestReadWriteToDatabase);
            }
        }
        /// <summary>
        /// Validates the database only when ValidateDatabaseOnStart parses as true; otherwise it
        /// returns true without checks, and the step completes. Under _DbSetupLock it creates
        /// missing tables and compares the schema with the models. If they differ, it makes one
        /// update attempt and validates again. The result is false only if problems remain after
        /// that second pass.
        /// </summary>
        public bool RunDatabaseValidation()
        {
            bool validateDb = false;
            // A missing or unparsable setting leaves validateDb false.
            bool.TryParse(ConfigurationManager.AppSettings["ValidateDatabaseOnStart"], out validateDb);
            bool isValid = true;
            using (var appDbContext = new ApplicationDbContext())
            {
                DateTime now = DateTime.Now;

                if (validateDb)
                {
                    lock (_DbSetupLock)
                    {
                        List<string> errors = new List<string>();
                        List<string> problems = new List<string>();
                        try
                        {
                            DatabaseIntegrityHelper dbIntegrityHelper = new DatabaseIntegrityHelper();

                            // Needs to create any missing tables
                            string provider = ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName;

                            int appTablesCreated = 0;
                            dbIntegrityHelper.EnsureAllTablesExistMain(appDbContext, provider, ref errors, ref appTablesCreated);

                            bool validModel = dbIntegrityHelper.ValidateDatabaseAgainstModels(appDbContext, provider, ref problems);
                            if (!validModel)
                            {
                                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Startup", "ValidateDatabase", false, 1, null, string.Join("\r\n", problems));

                                string logDetailsCreate = null;
                                // Only one update attempt is made before validating again.
                                dbIntegrityHelper.AttemptToUpdateDatabase(appDbContext, provider, true, ref logDetailsCreate);

                                // Cleared so the second validation lists only what is still wrong.
                                problems.Clear();
                                dbIntegrityHelper.ValidateDatabaseAgainstModels(appDbContext, provider, ref problems);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Something went wrong validating db or creating missing tables
                            string exStr = ExceptionUtility.WriteExceptionToString(ex);
                            // An exception is logged but does not by itself make the result false.
                            // The outcome then depends on what problems held when the exception
                            // was thrown.
                            UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Startup", "ValidateDatabase exception", false, 1, null, exStr);
                        }

                        string logDetails = string.Format("{0}\r\nTime taken: {1}", (problems.Count > 0 ? string.Join(", ", problems.ToArray()) : "Database looks valid"), DateTime.Now.Subtract(now));
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Startup", "ValidateDatabase", false, 1, null, logDetails);

                        StringBuilder errorSb = new StringBuilder();
                        // Errors from creating tables do not affect the result. Their HTML reaches
                        // ApplicationNotReadyText only when there are also validation problems
                        // below.
                        if (errors.Count > 0)
                        {
                            errorSb.Append("<h4>Ensure required tables exist errors</h4>");
                            errorSb.Append("<ul>");
                            foreach (string err in errors)
                            {
                                errorSb.AppendFormat("<li>{0}</li>", err);
                            }
                            errorSb.Append("</ul>");
                        }
                        if (problems.Count > 0)
                        {
                            isValid = false;

                            errorSb.Append("<h4>Database validation errors</h4>");
                            errorSb.Append("<ul>");
                            foreach (string prob in problems)
                            {
                                errorSb.AppendFormat("<li>{0}</li>", prob);
                            }
                            errorSb.Append("</ul>");
                            errorSb.Append("<p>This will have occured because of an unexpected change to the underlying database or that an updated version of this TVP has been installed but the database has not been updated.</p>");

                            ApplicationNotReadyText = errorSb.ToString();

                            bool dbManageAllowed = false;
                            if (bool.TryParse(ConfigurationManager.AppSettings["AllowManageDatabase"], out dbManageAllowed) && dbManageAllowed)
                            {
                                StringBuilder errorSb2 = new StringBuilder();
                                errorSb2.Append("<p>For help resolving this issue please visit the following page:</p>");
                                var scriptpath = VirtualPathUtility.ToAbsolute("~");
                                // Root "/" gives "/ARWebserver/Manage/Database", and root "/tvp"
                                // gives "/tvp/ARWebserver/Manage/Database".
                                var baseUrl = scriptpath + (scriptpath.EndsWith("/") ? "" : "/");
                                string dbMgmtUrl = baseUrl + "ARWebserver/Manage/Database";
                                errorSb2.AppendFormat("<a class='btn btn-default' href='{0}'>Startup Troubleshooter</a>", dbMgmtUrl);
                                ApplicationNotReadyText2 = errorSb2.ToString();
                            }
                        }
                        else if (problems.Count == 0)
                        {
                            // A clean validation clears any earlier not-ready text, including a
                            // connection error message.
                            ApplicationNotReadyText = null;
                        }
                    }
                }
            }
            return isValid;
        }
        /// <summary>
        /// Proves read and write access by adding a LoggedEvent, saving, reading the newest row by
        /// Id, then removing the test row and saving again. Any exception gives false. When the
        /// step is already complete, the body is skipped and the result is false, so callers check
        /// the flag first, as RunStartupStepsIfNecessary does.
        /// </summary>
        public bool TestReadWriteToDatabase()
        {
            bool dbCanRead = false;
            bool dbCanReadWrite = false;
            lock (_DbSetupLock)
            {
                if (!HasCompletedStep(StartupSteps.TestReadWriteToDatabase))
                {
                    try
                    {
                        using (var appDbContext = new ApplicationDbContext())
                        {
                            var logAttempt = appDbContext.LoggedEvents.Add(new LoggedEvent() { Category = "Write Test", Name = "Write Test", DateTime = DateTime.Now, Importance = 0, IsUserAction = false, UserId = null, SuppliedData = null });
                            appDbContext.SaveChanges();
                            // Any row counts as a successful read, not only the row just inserted.
                            if (appDbContext.LoggedEvents.OrderByDescending(a => a.Id).FirstOrDefault() != null)
                                dbCanRead = true;
                            // Removing the tracked entity and saving deletes the test row again,
                            // leaving the table as it was.
                            appDbContext.LoggedEvents.Remove(logAttempt);
                            appDbContext.SaveChanges();
                            dbCanReadWrite = true;
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            return (dbCanRead && dbCanReadWrite);
        }
        /// <summary>
        /// Under _DbSetupLock, fills required rows through DatabaseIntegrityHelper, then fills the
        /// model table from conversion logs and downloads, and logs the collected lines. The caller
        /// marks PopulateDatabase complete after this returns. Exceptions are not caught here.
        /// </summary>
        public void AddRequiredDataToDatabase()
        {
            lock (_DbSetupLock)
            {
                if (!HasCompletedStep(StartupSteps.PopulateDatabase))
                {
                    List<string> logged = new List<string>();
                    DatabaseIntegrityHelper dbIntegrityHelper = new DatabaseIntegrityHelper();
                    dbIntegrityHelper.AddRequiredDataToDatabase(ref logged);
                    TeamcenterHelper.PopulateTeamcenterModelsTableFromConversionLogAndDownloads();

                    UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Startup", "PopulateDatabase", false, 1, null, string.Join("\r\n", logged));
                }
            }
        }
        /// <summary>
        /// Creates missing indexes for the configured provider. Unlike the populate step, this
        /// method records completion or failure itself, and it logs an exception to both the usage
        /// log and the log file instead of passing it on.
        /// </summary>
        public void AddIndexesToDatabase()
        {
            lock (_DbSetupLock)
            {
                if (!HasCompletedStep(StartupSteps.EnsureDatabaseIndexes))
                {
                    // Create any missing indices in db, this could take a while
                    try
                    {
                        List<string> logged = new List<string>();
                        string provider = ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName;
                        DatabaseIntegrityHelper helper = new DatabaseIntegrityHelper();
                        helper.EnsureDatabaseIndexes(provider, ref logged);

                        SetCompletedStep(StartupSteps.EnsureDatabaseIndexes);
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Startup", "EnsureDatabaseIndexes", false, 1, null, string.Join("\r\n", logged));
                    }
                    catch (Exception ex)
                    {
                        string excstr = ExceptionUtility.WriteExceptionToString(ex);
                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupChecks (EnsureDatabaseIndexes)", "Error", false, 2, null, excstr);
                        ExceptionUtility.LogExceptionToFile(ex, "EnsureDatabaseIndexes");

                        SetFailedStep(StartupSteps.EnsureDatabaseIndexes);
                    }
                }
            }
        }
        /// <summary>
        /// Collects licence feature counts and timings and writes them to the usage log in four
        /// groups: main features, read-leg inputs when CheckReadLegLicensesOnStartup is true,
        /// write-leg outputs and TPM features. It also sets AvailableInputs and AvailableOutputs to
        /// the formats that have both installed software and a licence. Every path that completes
        /// returns true; exceptions from the licence manager pass up to RunStartupStepsIfNecessary.
        /// </summary>
        public bool CheckFlexLmLicenseFeatures()
        {
            bool cancelStart = false;
            int count = 0;
            // Each stage adds its own key once per call, so the dictionary never sees a duplicate
            // key.
            Dictionary<string, TimeSpan> timings = new Dictionary<string, TimeSpan>();
            DateTime dttmp = DateTime.Now;
            // The count comes back through ref and is used only in the summary line.
            FlexLicManager.CheckFeatureCounts(ref count);
            timings.Add("MainFeatures", DateTime.Now.Subtract(dttmp));
            StringBuilder sb = new StringBuilder();
            foreach (FlexLmFeatureBasicInfo feature in FlexLicManager.FeatureCounts)
            {
                if (!cancelStart)
                {
                    // Features with a zero count are listed without an expiry. Expiry dates use
                    // the current culture's short date format "d".
                    if (feature.Count == 0)
                    {
                        sb.AppendLine(string.Format("{0}:\r\n  Count={1}", feature.Name, feature.Count));
                    }
                    else
                    {
                        if (feature.ExpiryDate != null)
                        {
                            sb.AppendLine(string.Format("{0}:\r\n  Count={1}\r\n  Expiry={2}", feature.Name, feature.Count, (feature.ExpiryDate.Value).ToString("d")));
                        }
                        else
                        {
                            sb.AppendLine(string.Format("{0}:\r\n  Count={1}", feature.Name, feature.Count));
                        }
                    }
                }
                else
                {
                    if (feature.Count == 0)
                    {
                        UsageLogHelper.AddUsageLogEntry("Startup", "FlexLmFeatureCount", false, 2, null, string.Format("{0}: Count={1}", feature.Name, feature.Count));
                    }
                    else
                    {
                        if (feature.ExpiryDate != null)
                        {
                            UsageLogHelper.AddUsageLogEntry("Startup", "FlexLmFeatureCount", false, 2, null, string.Format("{0}: Count={1} Expiry={2}", feature.Name, feature.Count, (feature.ExpiryDate.Value).ToString("d")));
                        }
                        else
                        {
                            UsageLogHelper.AddUsageLogEntry("Startup", "FlexLmFeatureCount", false, 2, null, string.Format("{0}: Count={1}", feature.Name, feature.Count));
                        }
                    }
                }
            }
            sb.AppendFormat("Checked {0} FlexLm license features in {1}", count, timings["MainFeatures"]);
            UsageLogHelper.AddUsageLogEntry("Startup", "FlexLmFeatureCount", false, 2, null, sb.ToString());

            FlexLicManager.GetLicensableFeatures();

            // Check Read Leg Licenses
            bool parseReadLegs = false;
            bool.TryParse(ConfigurationManager.AppSettings["CheckReadLegLicensesOnStartup"], out parseReadLegs);
            if (parseReadLegs)
            {
                count = 0;
                dttmp = DateTime.Now;
                FlexLicManager.GetLicensedInputs(ref count);
                timings.Add("CadverterRead", DateTime.Now.Subtract(dttmp));
                StringBuilder sb2 = new StringBuilder();
                sb2.AppendLine("Found Converter read leg licenses for:");
                foreach (string supportedType in FlexLicManager.LicensedInputs)
                {
                    sb2.AppendLine(supportedType);
                }
                sb2.AppendFormat("Checked {0} FlexLm license features in {1}", count, timings["CadverterRead"]);
                UsageLogHelper.AddUsageLogEntry("Startup", "LicensedInputs", false, 2, null, sb2.ToString().Trim());

                // Only formats that have both software and a read licence are kept, in the order
                // GetInputsWithSoftware returns them.
                AvailableInputs = FileConversionHelper.GetInputsWithSoftware().Where(a => FlexLicManager.LicensedInputs.Contains(a)).ToArray();
            }

            // Check Write Leg Licenses
            count = 0;
            string outputsError = null;
            dttmp = DateTime.Now;
            FlexLicManager.GetLicensedOutputs(ref count, ref outputsError);
            timings.Add("CadverterWrite", DateTime.Now.Subtract(dttmp));
            StringBuilder sb3 = new StringBuilder();
            sb3.AppendLine("Found Converter write leg licenses for:");
            foreach (string supportedType in FlexLicManager.LicensedOutputs)
            {
                sb3.AppendLine(supportedType);
            }
            sb3.AppendFormat("Checked {0} FlexLm license features in {1}", count, timings["CadverterWrite"]);
            UsageLogHelper.AddUsageLogEntry("Startup", "LicensedOutputs", false, 2, null, sb3.ToString().Trim());

            string[] availableOutputs = FileConversionHelper.GetOutputsWithSoftware();
            // Example: software for X and Y with licences for Y and Z gives AvailableOutputs [Y].
            // Below, Z is logged as licensed without software and X as software without a licence.
            AvailableOutputs = availableOutputs.Where(a => FlexLicManager.LicensedOutputs.Contains(a)).ToArray();

            UsageLogHelper.AddUsageLogEntry("Startup", "AvailableOutputs", false, 2, null, string.Format("Found software and licensing for the following output formats:\r\n{0}.", string.Join(", ", AvailableOutputs)));

            string[] outputsWithoutSoftware = FlexLicManager.LicensedOutputs.Where(a => !availableOutputs.Contains(a)).ToArray();
            string[] outputsWithoutLicensing = availableOutputs.Where(a => !FlexLicManager.LicensedOutputs.Contains(a)).ToArray();
            UsageLogHelper.AddUsageLogEntry("Startup", "NonAvailableOutputs", false, 2, null, string.Format("Found license but no software for:\r\n{0}.\r\nFound software but no license for:\r\n{1}.", string.Join(", ", outputsWithoutSoftware), string.Join(", ", outputsWithoutLicensing)));

            // Check TPM Licenses
            count = 0;
            dttmp = DateTime.Now;
            FlexLicManager.GetTpmFeatureCounts(ref count);
            timings.Add("FlexLmFeaturesForTPM", DateTime.Now.Subtract(dttmp));

            StringBuilder sb4 = new StringBuilder();
            // Only features whose names begin with "TPM" are listed, read from FeatureCounts after
            // GetTpmFeatureCounts.
            foreach (FlexLmFeatureBasicInfo feature in FlexLicManager.FeatureCounts.Where(a => a.Name.StartsWith("TPM")))
            {
                if (!cancelStart)
                {
                    if (feature.Count == 0)
                    {
                        sb4.AppendLine(string.Format("{0}: Count={1}", feature.Name, feature.Count));
                    }
                    else
                    {
                        if (feature.ExpiryDate != null)
                        {
                            sb4.AppendLine(string.Format("{0}: Count={1} Expiry={2}", feature.Name, feature.Count, (feature.ExpiryDate.Value).ToString("d")));
                        }
                        else
                        {
                            sb4.AppendLine(string.Format("{0}: Count={1}", feature.Name, feature.Count));
                        }
                    }
                }
                else
                {
                    if (feature.Count == 0)
                    {
                        UsageLogHelper.AddUsageLogEntry("Startup", "FlexLmFeatureCount", false, 2, null, string.Format("{0}: Count={1}", feature.Name, feature.Count));
                    }
                    else
                    {
                        if (feature.ExpiryDate != null)
                        {
                            UsageLogHelper.AddUsageLogEntry("Startup", "FlexLmFeatureCount", false, 2, null, string.Format("{0}: Count={1} Expiry={2}", feature.Name, feature.Count, (feature.ExpiryDate.Value).ToString("d")));
                        }
                        else
                        {
                            UsageLogHelper.AddUsageLogEntry("Startup", "FlexLmFeatureCount", false, 2, null, string.Format("{0}: Count={1}", feature.Name, feature.Count));
                        }
                    }
                }
            }
            sb4.AppendFormat("Checked {0} FlexLm license features in {1}", count, timings["FlexLmFeaturesForTPM"]);
            UsageLogHelper.AddUsageLogEntry("Startup", "TpmFeatures", false, 2, null, sb4.ToString());

            return true;
        }
        /// <summary>
        /// Runs only when ExternalFileProcessingHelper exists and files are processed locally. Over
        /// one socket client it runs all health checks, optionally starts the two Windows services,
        /// makes sure the scripts are set up and applies job server limits. The checks are rerun
        /// after any change, so the HealthAnalyser flags stay current. Each part catches its own
        /// errors into checksLog, which goes to the usage log as one entry.
        /// </summary>
        public void RunTpmHealthChecks()
        {
            if (ExternalFileProcessingHelper != null && !ExternalFileProcessingHelper.ProcessFilesOnExternalServer)
            {
                var checksLog = new List<string>();
                DateTime watch = DateTime.Now;
                using (Logic.TpmSocket.SocketConnectionToTpm client = new Logic.TpmSocket.SocketConnectionToTpm())
                {
                    HealthAnalyser.RunAllTpmHealthChecks(client);
                    checksLog.Add(string.Format("Ran all checks in {0}.", DateTime.Now.Subtract(watch).ToString()));

                    #region Start services
                    bool startIfNotRunning = false;
                    bool.TryParse(ConfigurationManager.AppSettings["Tpm_StartServicesOnStartup"], out startIfNotRunning);
                    if (startIfNotRunning)
                    {
                        try
                        {
                            bool anyServiceStarted = false;
                            // Start Master Service
                            if (HealthAnalyser.TpmMasterExists && !HealthAnalyser.TpmMasterRunning)
                            {
                                // The master service is started only when it exists and is not
                                // running.
                                watch = DateTime.Now;
                                bool started = WindowsServiceHelper.StartService("TPM Master Service");
                                if (started)
                                {
                                    checksLog.Add(string.Format("Started TPM Master Service in {0}.", DateTime.Now.Subtract(watch).ToString()));
                                    anyServiceStarted = true;
                                }
                                else
                                {
                                    checksLog.Add(string.Format("Failed to start TPM Master Service in {0}.", DateTime.Now.Subtract(watch).ToString()));
                                }
                            }

                            // Start Job Service
                            if (HealthAnalyser.TpmJobExists && !HealthAnalyser.TpmJobRunning && !HealthAnalyser.TpmJobRunningAsProcess)
                            {
                                // The job service is also skipped when the job server is already
                                // running as a plain process.
                                watch = DateTime.Now;
                                bool started = WindowsServiceHelper.StartService("TPM Job Service");
                                if (started)
                                {
                                    checksLog.Add(string.Format("Started TPM Job Service in {0}.", DateTime.Now.Subtract(watch).ToString()));
                                    anyServiceStarted = true;
                                }
                                else
                                {
                                    checksLog.Add(string.Format("Failed to start TPM Job Service in {0}.", DateTime.Now.Subtract(watch).ToString()));
                                }
                            }
                            // A rerun refreshes the running flags that are logged below.
                            if (anyServiceStarted)
                            {
                                watch = DateTime.Now;
                                HealthAnalyser.RunAllTpmHealthChecks(client);
                                checksLog.Add(string.Format("Ran all checks in {0}.", DateTime.Now.Subtract(watch).ToString()));
                            }
                        }
                        catch (Exception ex)
                        {
                            var exstr = ExceptionUtility.WriteExceptionToString(ex);
                            checksLog.Add(string.Format("Failed to start TPM service(s). Server will be running as a user who doesn't have permission to do so.\r\n  {0}", exstr));
                        }
                    }
                    #endregion Start services

                    checksLog.Add(string.Format("TPM master server service is {0}running.", !HealthAnalyser.TpmMasterRunning ? "not " : ""));
                    checksLog.Add(string.Format("TPM job server service is {0}running.", !HealthAnalyser.TpmJobRunning ? "not " : ""));
                    checksLog.Add(string.Format("TPM job server process is {0}running.", !HealthAnalyser.TpmJobRunningAsProcess ? "not " : ""));

                    #region Ensure scripts are setup
                    bool tpmSetupOnStart = false;
                    bool.TryParse(ConfigurationManager.AppSettings["TPM_EnsureScriptsUpToDateOnStartup"], out tpmSetupOnStart);
                    try
                    {
                        bool alteredScripts = false;
                        // EnsureTpmSetup is always called; the setting only sets its second
                        // argument. alteredScripts tells whether the checks must be rerun.
                        HealthAnalyser.EnsureTpmSetup(client, tpmSetupOnStart, ref alteredScripts);
                        if (alteredScripts)
                        {
                            watch = DateTime.Now;
                            HealthAnalyser.RunAllTpmHealthChecks(client);
                            checksLog.Add(string.Format("Ran all checks in {0}.", DateTime.Now.Subtract(watch).ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        var exstr = ExceptionUtility.WriteExceptionToString(ex);
                        checksLog.Add(string.Format("Failed to setup TPM. Server will be running as a user who doesn't have permission to do so.\r\n  {0}", exstr));
                    }
                    #endregion

                    #region Ensure scripts use job server limits in appconfig
                    bool setTpmServerLimits = false;
                    bool.TryParse(ConfigurationManager.AppSettings["Tpm_SetJobServerLimitsOnStartup"], out setTpmServerLimits);
                    if (setTpmServerLimits)
                    {
                        try
                        {
                            // int.TryParse writes 0 on failure, so the default of 2 is set again.
                            // A parsed 0 or a negative number is raised to 1 below.
                            int maxJobs = 2;
                            if (!int.TryParse(ConfigurationManager.AppSettings["Tpm_JobServerMaxJobs"], out maxJobs))
                            {
                                maxJobs = 2;
                            }
                            if (maxJobs < 1)
                            {
                                // Has to be at least 1
                                maxJobs = 1;
                            }

                            var processNames = DraroTra.Logic.HealthAnalyser.scriptNames;
                            var tmpDict = new Dictionary<string, int>();
                            // Keys are script names without their extension. Two scripts that
                            // differ only by extension make Add throw, and the catch below logs
                            // that as a setup failure.
                            foreach (string processName in processNames)
                            {
                                tmpDict.Add(System.IO.Path.GetFileNameWithoutExtension(processName), 1);
                            }
                            // Loops over a copy of the keys, because assigning to the dictionary
                            // while enumerating its Keys would throw.
                            foreach (string processName in tmpDict.Keys.ToArray())
                            {
                                // Each limit comes from Tpm_JobServerProcessLimit_ followed by the
                                // script name, defaulting to 1, with negatives raised to 0. A
                                // script "convert.bat" reads Tpm_JobServerProcessLimit_convert.
                                var procName = string.Format("Tpm_JobServerProcessLimit_{0}", processName);
                                int maxProcsOfProcType = 1;
                                if (!int.TryParse(ConfigurationManager.AppSettings[procName], out maxProcsOfProcType))
                                {
                                    maxProcsOfProcType = 1;
                                }
                                if (maxProcsOfProcType < 0)
                                {
                                    maxProcsOfProcType = 0;
                                }
                                tmpDict[processName] = maxProcsOfProcType;
                            }
                            bool success = HealthAnalyser.SetTpmJobServerLimits(client, maxJobs, tmpDict);
                            var sb = new StringBuilder();
                            if (success)
                            {
                                sb.AppendFormat("TPM job service max jobs = {0}.", maxJobs);
                                foreach (string procName in tmpDict.Keys)
                                {
                                    sb.AppendFormat("\r\n'{0}' processes limit = {1}.", procName, tmpDict[procName]);
                                }
                                checksLog.Add(sb.ToString());
                            }
                            else
                            {
                                checksLog.Add("Failed to get/set TPM job server limits");
                            }
                        }
                        catch (Exception ex)
                        {
                            var exstr = ExceptionUtility.WriteExceptionToString(ex);
                            checksLog.Add(string.Format("Failed to setup TPM job server(s).\r\n  {0}", exstr));
                        }
                    }
                    #endregion Ensure scripts use job server limits in appconfig
                } // End using socket connection to tpm

                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Startup", "CheckTpmHealth", false, 1, null, string.Join("\r\n", checksLog));
            }
        }

        public void CheckCustomerLogoDate()
        {
            // The path is DataDir\UserData\CompanyLogo\Logo.png. Path.Combine throws when the
            // DataDir setting is absent, since it is then null.
            var logoPath = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "UserData", "CompanyLogo"), "Logo.png");
            if (logoPath != null && File.Exists(logoPath))
            {
                CustomerLogoChangeDateTime = File.GetLastWriteTime(logoPath);
            }
            else
            {
                // With no logo file, the current time is used.
                CustomerLogoChangeDateTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Starts two tasks and returns at once without waiting. One builds ClientAppMarkup from
        /// ClientAppLinks.config; the other updates the client app preferences in the database from
        /// ClientAppPreferences.config, passing false for both flags. Exceptions in these tasks are
        /// not observed here.
        /// </summary>
        public void CheckConfigXmlContent()
        {
            var clientAppTask = new Task(() =>
            {
                ClientAppMarkup = WebApplication1.Logic.ClientAppMarkupGenerator.GenerateMarkup(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientAppLinks.config"));
            });
            clientAppTask.Start();

            var preferencesTask = new Task(() =>
            {
                var clientAppPreferencesConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientAppPreferences.config");
                using (var appDbContext = new ApplicationDbContext())
                {
                    ClientAppPreferenceHelper.UpdateClientAppPreferencesFromXml(appDbContext, clientAppPreferencesConfig, false, false);
                }
            });
            preferencesTask.Start();
        }
        /// <summary>
        /// For each FrontEnd and BackEnd external server row whose FoundCredentials is true, logs
        /// that credentials were found for this Windows user. Then, depending on whether this
        /// server is a front end, a back end or both, it logs the partner server URLs. It only
        /// writes log entries and changes no state.
        /// </summary>
        public void CheckCredentialManagerForExternalServerLogins()
        {
            var feUrls = new List<string>();
            var beUrls = new List<string>();
            var thisWindowsUser = WindowsIdentity.GetCurrent().Name;
            var srvExtDatatable = ExternalFileProcessingHelper.GetExternalServerDataTable();
            foreach (var extServType in new string[] { "FrontEnd", "BackEnd" })
            {
                foreach (DataRow extSrv in srvExtDatatable.Rows.Cast<DataRow>().Where(a => (a["Type"] as string) == extServType && (bool)a["FoundCredentials"]))
                {
                    var extSrvUrl = extSrv["URL"] as string;
                    var extSrvUser = extSrv["UserEmail"] as string;
                    UsageLogHelper.AddUsageLogEntry("StartUpCheck", "Processing", false, 0, null, string.Format("Found credentials for \"{0}\" external server \"{1}\" (User \"{2}\") in Windows Credential Manager for \"{3}\".", extServType, extSrvUrl, extSrvUser, thisWindowsUser));

                    if (extServType == "FrontEnd")
                    {
                        feUrls.Add(extSrvUrl);
                    }
                    if (extServType == "BackEnd")
                    {
                        beUrls.Add(extSrvUrl);
                    }
                }
            }

            var isFrontend = false;
            var isBackend = false;
            ExternalFileProcessingHelper.GetThisServerType(ref isFrontend, ref isBackend);
            if (isFrontend && beUrls.Count > 0)//Check backend servers only when this server is front end server
            {
                UsageLogHelper.AddUsageLogEntry("StartUpCheck", "Processing", false, 0, null, string.Format("Uploaded files to be processed on one of the external servers: {0}", string.Join(", ", beUrls)));
            }

            if (isBackend && feUrls.Count > 0)//Check frontend servers only when this server is backend server
            {
                UsageLogHelper.AddUsageLogEntry("StartUpCheck", "Processing", false, 0, null, string.Format("Processed files can be sent to one of the external servers: {0}", string.Join(", ", feUrls)));
            }
        }
        public void CheckForExpiredLicenses()
        {
        }
        /// <summary>
        /// Writes one zero byte at the start of a file named testwriteaccess in DataDir, creating
        /// the file if missing and leaving it in place. On failure, error receives the exception
        /// text and the result is false. On success, error is left as it was passed in.
        /// </summary>
        public static bool TestWriteAccessToDataDir(ref string error)
        {
            bool ok = false;
            try
            {
                using (FileStream fs = new FileStream(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "testwriteaccess"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Seek(0, SeekOrigin.Begin);
                    fs.Write(new byte[1], 0, 1);
                    fs.Flush();
                }
                ok = true;
            }
            catch (Exception testWriteAccessEx)
            {
                string exString = ExceptionUtility.WriteExceptionToString(testWriteAccessEx);
                error = exString;
            }
            return ok;
        }
        /// <summary>
        /// Public way to mark ValidateDatabase complete from outside this class. As with
        /// SetCompletedStep, this also clears the step's failed bit.
        /// </summary>
        public static void SetValidateOk()
        {
            SetCompletedStep(StartupSteps.ValidateDatabase);
        }
        /// <summary>
        /// Also clears the step's failed bit, so a step that succeeds on retry no longer counts
        /// toward ApplicationStartUpError.
        /// </summary>
        private static void SetCompletedStep(StartupSteps step)
        {
            lock (_StepUpdateLock)
            {
                if (!_StartupStepsCompleted.HasFlag(step))
                {
                    _StartupStepsCompleted |= step;
                }
                if (_StartupStepsFailed.HasFlag(step))
                {
                    _StartupStepsFailed &= ~step;
                }
            }
        }
        /// <summary>
        /// Leaves the completed bit alone, so a step can be both complete and failed, and
        /// ApplicationStartUpError then reports true.
        /// </summary>
        private static void SetFailedStep(StartupSteps step)
        {
            lock(_StepUpdateLock)
            {
                if (!_StartupStepsFailed.HasFlag(step))
                {
                    _StartupStepsFailed |= step;
                }
            }
        }
        /// <summary>
        /// HasFlag with a combined value is true only when every bit in it is set, and for None it
        /// is always true.
        /// </summary>
        public static bool HasCompletedStep(StartupSteps step)
        {
            bool has = false;
            lock(_StepUpdateLock)
            {
                has = _StartupStepsCompleted.HasFlag(step);
            }
            return has;
        }
        public static bool HasFailedStep(StartupSteps step)
        {
            bool has = false;
            lock (_StepUpdateLock)
            {
                has = _StartupStepsFailed.HasFlag(step);
            }
            return has;
        }
        /// <summary>
        /// Reads the linker time stamp from the calling assembly's PE file. The int at offset 60
        /// gives the PE header position, and the int 8 bytes past that position holds seconds since
        /// 1 January 1970. Only the whole hours of the local UTC offset are then added.
        /// </summary>
        private DateTime RetrieveLinkerTimestamp()
        {
            string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            byte[] b = new byte[2048];
            System.IO.Stream s = null;

            try
            {
                s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // Only the first 2048 bytes are read, so the PE header must start within them for
                // the offsets below to work.
                s.Read(b, 0, 2048);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }

            int i = System.BitConverter.ToInt32(b, c_PeHeaderOffset);
            int secondsSince1970 = System.BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds(secondsSince1970);
            // Only hours are added, so a +5:30 offset adds 5 hours and the half hour is lost.
            dt = dt.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(dt).Hours);

            return dt;
        }
    }
}
