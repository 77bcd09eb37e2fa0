/*
 * Wraps a FlexLm client to check web application and enterprise license features out and back in,
 * and to read per-feature counts from a license server, keeping the results in fields that the
 * public properties and the Can* checks read later. Settings in appSettings, read once in the
 * constructor, choose between the older and the 2021 licensing scheme, and that choice sets the
 * feature names used almost everywhere. Counts gathered by GetAndSaveFeatureCount and
 * CheckFeatureCounts go into one shared list, so the count-based Can* checks return false until a
 * counting method has filled it. Checkout and check-in calls run one at a time under one static
 * lock, while writes of the cached results happen under a second static lock. A background task
 * can retry the web application checkout until it succeeds or is cancelled, and server reconnect
 * events switch the web application flag off and on.
 */
using FlexLm1117;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraroTra.Logic
{
    // NB. FlexLm should be started after rest of Application_Start() has finished for error handling reasons!
    public class FlexLmLicenseManager
    {
        /// <summary>
        /// Static, so checkout and check-in calls are serialized across every instance in the
        /// process, not only within this one.
        /// </summary>
        private static object _FlexLmLicenseCheckoutLock = new object();

        private static object _LicenseCheckLock = new object();
        /// <summary>
        /// Static lock held while the checkout and check-in methods, the reconnect handlers,
        /// GetLicensedOutputs, GetLicensedInputs and GetAndSaveFeatureCount write cached state; the
        /// public getters read without taking it.
        /// </summary>
        private static object _UpdatePublicPropertyLock = new object();

        /// <summary>
        /// FlexLm client built from the configured license file path; every license server call in
        /// this class goes through it.
        /// </summary>
        private FlexLmNetClass _flex;

        /// <summary>
        /// Feature checked out for the web application, set once in the constructor from the scheme
        /// flag; the reconnect handlers compare incoming feature names against it.
        /// </summary>
        private string _WebApplicationLicenseFeature;

        private bool _IsWebApplicationLicensed;

        private DateTime? _WebApplicationLicenseExpiryDate;

        private string _WebApplicationLicenseInfo;

        private string _WebApplicationLicenseError;

        private bool _IsEnterpriseFeatureLicensed;

        private string _EnterpriseFeatureLicenseInfo;

        private string _EnterpriseFeatureLicenseError;
        /// <summary>
        /// Scheme flag from the "Licensing2021" setting; it selects feature names, versions of the
        /// catalog and which capability rules apply in nearly every member below.
        /// </summary>
        private bool _Lic2021 = false;
        /// <summary>
        /// Defaults here match the constructor fallbacks used when the settings are missing or
        /// cannot be parsed.
        /// </summary>
        private bool _DeviceBasedLicensing = true;
        private bool _UserBasedLicensing = false;
        public bool LicensingMode2021 => _Lic2021;
        public bool DeviceBasedLicensing => _DeviceBasedLicensing;
        public bool UserBasedLicensing => _UserBasedLicensing;
        public bool IsWebApplicationLicensed => _IsWebApplicationLicensed;

        public DateTime? WebApplicationLicenseExpiryDate => _WebApplicationLicenseExpiryDate;

        public string WebApplicationLicenseInfo => _WebApplicationLicenseInfo;

        public string WebApplicationLicenseError => _WebApplicationLicenseError;

        public bool IsEnterpriseFeatureLicensed => _IsEnterpriseFeatureLicensed;

        public string EnterpriseFeatureLicenseInfo => _EnterpriseFeatureLicenseInfo;

        public string EnterpriseFeatureLicenseError => _EnterpriseFeatureLicenseError;

        /// <summary>
        /// Sorted output format names from the last GetLicensedOutputs run; stays null until that
        /// method has run once.
        /// </summary>
        private string [] _LicensedOutputs;

        private string [] _LicensedInputs;

        /// <summary>
        /// Set to local time whenever the matching array is replaced.
        /// </summary>
        private DateTime? _LicensedOutputsCheckDateTime;

        private DateTime? _LicensedInputsCheckDateTime;

        public string [] LicensedOutputs => _LicensedOutputs;

        public string [] LicensedInputs => _LicensedInputs;

        /// <summary>
        /// Catalog built by GetLicensableFeatures; it must run before CmlLicenseFeatures is read,
        /// because OrderBy on a null array throws.
        /// </summary>
        private LicensableFeatureInfo [] _CmlLicenseFeatures;

        private DateTime? _CmlLicenseFeaturesCheckDateTime;

        /// <summary>
        /// Each read returns a new sorted array, so callers cannot reorder or replace entries in
        /// the cached catalog.
        /// </summary>
        public LicensableFeatureInfo [] CmlLicenseFeatures => _CmlLicenseFeatures.OrderBy(a => a.Name).ToArray();

        /// <summary>
        /// Cached count and expiry per license feature; GetAndSaveFeatureCount replaces an entry
        /// with the same name, while CheckFeatureCounts appends, and every Can* property and
        /// GetSavedFeatureBasicInfo search it by exact name.
        /// </summary>
        private List<FlexLmFeatureBasicInfo> _FeatureCountsForServer;

        /// <summary>
        /// Sorted snapshot copy, so callers see a stable order regardless of the order in which
        /// features were counted.
        /// </summary>
        public FlexLmFeatureBasicInfo [] FeatureCounts => _FeatureCountsForServer.OrderBy(a => a.Name).ToArray();

        /// <summary>
        /// Background retry task for the web application checkout; a new one is started only when
        /// this is null or has already completed.
        /// </summary>
        private Task _GetWebApplicationLicenseTask;

        /// <summary>
        /// Token source for the current retry task; the finalizer cancels through it.
        /// </summary>
        private CancellationTokenSource _GetWebApplicationLicenseTask_cts;
        private UserLicenseCheckoutManager _CheckoutManager;
        public UserLicenseCheckoutManager CheckoutManager => _CheckoutManager;

        /// <summary>
        /// Reads each boolean setting with TryParse, falling back to a fixed default when the key
        /// is missing or unparsable, then configures the client, sets the scheme-dependent feature
        /// name and defaults, and wires the reconnect handlers before creating the checkout
        /// manager.
        /// </summary>
        public FlexLmLicenseManager(string dataDir)
        {
            // The setting value goes straight to the client constructor; this class does not check
            // that a file exists at that path.
            var strLic = ConfigurationManager.AppSettings["TheoremLicenceFile"];
            _flex = new FlexLmNetClass(strLic);
            var bTemp = false;
            // TryParse also fails for a missing key, because the value is then null, so an absent
            // setting always reaches the else branch.
            if (Boolean.TryParse(ConfigurationManager.AppSettings["Licensing2021"], out bTemp))
            {
                _Lic2021 = bTemp;
            }
            else
            {
                _Lic2021 = false; // Default to none-2021 license
            }

            bTemp = false;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["DeviceBasedLicensing"], out bTemp))
            {
                _DeviceBasedLicensing = bTemp;
            }
            else
            {
                _DeviceBasedLicensing = true;
            }

            bTemp = false;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["UserBasedLicensing"], out bTemp))
            {
                _UserBasedLicensing = bTemp;
            }
            else
            {
                _UserBasedLicensing = false;
            }

            // The web application feature differs between the two schemes; the reconnect handlers
            // and both web application checkout methods depend on this value.
            _WebApplicationLicenseFeature = _Lic2021 ? "XR_Experience" : "DR_Experience";

            // When true, the client is told neither to reuse cached server values nor to read the
            // license location from the environment variable; when false or missing, the client
            // keeps its own defaults.
            bool bIgnoreFlexLmStoredReadValues = false;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["IgnoreFlexLmCacheAndEnvVar"], out bTemp))
            {
                bIgnoreFlexLmStoredReadValues = bTemp;
            }

            if (bIgnoreFlexLmStoredReadValues)
            {
                _flex.useCachedLicenseServerValues = false;
                _flex.ignoreEnvVarLicenseValue = true;
            }

            // Starting as licensed makes CheckoutEnterpriseLicense return true at once in the
            // older scheme, without any server call.
            if (!_Lic2021)
            {
                _IsEnterpriseFeatureLicensed = true; // If we're not in 2021 mode, Enterprise features are not used, so make them always enabled
            }

            // While the client is trying to reconnect for the web application feature, the cached
            // state turns unlicensed with a readable reason; events for any other feature are
            // ignored, and the count argument is not used.
            _flex.OnLicenseServerReconnectAttempt += (string feature, int features) =>
            {
                if (string.Compare(feature, _WebApplicationLicenseFeature) == 0)
                {
                    lock (_UpdatePublicPropertyLock)
                    {
                        _WebApplicationLicenseError = "Disconnected from FlexLm license server. Is the FlexLm license service running?";
                        _IsWebApplicationLicensed = false;
                    }
                }
            };

            // On reconnection the flag is restored and the error cleared directly, without a new
            // checkout; the expiry date from the earlier checkout is left unchanged.
            _flex.OnLicenseServerReconnected += (string feature, int features) =>
            {
                if (string.Compare(feature, _WebApplicationLicenseFeature) == 0)
                {
                    lock (_UpdatePublicPropertyLock)
                    {
                        _WebApplicationLicenseError = null;
                        _IsWebApplicationLicensed = true;
                    }
                }
            };

            // Zero these and we fill them when checking

            _FeatureCountsForServer = new List<FlexLmFeatureBasicInfo>();

            // The checkout manager is only created and exposed here; no method in this class calls
            // it.
            _CheckoutManager = new UserLicenseCheckoutManager(dataDir);
        }

        /// <summary>
        /// Requests cancellation of a still-running retry task so that its loop stops at its next
        /// cancellation check.
        /// </summary>
        ~FlexLmLicenseManager()
        {
            if (_GetWebApplicationLicenseTask_cts != null && !_GetWebApplicationLicenseTask.IsCompleted)
            {
                _GetWebApplicationLicenseTask_cts.Cancel(false);
            }
        }

        /// <summary>
        /// Returns true at once when already licensed; otherwise requests one seat of the web
        /// application feature at version 19 under the checkout lock and then publishes the
        /// outcome, error text, expiry and an info string with the elapsed time under the property
        /// lock. Only a return value of exactly 1 from the client counts as success.
        /// </summary>
        public bool CheckoutWebApplicationLicense()
        {
            bool res = false;
            DateTime? licExpDate = null;
            // The flag is read before any lock is taken, so two callers can both reach the server
            // call; the static checkout lock then makes them run one after the other.
            if (!IsWebApplicationLicensed)
            {
                string features = null;
                StringBuilder sbErrors = new StringBuilder();
                lock (_FlexLmLicenseCheckoutLock)
                {
                    var dtStart = DateTime.Now;
                    var count = 1;

                    string feature = _WebApplicationLicenseFeature;
                    // Checkout and check-in use version 19, while feature counts elsewhere use 20
                    // or 29.
                    var version = 19;
                    string errors = null;
                    List<FlexLmLicenseFeatureData> details = new List<FlexLmLicenseFeatureData>();
                    var checkedOut = 0;
                    try
                    {
                        // The client fills features with info text, errors with failure text and
                        // details with per-feature records through the ref parameters.
                        checkedOut = _flex.CheckoutLicenseFeatures(feature, version, count, ref features, ref errors, ref details);
                    }
                    catch (Exception ex)
                    {
                        var err = ExceptionUtility.WriteExceptionToString(ex);
                        StringBuilder sbMessage = new StringBuilder();
                        sbMessage.AppendFormat("Exception raised during web application feature checkout. {0}", err);
                        errors = sbMessage.ToString();
                        UsageLogHelper.AddUsageLogEntry("ServerLicensing", "FeatureCheckoutFail", false, (int)LogSeverity.Error, null, errors);
                    }

                    var dtDuration = DateTime.Now.Subtract(dtStart);
                    if (checkedOut == 1)
                    {
                        res = true;
                        // The expiry date is taken only when exactly one detail record comes back;
                        // with zero or several records it stays null.
                        if (details.Count == 1)
                        {
                            licExpDate = details[0].ExpiryDate;
                        }
                    }
                    else
                    {
                        // Both values are appended even when null, because AppendLine(null) writes
                        // only a line break, so a failure always leaves at least two line breaks
                        // in the error text.
                        sbErrors.AppendLine(features);
                        sbErrors.AppendLine(errors);
                    }

                    // Elapsed time is appended to the info text, so an info value "X" becomes "X",
                    // a line break, then "Time taken: " with the TimeSpan, for example
                    // 00:00:01.5000000.
                    if (features != null)
                    {
                        features += String.Format("\r\nTime taken: {0}", dtDuration);
                    }
                    else
                    {
                        features = String.Format("Time taken: {0}", dtDuration);
                    }
                }

                // Now update all public properties

                lock (_UpdatePublicPropertyLock)
                {
                    // Flag and expiry change only when the outcome differs from the cached flag,
                    // while error and info are always overwritten; after a success the error text
                    // is an empty string, not null.
                    if (res != _IsWebApplicationLicensed)
                    {
                        _IsWebApplicationLicensed = res;
                        _WebApplicationLicenseExpiryDate = licExpDate;
                    }

                    _WebApplicationLicenseError = sbErrors.ToString();
                    _WebApplicationLicenseInfo = features;
                }
            }
            else
            {
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Mirrors CheckoutWebApplicationLicense: returns true at once when not licensed; otherwise
        /// returns one seat at version 19 and clears the flag and expiry when the client reports
        /// exactly 1. The client call here is not wrapped in try, so an exception reaches the
        /// caller and leaves the cached state unchanged.
        /// </summary>
        public bool CheckinWebApplicationLicense()
        {
            bool res = false;
            if (IsWebApplicationLicensed)
            {
                string features = null;
                StringBuilder sbErrors = new StringBuilder();
                lock (_FlexLmLicenseCheckoutLock)
                {
                    string feature = _WebApplicationLicenseFeature;
                    var version = 19;
                    List<FlexLmLicenseFeatureData> details = new List<FlexLmLicenseFeatureData>();
                    var dtStart = DateTime.Now;
                    int checkedIn = _flex.CheckinLicenseFeatures(feature, version, 1, ref features);
                    var dtDuration = DateTime.Now.Subtract(dtStart);
                    if (checkedIn == 1)
                    {
                        res = true;
                    }
                    else
                    {
                        // On failure the error text holds the client info plus the elapsed time;
                        // after a success the time is not recorded anywhere.
                        sbErrors.AppendLine(features);
                        sbErrors.AppendLine(string.Format("Time taken: {0}", dtDuration));
                    }
                }

                lock (_UpdatePublicPropertyLock)
                {
                    // With res true and the flag true, the flag becomes false and the expiry null;
                    // when check-in fails, res is false and differs from the true flag, so the
                    // flag stays set.
                    if (res == _IsWebApplicationLicensed)
                    {
                        _IsWebApplicationLicensed = !res;
                        _WebApplicationLicenseExpiryDate = null;
                    }
                    _WebApplicationLicenseError = sbErrors.ToString();
                    _WebApplicationLicenseInfo = features;
                }
            }
            else
            {
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Fire-and-forget: returns at once. The task waits for delay, then tries a checkout; after
        /// each failure it sleeps for retry before checking for cancellation. A call while an
        /// earlier task is still running does nothing.
        /// </summary>
        public void GetWebAppLicenseRetryAsync(TimeSpan delay, TimeSpan retry)
        {
            // IsCompleted is also true for faulted and cancelled tasks, so any finished task
            // allows a new one to start.
            if (_GetWebApplicationLicenseTask == null ||
                _GetWebApplicationLicenseTask.IsCompleted ||
                _GetWebApplicationLicenseTask.IsFaulted)
            {
                // Each start replaces the token source, so the finalizer can cancel only the most
                // recent task.
                _GetWebApplicationLicenseTask_cts = new CancellationTokenSource();
                var _GetWebApplicationLicenseTask_ct = _GetWebApplicationLicenseTask_cts.Token;
                // LongRunning asks the scheduler for a dedicated thread, which suits a loop that
                // blocks in Thread.Sleep for long periods.
                TaskCreationOptions tco = TaskCreationOptions.LongRunning;

                _GetWebApplicationLicenseTask = new Task(() =>
                {
                    Thread.Sleep(delay); // Delay 

                    int maxTries = Int32.MaxValue;
                    int licenseRequestRetries = 0;
                    while (licenseRequestRetries < maxTries) // Just to avoid the entire thing running forever if something goes horribly wrong
                    {
                        // A successful checkout ends the loop; CheckoutWebApplicationLicense also
                        // returns true when the flag is already set, for example after a reconnect
                        // event.
                        if (CheckoutWebApplicationLicense())
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(retry); // Retry periodically
                        }

                        // Checked only after the retry sleep, so a cancellation can take up to one
                        // retry interval plus one checkout call to take effect.
                        if (_GetWebApplicationLicenseTask_ct.IsCancellationRequested)
                        {
                            break;
                        }
                    }

                    // If cancellation has been requested by now, this throws
                    // OperationCanceledException with the task's own token, so the task ends as
                    // Canceled rather than Faulted.
                    _GetWebApplicationLicenseTask_ct.ThrowIfCancellationRequested();
                }, _GetWebApplicationLicenseTask_ct, tco);
                // A task built with its constructor does not run until it is started explicitly.
                _GetWebApplicationLicenseTask.Start();
            }
        }

        /// <summary>
        /// Same flow as CheckoutWebApplicationLicense, but for the fixed enterprise feature and
        /// without storing an expiry date; in the older scheme the flag is already true, so it
        /// returns true without a server call.
        /// </summary>
        public bool CheckoutEnterpriseLicense()
        {
            bool res = false;
            if (!IsEnterpriseFeatureLicensed)
            {
                string features = null;
                StringBuilder sbErrors = new StringBuilder();
                lock (_FlexLmLicenseCheckoutLock)
                {
                    var dtStart = DateTime.Now;
                    var count = 1;

                    // This feature name is used regardless of the scheme flag, but the method
                    // reaches the server only when the flag is false, which the constructor leaves
                    // in place in the 2021 scheme.
                    string feature = "XR_Experience_ENT";
                    var version = 19;
                    string errors = null;
                    List<FlexLmLicenseFeatureData> details = new List<FlexLmLicenseFeatureData>();
                    var checkedOut = 0;
                    try
                    {
                        checkedOut = _flex.CheckoutLicenseFeatures(feature, version, count, ref features, ref errors, ref details);
                    }
                    catch (Exception ex)
                    {
                        var err = ExceptionUtility.WriteExceptionToString(ex);
                        StringBuilder sbMessage = new StringBuilder();
                        sbMessage.AppendFormat("Exception raised during enterprise feature checkout. {0}", err);
                        errors = sbMessage.ToString();
                        UsageLogHelper.AddUsageLogEntry("ServerLicensing", "FeatureCheckoutFail", false, (int)LogSeverity.Error, null, errors);
                    }

                    // The elapsed time is taken after a possible exception as well, so the info
                    // string always ends with the timing.
                    var dtDuration = DateTime.Now.Subtract(dtStart);
                    if (checkedOut == 1)
                    {
                        res = true;
                        if (details.Count == 1)
                        {
                            var licExpDate = details[0].ExpiryDate;
                        }
                    }
                    else
                    {
                        sbErrors.AppendLine(features);
                        sbErrors.AppendLine(errors);
                    }

                    if (features != null)
                    {
                        features += String.Format("\r\nTime taken: {0}", dtDuration);
                    }
                    else
                    {
                        features = String.Format("Time taken: {0}", dtDuration);
                    }
                }

                // Now update all public properties

                lock (_UpdatePublicPropertyLock)
                {
                    // Only the flag changes with the outcome here; the error and info strings are
                    // overwritten on every call that reaches the server.
                    if (res != _IsEnterpriseFeatureLicensed)
                    {
                        _IsEnterpriseFeatureLicensed = res;
                    }

                    _EnterpriseFeatureLicenseError = sbErrors.ToString();
                    _EnterpriseFeatureLicenseInfo = features;
                }
            }
            else
            {
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Returns one enterprise seat at version 19 and clears the flag when the client reports
        /// exactly 1; returns true at once when nothing is checked out. As with the web application
        /// check-in, a client exception is not caught here.
        /// </summary>
        public bool CheckinEnterpriseLicense()
        {
            bool res = false;
            if (IsEnterpriseFeatureLicensed)
            {
                string features = null;
                StringBuilder sbErrors = new StringBuilder();
                lock (_FlexLmLicenseCheckoutLock)
                {
                    var feature = "XR_Experience_ENT";
                    var version = 19;
                    string errors = null;
                    List<FlexLmLicenseFeatureData> details = new List<FlexLmLicenseFeatureData>();
                    int checkedIn = _flex.CheckinLicenseFeatures(feature, version, 1, ref features);
                    if (checkedIn == 1)
                    {
                        res = true;
                    }
                    else
                    {
                        sbErrors.AppendLine(String.Format("{0}: {1}", feature, errors));
                    }
                }

                lock (_UpdatePublicPropertyLock)
                {
                    // Same flip rule as the web application check-in: the flag is cleared only
                    // after a successful check-in.
                    if (res == _IsEnterpriseFeatureLicensed)
                    {
                        _IsEnterpriseFeatureLicensed = !res;
                    }
                    _EnterpriseFeatureLicenseError = sbErrors.ToString();
                    _EnterpriseFeatureLicenseInfo = features;
                }
            }
            else
            {
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Builds the list of output format names allowed by the server's feature counts. Every
        /// query goes through GetAndSaveFeatureCount, so it also refreshes the cached counts and
        /// increments checkedFeatures, and failure texts collect into errors. Later rules look at
        /// names already added, so the order of the steps matters; the sorted result is published
        /// at the end.
        /// </summary>
        public void GetLicensedOutputs(ref int checkedFeatures, ref string errors)
        {
            checkedFeatures = 0;
            StringBuilder sbErrors = new StringBuilder();

            List<string> licensedOuts = new List<string>();

            // *** Definition of rules for which outputs available for a given license is here. ***
            //NB Further rules for whether certain inputs are compatible with certain outputs are in other methods - the file conversion engine is also using the outputs so may need changing there too.
            {
                // A parent is licensed when FBX_ followed by its name has a count above zero; the
                // two VRED variants are never queried and are added only when VRED was added
                // earlier in this loop, so VRED must stay ahead of them in the array.
                string [] VredParents = { "VRED", "VRED_AO", "VRED_Passthrough", "MAYA", "ALIAS" };
                foreach (string s in VredParents)
                {
                    string searchFeature = String.Format("FBX_{0}", s); // NB View licence doesn't have these features anymore
                    float version = 20; // NB Product license is v20 on license server
                    if (string.Compare(s, "VRED_AO") == 0 || string.Compare(s, "VRED_Passthrough") == 0)
                    {
                        if (licensedOuts.Contains("VRED"))
                        {
                            licensedOuts.Add(s);
                        }
                    }
                    else
                    {
                        // Counts of zero or less leave the format out; any failure text from the
                        // client lands in sbErrors.
                        var featCount = GetAndSaveFeatureCount(searchFeature, version, sbErrors, ref checkedFeatures);
                        if (featCount > 0)
                        {
                            licensedOuts.Add(s);
                        }
                    }
                }
                // A count above zero here gates only the two dual formats below; the rest of this
                // block runs whatever the count is.
                string searchFeature1 = "GCO_FBX"; // All of the above FBX licensable outputs are provided by the GCO FBX feature too
                {
                    float version = 20; // NB Product license is v20 on license server
                    var featCount = GetAndSaveFeatureCount(searchFeature1, version, sbErrors, ref checkedFeatures);
                    if (featCount > 0)
                    {
                        // Each dual format is queried as a feature of its own; in the older scheme
                        // FBX_QUADS is also added without a query when FBX_DEFAULT was added on
                        // the previous pass, so FBX_DEFAULT must come first.
                        string [] dualFormats = new string [] { "FBX_DEFAULT", "FBX_QUADS" };
                        foreach (string fmt in dualFormats)
                        {
                            string searchFeature = fmt; // NB View licence doesn't have these features anymore
                            float version1 = 20; // NB Product license is v20 on license server
                            if (!_Lic2021 && string.Compare(fmt, "FBX_QUADS") == 0 && licensedOuts.Contains("FBX_DEFAULT")) // In 2021, the license server has FBX_QUADS as a feature
                            {
                                licensedOuts.Add(fmt);
                            }
                            // The query runs in both schemes, so a format whose own feature has a
                            // count above zero is added here as well.
                            if (true)
                            {
                                var featCount1 = GetAndSaveFeatureCount(searchFeature, version1, sbErrors, ref checkedFeatures);
                                if (featCount1 > 0)
                                {
                                    licensedOuts.Add(fmt);
                                }
                            }
                        }
                    }

                    // In the older scheme the asset bundle output follows FBX_DEFAULT; in the 2021
                    // scheme it needs its own XR_UAB count.
                    if (!_Lic2021 && licensedOuts.Contains("FBX_DEFAULT"))
                    {
                        licensedOuts.Add("UnityAssetBundle");
                    }
                    else if (_Lic2021)
                    {
                        string searchFeature1_1 = "XR_UAB";
                        float version2 = 20; // NB Product license is v20 on license server
                        var featCount2 = GetAndSaveFeatureCount(searchFeature1_1, version2, sbErrors, ref checkedFeatures);
                        if (featCount2 > 0)
                        {
                            licensedOuts.Add("UnityAssetBundle");
                        }
                    }

                    // Each child format maps to one server feature through the switch, and every
                    // entry in the array has a case, so featName is never null when queried.
                    string [] FbxChildren = { "JT", "CreoView", "3DPDF", "STEP", "GLTF", "SVG", "OBJ", "STL" }; // NB 3DPDF update
                    foreach (var s in FbxChildren)
                    {
                        string featName = null;
                        switch (s)
                        {
                            case "JT":
                                featName = "GCO_DirectModel"; // NB This is a GCO feature, not underlying DirectModel - DirectModel licenses updated when migrated to GCO
                                break;

                            case "CreoView":
                                featName = "GCO_ProductView";
                                break;

                            case "STEP":
                                featName = "GCO_STEP_AP242";
                                break;

                            case "3DPDF":
                                featName = "GCO_3DPDF";
                                break;

                            case "GLTF":
                                featName = "GCO_GLTF";
                                break;

                            case "SVG":
                                featName = "GCO_SVG";
                                break;

                            case "OBJ":
                                featName = "GCO_OBJ";
                                break;

                            case "STL":
                                featName = "GCO_STL";
                                break;
                        }

                        // Child features are queried at version 20, like most of this method.
                        float reqVer = 20;

                        var childFeatCount = GetAndSaveFeatureCount(featName, reqVer, sbErrors, ref checkedFeatures);
                        if (childFeatCount > 0)
                        {
                            // JT also needs CanProduceJtOutput on Global.FlexLicManager, which in
                            // the 2021 scheme reads that manager's cached GCO_DirectModel_XR
                            // count; in the older scheme that property returns true, so the count
                            // check alone decides.
                            if (s == "JT" && !Global.FlexLicManager.CanProduceJtOutput)
                            {
                                sbErrors.AppendLine("Missing GCO_DirectModel_XR feature");
                            }
                            else
                            {
                                licensedOuts.Add(s);
                                // OBJ_QUADS has no feature of its own and is licensed whenever OBJ
                                // is.
                                if (s == "OBJ")
                                {
                                    licensedOuts.Add("OBJ_QUADS");
                                }
                            }
                        }
                    }

                    // The ALT features are queried at version 29 instead of the 20 used elsewhere
                    // in this method.
                    float version3 = 29f;
                    var proFeatCount = GetAndSaveFeatureCount("GCO_ALT_PRO", version3, sbErrors, ref checkedFeatures);
                    bool proFlag = proFeatCount > 0;

                    string [] AltChildren = { "USD" };
                    // Each ALT child needs both the GCO_ALT_PRO count and its own GCO_ALT_ count,
                    // for example GCO_ALT_USD for USD; without PRO the children are not queried at
                    // all.
                    if (proFlag)
                    {
                        foreach (var s in AltChildren)
                        {
                            var altFeatCount = GetAndSaveFeatureCount(String.Format("GCO_ALT_{0}", s), version3, sbErrors, ref checkedFeatures);
                            if (altFeatCount > 0)
                            {
                                licensedOuts.Add(s);
                            }
                        }
                    }

                    // ARR needs at least a FBX or GLTF and azure details set up - NB. We check for the azure account credentials in the web.config always, even for the 2021 licensing scheme - give a warning if they don't exist
                    bool mayHaveArkInput = licensedOuts.Contains("FBX_DEFAULT") || licensedOuts.Contains("FBX_UNREAL") ||
                        licensedOuts.Contains("FBX") || licensedOuts.Contains("GLTF");
                    // The ARR input test reads names already in licensedOuts, so this step must
                    // run after the FBX and GLTF sections above.
                    string dummy1 = null;
                    // Only the returned booleans are used; the values written into the ref
                    // arguments are discarded.
                    bool mayHaveArkAccountsDetails = AzureRemoteRendererHelper.DoesWebConfigContainArrDetails(ref dummy1);
                    string dummy2 = null;
                    bool dummy3 = false;
                    bool mayHaveArkStorageDetails = AzureRemoteRendererHelper.DoesWebConfigContainArrStorageDetails(ref dummy2, ref dummy3);
                    if (mayHaveArkInput && mayHaveArkAccountsDetails && mayHaveArkStorageDetails)
                    {
                        // In the 2021 scheme ARR also needs an XR_Experience_ARR count above zero;
                        // in the older scheme the three prerequisites alone add it.
                        if (_Lic2021) // In ARR 2021 TVP uses it's own local checkout (as does CLIENT - because of the app session start process, VDT may also use the XR_Experience_ARR for VDT checkout).
                        {
                            string featNameArr = "XR_Experience_ARR";
                            var reqVerArr = 20.0f;
                            var checkedCount = GetAndSaveFeatureCount(featNameArr, reqVerArr, sbErrors, ref checkedFeatures);
                            if (checkedCount > 0)
                            {
                                licensedOuts.Add("ARR");
                            }
                        }
                        else
                        {
                            licensedOuts.Add("ARR");
                        }
                    }
                    else
                    {
                        // The message lists every missing prerequisite, so with no FBX or GLTF
                        // output and no storage details it carries two clauses after the prefix.
                        string err = "Can't create ARR output:";
                        if (!mayHaveArkInput)
                        {
                            err += " Suitable input format (FBX/GLTF) isn't licensed.";
                        }
                        if (!mayHaveArkAccountsDetails)
                        {
                            err += " Azure Remote Rending account credentials not found.";
                        }
                        if (!mayHaveArkStorageDetails)
                        {
                            err += " Azure Storage account credentials not found.";
                        }
                        sbErrors.AppendLine(err);
                    }
                }
            }

            // Sorting gives a published order that does not depend on the order in which the rules
            // added names.
            licensedOuts.Sort();

            // The array reference is swapped in one assignment, so readers see either the old list
            // or the new one, never a partly built one.
            lock (_UpdatePublicPropertyLock)
            {
                _LicensedOutputs = licensedOuts.ToArray();
                _LicensedOutputsCheckDateTime = DateTime.Now;
            }

            errors = sbErrors.ToString();
        }

        /// <summary>
        /// Maps each input format name to one server feature and licenses it when that feature's
        /// count at version 20 is above zero. A null builder is passed, so failure texts are not
        /// collected; the counts are still cached and counted in checkedFeatures.
        /// </summary>
        public void GetLicensedInputs(ref int checkedFeatures)
        {
            checkedFeatures = 0;
            List<string> licensedIns = new List<string>();
            Dictionary<string, string> featureList = new Dictionary<string, string>();
            featureList.Add("JT", "DirectModel_GCO");
            featureList.Add("CATIA V5", "Catia5_DirectModel");
            featureList.Add("NX", "UG_GCO");
            featureList.Add("Creo", "ProE_GCO");
            featureList.Add("STEP", "STEPAP242_GCO");
            featureList.Add("SolidWorks", "SolidWorks_DirectModel");
            featureList.Add("Inventor", "Inventor_DirectModel");
            featureList.Add("Maya", "MAYA_GCO");
            featureList.Add("Alias", "ALIAS_GCO");
            featureList.Add("FBX", "FBX_GCO");
            featureList.Add("VRED", "VRED_GCO");
            featureList.Add("GLTF", "GLTF_GCO");
            featureList.Add("CreoView", "ProductView_GCO");
            featureList.Add("IGES", "IGES_GCO");
            featureList.Add("ICEM Surf", "SURFDB_GCO");
            featureList.Add("Revit", "Revit_GCO");
            featureList.Add("Navisworks", "Navisworks_GCO");
            featureList.Add("OBJ", "OBJ_GCO");
            if (_Lic2021)
            {
                // The scan data feature name differs by scheme, like the web application feature
                // in the constructor.
                featureList.Add("ScanData", "SCAN_XR");
            }
            else
            {
                featureList.Add("ScanData", "DR_SCAN");
            }

            foreach (var kvp in featureList)
            {
                string inFileFormat = kvp.Key;
                string searchFeature = kvp.Value;
                float version = 20; // NB Product license is v20 on license server
                var featCount = GetAndSaveFeatureCount(searchFeature, version, null, ref checkedFeatures);
                if (featCount > 0)
                {
                    // JT also needs CanProcessJtInput on Global.FlexLicManager, which in the 2021
                    // scheme needs a cached DirectModel_GCO_XR count above zero; every other
                    // format depends only on its own count.
                    if (inFileFormat != "JT" || Global.FlexLicManager.CanProcessJtInput)
                    {
                        licensedIns.Add(inFileFormat);
                    }
                }
                // The alternative CATIA feature is queried only when the primary count is exactly
                // zero; a negative count from the primary query does not trigger it.
                if (string.Compare(inFileFormat, "CATIA V5") == 0 && featCount == 0) // Check for alt Catia input if normal one failed
                {
                    searchFeature = "Catia5i_DirectModel";
                    featCount = GetAndSaveFeatureCount(searchFeature, version, null, ref checkedFeatures);
                    if (featCount > 0)
                    {
                        licensedIns.Add(inFileFormat);
                    }
                }
            }

            lock (_UpdatePublicPropertyLock)
            {
                _LicensedInputs = licensedIns.ToArray();
                _LicensedInputsCheckDateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Queries three features only so that their counts and expiry dates land in the cached
        /// list, where FeatureCounts and GetSavedFeatureBasicInfo can read them; nothing here
        /// decides a capability.
        /// </summary>
        public void GetTpmFeatureCounts(ref int checkedFeatures)
        {
            string [] tpmFeatures = { "TPM", /* older TPM license */
                "TPM_MULTI_MACHINE", /* AWS subscription hosted one license covering multiple machines */
                "TPM_MULTI_USER" /* AWS subscription hosted one license covering multiple users */
            };
            // The int value converts to float when passed to GetAndSaveFeatureCount.
            var version = 20;

            foreach (var f in tpmFeatures)
            {
                GetAndSaveFeatureCount(f, version, null, ref checkedFeatures);
            }
        }

        /// <summary>
        /// Asks the client for a feature's count, appends the client's failure text only when the
        /// count is zero or less and both the text and the builder are non-null, and then replaces
        /// any cached entry with the same name. checkedFeatures grows on every call, including
        /// failed ones. A client exception is not caught here and leaves the calling Get* method
        /// before it publishes anything.
        /// </summary>
        private int GetAndSaveFeatureCount(string feature, float version, StringBuilder sb_errors, ref int checkedFeatures)
        {
            string error = null;
            string errors = null;
            // Stays DateTime.MaxValue when the client does not set it, and the Can* checks then
            // treat the feature as unexpired.
            DateTime expiryDate = DateTime.MaxValue;
            int featCount = _flex.GetLicenseFeatureCount(feature, version, ref error, ref errors, ref expiryDate);
            if (featCount <= 0)
            {
                if (errors != null && sb_errors != null)
                {
                    sb_errors.AppendLine(errors);
                }
            }

            lock (_UpdatePublicPropertyLock)
            {
                FlexLmFeatureBasicInfo fbi = new FlexLmFeatureBasicInfo(feature, featCount, expiryDate);
                // Removes only the first entry with this name, so entries appended earlier by
                // CheckFeatureCounts can remain alongside the new one.
                var alreadyHaveIt = _FeatureCountsForServer.Where(a => a.Name == fbi.Name).FirstOrDefault();
                if (alreadyHaveIt != null)
                {
                    _FeatureCountsForServer.Remove(alreadyHaveIt);
                }
                _FeatureCountsForServer.Add(fbi);
            }

            checkedFeatures++;
            return featCount;
        }

        /// <summary>
        /// Returns the same ids, in the same order and under the same conditions, as the catalog
        /// built by GetLicensableFeatures, without descriptions; the two methods need to change
        /// together.
        /// </summary>
        internal string [] AllLicensableFeatures()
        {
            List<string> ret = new List<string>();
            if (!UserBasedLicensing)
            {
                ret.Add("3MonthTrial");
                ret.Add("PendingEmailConfTrial");
            }
            if (!_Lic2021)
            {
                ret.Add("ProductionBuildExp");
                ret.Add("ProductionLayoutExp");
            }
            else
            {
                ret.Add("XR_Visualization");
                ret.Add("XR_DesignReview");
                ret.Add("XR_FactoryLayout");
                ret.Add("XR_GuidesOp");
                ret.Add("XR_GuidesAuth");
                ret.Add("XR_VDT");
                ret.Add("XR_ARR");
                ret.Add("XR_ASA");
                ret.Add("XR_CIN");
                ret.Add("XR_360");
                ret.Add("XR_TimeAndMotion");
                ret.Add("XR_Desktop_Viz");
                ret.Add("XR_Desktop_DR");
                ret.Add("XR_Desktop_FL");
                ret.Add("XR_Desktop_GO");
                ret.Add("XR_Desktop_GA");
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Builds the catalog of features that can be assigned per device or per user: trial
        /// entries unless licensing is user based, then one set per scheme. The last two
        /// constructor arguments name FlexLm features or are null;
        /// EnforceCustomerMachineLicenceLimits later picks the entries whose
        /// PerLicenseFlexLmFeature is non-null.
        /// </summary>
        public void GetLicensableFeatures()
        {
            List<LicensableFeatureInfo> _features = new List<LicensableFeatureInfo>();

            // Add trial/pending features (only if not user-based)
            if (!UserBasedLicensing)
            {
                _features.Add(new LicensableFeatureInfo(
                 "3MonthTrial",
                 "3MonthTrial",
                 "Feature denotes that this license is a 3 month free trial. Overrides all other features.",
                  null, null));

                _features.Add(new LicensableFeatureInfo(
                 "PendingEmailConfTrial",
                 "PendingEmailConfTrial",
                 "Feature denotes that this license was provided to supply a grace period of access until a user confirms their email address. Once their email is confirmed this feature should be removed from the licence. Overrides all other features.",
                 null, null));
            }

            if (!_Lic2021)
            {
                _features.Add(new LicensableFeatureInfo(
                "ProductionBuildExp",
                 "Production Build Experience",
                "User can load \"Build\" experience files on their device.",
                "DR_ProductionBuild", null));

                _features.Add(new LicensableFeatureInfo(
                 "ProductionLayoutExp",
                 "Production Layout Experience",
                "User can load \"Production Layout\" experience files on their device.",
                "DR_ProductionLayout", null));
            }
            else
            {
                _features.Add(new LicensableFeatureInfo(
                    "XR_Visualization",
                    "Visualization",
                    "User can load models on their device.",
                    "XR_Visualization", null));

                _features.Add(new LicensableFeatureInfo(
                    "XR_DesignReview",
                    "Design Review",
                    "User can load \"Design Review\" experience files on their device.",
                    "XR_DesignReview", null));

                _features.Add(new LicensableFeatureInfo(
                    "XR_FactoryLayout",
                    "Factory Layout",
                    "User can load \"Factory Layout\" experience files on their device.",
                    "XR_FactoryLayout", null));

                _features.Add(new LicensableFeatureInfo(
                    "XR_GuidesOp",
                    "Guides Operator",
                    "User can load \"Guides\" in operator mode on their device.",
                    "XR_GuidesOp",
                    "XR_Experience_Guides"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_GuidesAuth",
                    "Guides Author",
                    "User can load \"Guides\" in authoring mode on their device.",
                    "XR_GuidesAuth",
                    "XR_Experience_Guides"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_VDT",
                    "VDT",
                    "User can use \"Visual Digital Twin\" on their device.",
                    "XR_VDT",
                    "XR_Experience_VDT"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_ARR",
                    "ARR",
                    "User can use \"Azure Remote Rendering\" on their device.",
                    "XR_ARR",
                    "XR_Experience_ARR"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_ASA",
                    "ASA",
                    "User can use \"Azure Spacial Anchoring\" on their device.",
                    "XR_ASA",
                    "XR_Experience_ASA"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_CIN",
                    "CINTOO",
                    "User can use \"CINTOO\" on their device.",
                    "XR_CIN",
                    "XR_Cintoo"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_360",
                    "360 Viewer",
                    "User can load \"360 Viewer\" files on their device.",
                    "XR_360",
                    "XR_360_Viewer"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_TimeAndMotion",
                    "Time and motion",
                    "User can load \"Time and motion\" content on their device.",
                    "XR_TimeAndMotion",
                    "XR_Experience_TandM"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_Desktop_Viz",
                    "Visualization (Desktop)",
                    "User can load models on their desktop.",
                    "XR_Desktop_Viz", null));

                _features.Add(new LicensableFeatureInfo(
                    "XR_Desktop_DR",
                    "Design Review (Desktop)",
                    "User can load \"Design Review\" experience files on their desktop.",
                    "XR_Desktop_DR", null));

                _features.Add(new LicensableFeatureInfo(
                    "XR_Desktop_FL",
                    "Factory Layout (Desktop)",
                    "User can load \"Factory Layout\" experience files on their desktop.",
                    "XR_Desktop_FL", null));

                _features.Add(new LicensableFeatureInfo(
                    "XR_Desktop_GO",
                    "Guides Operator (Desktop)",
                    "User can load \"Guides\" in operator mode on their desktop.",
                    "XR_Desktop_GO",
                    "XR_Experience_Guides"));

                _features.Add(new LicensableFeatureInfo(
                    "XR_Desktop_GA",
                    "Guides Author (Desktop)",
                    "User can load \"Guides\" in authoring mode on their desktop.",
                    "XR_Desktop_GA",
                    "XR_Experience_Guides"));
            }

            // The catalog is replaced as a whole, so a repeated call does not duplicate entries.
            _CmlLicenseFeatures = _features.ToArray();
            _CmlLicenseFeaturesCheckDateTime = DateTime.Now;
        }

        public void GetServerFeatures()
        {
        }

        /// <summary>
        /// Queries a fixed feature list for the current scheme at version 20, catching exceptions
        /// per feature so one failure does not stop the rest; a failed feature is recorded with
        /// count 0 and an expiry of DateTime.MaxValue. Unlike GetAndSaveFeatureCount, it appends
        /// without removing an earlier entry of the same name and without taking the property lock.
        /// </summary>
        public void CheckFeatureCounts(ref int checkedFeatures)
        {
            checkedFeatures = 0;

            // Replaced in both branches; the empty array only gives the variable a starting value.
            string [] _arrAllFeaturesToCheck = new string [0];

            if (!_Lic2021)
            {
                _arrAllFeaturesToCheck = new string [] {

"DR_Device",
"DR_DesignReview",
"DR_Collaboration",
"DR_ProductionLayout",
"DR_ProductionBuild",
            };
            }
            else
            {
                _arrAllFeaturesToCheck = new string [] {
  "XR_Experience_ENT",
"XR_Experience_Animation",
"XR_Experience_Comments",
"XR_Experience_Checklist",
"XR_Collaboration",
"DirectModel_GCO_XR",
"GCO_DirectModel_XR",
"XR_Experience_Guides",
"XR_Experience_VDT",
"XR_Experience_ARR",
"XR_Experience_ASA",
"XR_Cintoo",
"XR_360_Viewer",
"XR_Experience_TandM",
"XR_Device",
"XR_Visualization",
"XR_DesignReview",
"XR_FactoryLayout",
"XR_Desktop_Viz",
"XR_Desktop_DR",
"XR_Desktop_FL",
"XR_Desktop_GO",
"XR_Desktop_GA",
"XR_GuidesOp",
"XR_GuidesAuth",
"XR_VDT",
"XR_ARR",
"XR_ASA",
"XR_CIN",
"XR_360",
"XR_TimeAndMotion",
            };
            }
            float version = 20.0f;

            // checkedFeatures counts every feature in the list, including the ones whose query
            // threw.
            foreach (string feature in _arrAllFeaturesToCheck)
            {
                string error = null;
                string errors = null;
                DateTime expiryDate = DateTime.MaxValue;

                int thisFeatureCount = 0;
                try
                {
                    thisFeatureCount = _flex.GetLicenseFeatureCount(feature, version, ref error, ref errors, ref expiryDate);
                }
                catch (Exception ex)
                {
                    var err = ExceptionUtility.WriteExceptionToString(ex);
                    StringBuilder sbMessage = new StringBuilder();
                    sbMessage.AppendFormat("Exception raised during feature count of '{0}' v{1}. {2}", feature, version, err);
                    errors = sbMessage.ToString();
                    UsageLogHelper.AddUsageLogEntry("ServerLicensing", "FeatureCountFail", false, (int)LogSeverity.Error, null, errors);
                }
                _FeatureCountsForServer.Add(new FlexLmFeatureBasicInfo(feature, thisFeatureCount, expiryDate));
                checkedFeatures++;
            }
        }

        /// <summary>
        /// Returns the first cached entry whose name matches exactly, case included, or null when
        /// that feature has not been counted yet.
        /// </summary>
        public FlexLmFeatureBasicInfo GetSavedFeatureBasicInfo(string name)
        {
            FlexLmFeatureBasicInfo res = _FeatureCountsForServer.Where(a => a.Name == name).FirstOrDefault();
            return res;
        }

        // NB Checks for exe dates
        private bool IsLicenseGratisPeriod(ref int gratisMonths)
        {
            bool isGratis = false;

            gratisMonths = 0;

            var licString = ConfigurationManager.AppSettings["License"] ?? "";
            if (licString != null)
            {
                var hash = LicensingHelper.HashPasswordFixedSalt(licString);
                if (hash == "AGUly47iq0CYG0PwGmbYgrx++c6HxiuBPuTyl+HLJxzD")
                {
                    gratisMonths = 1; // In case something is wrong with the duration string

                    var durString = ConfigurationManager.AppSettings["Gratis"] ?? "";
                    if (durString != null)
                    {
                        switch (LicensingHelper.HashPasswordFixedSalt(durString))
                        {
                            case "AHgPs7rg9jeeJ9jC+Q/D2IZMCajX5a90FhHr/iAyLXA0":
                                gratisMonths = 2;
                                break;

                            case "AAIJ2534STh28Xs1H1tjpcuxjfGgPmUlOw4strJZGykf":
                                gratisMonths = 3;
                                break;
                        }
                    }

                    // AddMonths keeps the day of the month where it can, so with two gratis months
                    // the period ends at the build time two calendar months later, clamped to the
                    // last day of a shorter month.
                    if (DateTime.UtcNow <= Global.BuildDateUtc.AddMonths(gratisMonths))
                    {
                        isGratis = true;
                    }
                }
            }

            return isGratis;
        }

        /// <summary>
        /// True when a cached entry for either listed feature has a count above zero and has not
        /// expired; dates are compared without time, so a feature stays valid through its expiry
        /// day, and a null expiry means no limit. Before any counting has run, the list is empty
        /// and this is false.
        /// </summary>
        public bool CanStartSingleUserSessions
        {
            get
            {
                if (_Lic2021)
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "XR_Collaboration" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any() ||
                            _FeatureCountsForServer.Where(a => a.Name == "XR_Experience_Comments" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "DR_Collaboration" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any() ||
                    _FeatureCountsForServer.Where(a => a.Name == "DR_DesignReview" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
            }
        }

        /// <summary>
        /// Needs the collaboration feature alone, so a license that has only the second feature
        /// accepted by CanStartSingleUserSessions allows single-user sessions but not multi-user
        /// ones.
        /// </summary>
        public bool CanStartMultiUserSessions
        {
            get
            {
                if (_Lic2021)
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "XR_Collaboration" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "DR_Collaboration" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
            }
        }

        /// <summary>
        /// Only the 2021 scheme gates comments, on the same count and expiry rule as the session
        /// checks; the older scheme always allows them.
        /// </summary>
        public bool CanUseComments
        {
            get
            {
                if (_Lic2021)
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "XR_Experience_Comments" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Same rule as CanUseComments, applied to the animation feature.
        /// </summary>
        public bool CanUseAnimation
        {
            get
            {
                if (_Lic2021)
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "XR_Experience_Animation" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Checklists also need CanUseComments, so in the 2021 scheme a valid checklist count
        /// without a valid comments count still gives false.
        /// </summary>
        public bool CanUseChecklists
        {
            get
            {
                var ret = false;
                if (_Lic2021)
                {
                    ret = _FeatureCountsForServer.Where(a => a.Name == "XR_Experience_Checklist" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    ret = true;
                }

                ret = ret && CanUseComments;

                return ret;
            }
        }

        /// <summary>
        /// Reads the flag set by CheckoutEnterpriseLicense rather than the cached counts, so in the
        /// 2021 scheme it stays false until that checkout has succeeded.
        /// </summary>
        public bool CanUseEnterpriseFeature
        {
            get
            {
                if (!_Lic2021)
                {
                    return true;
                }
                else
                {
                    return _IsEnterpriseFeatureLicensed;
                }
            }
        }

        /// <summary>
        /// Same count and expiry rule, applied to the 360 viewer feature; always true in the older
        /// scheme.
        /// </summary>
        public bool CanUse360Viewer
        {
            get
            {
                if (_Lic2021)
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "XR_360_Viewer" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Same rule, applied to the time and motion feature.
        /// </summary>
        public bool CanUseTimeAndMotion
        {
            get
            {
                if (_Lic2021)
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "XR_Experience_TandM" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// GetLicensedInputs reads this through Global.FlexLicManager to gate JT input; in the 2021
        /// scheme it needs a cached, unexpired DirectModel_GCO_XR count.
        /// </summary>
        public bool CanProcessJtInput
        {
            get
            {
                if (_Lic2021)
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "DirectModel_GCO_XR" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// GetLicensedOutputs reads this through Global.FlexLicManager to gate JT output; note the
        /// feature name differs from the input one only in word order.
        /// </summary>
        public bool CanProduceJtOutput
        {
            get
            {
                if (_Lic2021)
                {
                    return _FeatureCountsForServer.Where(a => a.Name == "GCO_DirectModel_XR" && a.Count > 0 && (a.ExpiryDate == null || DateTime.Now.Date <= a.ExpiryDate.Value.Date)).Any();
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Passes the cached device count, and a cached count for each per-license feature id, to
        /// LicensingHelper, which applies the limits. A feature that has never been counted gives a
        /// limit of 0. Both ref counters are added to rather than reset, so callers must start them
        /// at the values they want.
        /// </summary>
        public void EnforceCustomerMachineLicenceLimits(ref int disabledLicenses, ref int removedFeatures)
        {
            // NB. The option to unlicense capped devices has been taken out simply because it's too much work to enforce because the License Web Server can't disable devices
            // based on a QR code. IF we do implement this we will also need to reinstate the check for DirectModel license being present in the IsMachineLicensed class function
            if (!_Lic2021)
            {
                // Reads the cache only, so CheckFeatureCounts has to run first for the device
                // count to be anything but 0.
                FlexLmFeatureBasicInfo dr_device = this.GetSavedFeatureBasicInfo("DR_Device");
                var nDevices = 0;
                if (dr_device != null)
                {
                    nDevices = dr_device.Count;
                }
                var disabledLics = 0;
                LicensingHelper.EnforceCustomerMachineLicenceLimit(nDevices, ref disabledLics);
                disabledLicenses += disabledLics;

                string [] capFeatures = { "ProductionLayoutExp", "ProductionBuildExp" };
                foreach (var f in capFeatures)
                {
                    FlexLmFeatureBasicInfo featInfo = this.GetSavedFeatureBasicInfo(f);
                    var nFeats = 0;
                    if (featInfo != null)
                    {
                        nFeats = featInfo.Count;
                    }
                    var numFeatsRemoved = 0;
                    LicensingHelper.EnforceCustomerMachineLicenceFeatureLimit(f, nFeats, ref numFeatsRemoved);
                    removedFeatures += numFeatsRemoved;
                }
            }
            else
            {
                FlexLmFeatureBasicInfo dr_device = this.GetSavedFeatureBasicInfo("XR_Device");
                var nDevices = 0;
                if (dr_device != null)
                {
                    nDevices = dr_device.Count;
                }
                var disabledLics = 0;
                LicensingHelper.EnforceCustomerMachineLicenceLimit(nDevices, ref disabledLics);
                disabledLicenses += disabledLics;

                // CmlLicenseFeatures sorts the catalog, so GetLicensableFeatures must have run
                // before this point; the ids picked here are then looked up by name in the cached
                // counts.
                var xrFeats = CmlLicenseFeatures.Where(a => a.PerLicenseFlexLmFeature != null).Select(a => a.Id).ToArray();
                foreach (var f in xrFeats)
                {
                    FlexLmFeatureBasicInfo featInfo = this.GetSavedFeatureBasicInfo(f);
                    var nFeats = 0;
                    if (featInfo != null)
                    {
                        nFeats = featInfo.Count;
                    }
                    var numFeatsRemoved = 0;
                    LicensingHelper.EnforceCustomerMachineLicenceFeatureLimit(f, nFeats, ref numFeatsRemoved);
                    removedFeatures += numFeatsRemoved;
                }
            }
            return;
        }

        /// <summary>
        /// Returns the same device feature name per scheme that EnforceCustomerMachineLicenceLimits
        /// looks up.
        /// </summary>
        public string GetDeviceFeatureName()
        {
            if (!_Lic2021)
            {
                return "DR_Device";
            }
            else
            {
                return "XR_Device";
            }
        }

        // Wrapper methods to centralise all flexlm calls
        public string GetCompositeHostId(ref string error)
        {
            // Passes straight through to the client, which writes any failure text into error.
            return _flex.GetCompositeHostId(ref error);
        }

        public string GetClientFlexVersion()
        {
            return _flex.GetClientFlexVersion();
        }

        public string GetServerFlexVersion(ref string error)
        {
            return _flex.GetServerFlexVersion(ref error);
        }

        public bool CheckFlexNetPublisherService()
        {
            return _flex.CheckFlexNetPublisherService();
        }
    }
}
