/*
 * Tracks which user and machine hold each licensed feature, in memory, and enforces two caps: the
 * per-feature pool `Limit` from `Global.FlexLicManager` and an optional per-user device limit from
 * the `UserLicenseFeatureLimits` table. A checkout adds an entry plus a heartbeat record. Clients
 * keep it alive through `UpdateHeartbeat`, and a 30-second timer checks in any entry whose
 * heartbeat is over three minutes old, unless it is a retained checkout that has not yet reached
 * its `Expiry`. Retained checkouts are saved as encrypted JSON files under a `Cache` folder in the
 * data directory and are reloaded by `LoadRetainedCheckouts`. An in-memory entry is changed by
 * replacing it with a new object that has the same `Id`. Two locks guard the checkout list and the
 * heartbeat list separately; the heartbeat lock is sometimes taken while the list lock is held,
 * never the other way round.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing.UserBased;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace DraroTra.Logic
{
    /// <summary>
    /// Holds all checkout state for one instance; the constructor starts the heartbeat timer, so
    /// checks run for as long as the instance lives.
    /// </summary>
    public class UserLicenseCheckoutManager
    {
        /// <summary>
        /// Holds both plain and retained checkouts (the retained type is stored here and told apart
        /// by its exact runtime type); entries are matched by `Id` or by the
        /// `UserId`/`Feature`/`MachineId` triple, and are only read or changed under
        /// `_CheckoutListLock`.
        /// </summary>
        private List<UserLicenseFeatureCheckout> _Checkouts = new List<UserLicenseFeatureCheckout>();
        private object _CheckoutListLock = new object();
        private object _CheckoutHeartbeatListLock = new object();
        /// <summary>
        /// At most one record per checkout `Id` is created by `UpdateHeartbeat`, because it looks
        /// for an existing record before adding; guarded by `_CheckoutHeartbeatListLock`.
        /// </summary>
        private List<UserLicenseFeatureCheckoutHeartbeat> _LastHeartbeats = new List<UserLicenseFeatureCheckoutHeartbeat>();
        /// <summary>
        /// Source of random bytes for `GenerateBase64KeyString`, which makes every `CheckinKey`.
        /// </summary>
        private System.Security.Cryptography.RNGCryptoServiceProvider _rng;
        private Timer _CheckHeatbeatsTimer;
        private TimeSpan _CheckHeatbeatInterval = new TimeSpan(0, 0, 30);    // 30 seconds
        /// <summary>
        /// Because the timer only fires every 30 seconds, a checkout last heard from at 10:00:00
        /// becomes stale after 10:03:00 and is checked in on the next tick, so at the latest around
        /// 10:03:30.
        /// </summary>
        private TimeSpan _NoHeatbeatCheckinInterval = new TimeSpan(0, 3, 00); // 3 minutes
        private string _dataDir;
        /// <summary>
        /// Key for retained checkout files; the suffix added in the constructor makes it differ
        /// from the plain setting that `CreateLicenseBytes` uses.
        /// </summary>
        private string _retainedCheckoutEncKey;
        /// <summary>
        /// `ReadRetainedCheckoutFile` caps a loaded expiry at this many days from the moment of
        /// loading.
        /// </summary>
        private int _maxRetainDaysPerRequest = 7;
        /// <summary>
        /// `ExtendRetainCheckoutTime` never lets an expiry pass the checkout's original `DateTime`
        /// plus this many days.
        /// </summary>
        private int _maxContinuousRetainDays = 28;

        internal UserLicenseCheckoutManager(string dataDir)
        {
            // The first callback comes one interval after construction and then every interval
            // after that; callbacks run on thread-pool threads, which is why every list access is
            // locked.
            _CheckHeatbeatsTimer = new Timer(RunHeatbeatChecks, null,
                _CheckHeatbeatInterval, _CheckHeatbeatInterval);
            _rng = new RNGCryptoServiceProvider();
            // The fixed suffix keeps this key from matching the raw setting read in
            // `CreateLicenseBytes`.
            _retainedCheckoutEncKey = System.Configuration.ConfigurationManager.AppSettings["FeatureLicEncKey"] + "s1";
            _dataDir = dataDir;
        }

        /// <summary>
        /// Runs checks in order: feature known, feature not expired, per-user limit not zero, reuse
        /// of an existing entry, per-user device count, then feature pool size. Each failure sets
        /// `error`, logs `FeatureCheckoutFail` and returns false. New entries from this overload
        /// get no `CheckinKey`.
        /// </summary>
        public bool Checkout(string userId, string feature, string machineId, ref string checkoutId, ref DateTime? expiryDate, ref string error)
        {
            bool retVal = false;
            // Starts as null and takes the feature's own expiry; the reuse branch may then lower
            // it.
            expiryDate = null;
            UserLicenseFeatureCheckout c = new UserLicenseFeatureCheckout()
            {
                Id = Guid.NewGuid().ToString(),
                UserId = userId,
                Feature = feature,
                MachineId = machineId,
                DateTime = DateTime.Now,
            };
            // The first feature whose `Id` equals the requested name; its `Limit` is the pool size
            // checked further down.
            var lfi = Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.Id == feature).FirstOrDefault();
            if (lfi == null)
            {
                error = string.Format("Invalid feature '{0}'.", feature);
                var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, c.UserId, c.MachineId);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                return retVal;
            }
            if (lfi.ExpiryDate.HasValue)
            {
                if (lfi.ExpiryDate.Value < DateTime.Now)
                {
                    error = string.Format("Feature '{0}' has expired.", feature);
                    var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, c.UserId, c.MachineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    return retVal;
                }
                else
                {
                    expiryDate = lfi.ExpiryDate.Value;
                }
            }

            // Get limit
            bool hasLimit = false;
            int limit = 0;
            // No row means no per-user limit; a row with `MaxDevices` 0 denies the feature, which
            // is what `SetAnonymousUserLimits` writes for rows with a null `UserId`.
            using (ApplicationDbContext _audc = new ApplicationDbContext())
            {
                var u = _audc.UserLicenseFeatureLimits.Where(a => a.UserId == userId && a.Feature == feature).FirstOrDefault();
                if (u != null)
                {
                    hasLimit = true;
                    limit = u.MaxDevices;
                }
            }
            if (hasLimit && limit == 0)
            {
                error = string.Format("User is not permitted to use feature '{0}'.", feature);
                var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, c.UserId, c.MachineId);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                return retVal;
            }

            lock (_CheckoutListLock)
            {

                // A second request from the same user, feature and machine reuses the existing
                // entry, so one machine never takes more than one seat; it only refreshes the
                // heartbeat.
                var existingCheckout = _Checkouts.Where(a => a.UserId == userId && a.Feature == feature && a.MachineId == machineId).FirstOrDefault();
                if (existingCheckout != null)
                {
                    checkoutId = existingCheckout.Id;
                    // A retained entry reports its stored `Expiry` and a plain one reports now
                    // plus one day; the earlier of that and the feature expiry is returned.
                    // Example: plain checkout, feature expiring in 10 days gives now+1 day;
                    // retained expiry in 5 days with feature expiry in 2 days gives 2 days.
                    var expiry = DateTime.MaxValue;
                    if (IsRetainedCheckout(existingCheckout))
                    {
                        expiry = ((UserLicenseFeatureRetainedCheckout)existingCheckout).Expiry;
                    }
                    else
                    {
                        expiry = DateTime.Now.AddDays(1);
                    }
                    if (!expiryDate.HasValue)
                    {
                        expiryDate = expiry;
                    }
                    else
                    {
                        if (expiry <= expiryDate)
                        {
                            expiryDate = expiry;
                        }
                    }
                    // `add` is true so that a record is created if this entry has none, as with
                    // retained entries loaded from files.
                    UpdateHeartbeat(existingCheckout.Id, true);
                    retVal = true;

                    var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", "Exising '" + feature + "' checked out already", c.UserId, c.MachineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckout", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    return retVal;
                }
            }

            lock (_CheckoutListLock)
            {
                // Check if this checkout would cause user to exceed limit
                var c1 = _Checkouts.Where(a => a.UserId == userId && a.Feature == feature).ToArray();
                int c1Count = c1.Count();
                if (hasLimit && c1Count + 1 > limit)
                {
                    // A null `userId` means an anonymous caller, and its message omits the machine
                    // list.
                    if (userId != null)
                    {
                        error = string.Format("User can't checkout more than {0} '{1}' features at once. Machines signed in as you using license: {2}.", limit, feature, string.Join(", ", c1.Select(a => "'" + a.MachineId + "'")));
                    }
                    else
                    {
                        error = string.Format("Anonymous user can't checkout more than {0} '{1}' features at once.", limit, feature);
                    }
                    retVal = false;
                    var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, c.UserId, c.MachineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    return retVal;
                }
            }
            lock (_CheckoutListLock)
            {
                // Pool check across all users against the license `Limit`; with `Limit` 5 and five
                // entries held, 5+1 > 5 rejects.
                int c1Count = this._Checkouts.Where(a => a.Feature == feature).ToArray().Count();
                if (c1Count + 1 > lfi.Limit)
                {
                    error = string.Format("Insufficient '{0}' features.", feature);
                    retVal = false;
                    var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, c.UserId, c.MachineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    return retVal;
                }
            }

            lock (_CheckoutListLock)
            {
                // The entry is added first and its heartbeat record after the lock is released;
                // both must exist for the timer to expire the entry.
                _Checkouts.Add(c);
                var usageLogItemBody = string.Format("Checked out feature={0} (checkoutId={1}, UserId={2}, MachineId={3})",
                    c.Feature, c.Id, c.UserId, c.MachineId);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckout", false, (int)LogSeverity.Warning, null, usageLogItemBody);
            }
            UpdateHeartbeat(c.Id, true);
            checkoutId = c.Id;
            error = null;
            retVal = true;
            return retVal;
        }
        /// <summary>
        /// Runs the same checks as the other overload, but gives new entries a `CheckinKey` and
        /// returns the whole entry. Feature expiry only causes a rejection here and is not reported
        /// back.
        /// </summary>
        public bool Checkout(string userId, string feature, string machineId, ref UserLicenseFeatureCheckout ulfc, ref string error)
        {
            bool retVal = false;
            ulfc = null;            
            // The `CheckinKey` generated here is the secret that `Checkin` and
            // `RetainCheckoutReturn` later compare against.
            UserLicenseFeatureCheckout c = new UserLicenseFeatureCheckout()
            {
                Id = Guid.NewGuid().ToString(),
                UserId = userId,
                Feature = feature,
                MachineId = machineId,
                DateTime = DateTime.Now,
                CheckinKey = GenerateBase64KeyString()
            };
            var lfi = Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.Id == feature).FirstOrDefault();
            if (lfi == null)
            {
                error = string.Format("Invalid feature '{0}'.", feature);
                var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, userId, machineId);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                return retVal;
            }
            if (lfi.ExpiryDate.HasValue)
            {
                if (lfi.ExpiryDate.Value < DateTime.Now)
                {
                    error = string.Format("Feature '{0}' has expired.", feature);
                    var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, userId, machineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    return retVal;
                }
            }

            // Get limit
            bool hasLimit = false;
            int limit = 0;
            using (ApplicationDbContext _audc = new ApplicationDbContext())
            {
                var u = _audc.UserLicenseFeatureLimits.Where(a => a.UserId == userId && a.Feature == feature).FirstOrDefault();
                if (u != null)
                {
                    hasLimit = true;
                    limit = u.MaxDevices;
                }
            }
            if (hasLimit && limit == 0)
            {
                error = string.Format("User is not permitted to use feature '{0}'.", feature);
                var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, userId, machineId);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                return retVal;
            }

            lock (_CheckoutListLock)
            {

                var existingCheckout = _Checkouts.Where(a => a.UserId == userId && a.Feature == feature && a.MachineId == machineId).FirstOrDefault();
                if (existingCheckout != null)
                {
                    // Returns the existing entry, including the `CheckinKey` it already has, so a
                    // repeat caller on the same machine gets the same key back.
                    UpdateHeartbeat(existingCheckout.Id, true);
                    retVal = true;
                    ulfc = existingCheckout;

                    var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", "Exising '" + feature + "' checked out already", userId, machineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckout", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    return retVal;
                }
            }

            lock (_CheckoutListLock)
            {
                // Check if this checkout would cause user to exceed limit
                var c1 = _Checkouts.Where(a => a.UserId == userId && a.Feature == feature).ToArray();
                int c1Count = c1.Count();
                if (hasLimit && c1Count + 1 > limit)
                {
                    if (userId != null)
                    {
                        error = string.Format("User can't checkout more than {0} '{1}' features at once. Machines signed in as you using license: {2}.", limit, feature, string.Join(", ", c1.Select(a => "'" + a.MachineId + "'")));
                    }
                    else
                    {
                        error = string.Format("Anonymous user can't checkout more than {0} '{1}' features at once.", limit, feature);
                    }
                    retVal = false;
                    var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, userId, machineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    return retVal;
                }
            }
            lock (_CheckoutListLock)
            {
                int c1Count = _Checkouts.Where(a => a.Feature == feature).ToArray().Count();
                if (c1Count + 1 > lfi.Limit)
                {
                    error = string.Format("Insufficient '{0}' features.", feature);
                    retVal = false;
                    var usageLogItemBody = string.Format("{0}. (UserId={1}, MachineId={2})", error, userId, machineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    return retVal;
                }
            }

            lock (_CheckoutListLock)
            {
                _Checkouts.Add(c);
                var usageLogItemBody = string.Format("Checked out feature={0} (checkoutId={1}, UserId={2}, MachineId={3})",
                    feature, c.Id, userId, machineId);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckout", false, (int)LogSeverity.Warning, null, usageLogItemBody);
            }
            UpdateHeartbeat(c.Id, true);
            error = null;
            retVal = true;
            ulfc = c;
            return retVal;
        }
        /// <summary>
        /// Removes the entry only when the supplied key equals its `CheckinKey`. Heartbeat records
        /// for the `Id` are dropped whether or not the key matched.
        /// </summary>
        public void Checkin(string checkoutId, string checkinKey)
        {
            lock (_CheckoutListLock)
            {
                // `ToArray` takes a snapshot, so `Remove` does not change the sequence being
                // enumerated.
                foreach (var c in _Checkouts.Where(a => a.Id == checkoutId).ToArray())
                {
                    if (string.Compare(c.CheckinKey, checkinKey) == 0)
                    {
                        _Checkouts.Remove(c);
                        var usageLogItemBody = string.Format("Checked in feature={0} (checkoutId={1}, UserId={2}, MachineId={3})",
                            c.Feature, c.Id, c.UserId, c.MachineId);
                        UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckin", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                    }
                }
            }
            lock (_CheckoutHeartbeatListLock)
            {
                foreach (var lh in _LastHeartbeats.Where(a => a.CheckoutId == checkoutId).ToArray())
                {
                    _LastHeartbeats.Remove(lh);
                }
            }
        }

        /// <summary>
        /// Finds the `Id` by the user/feature/machine triple and delegates; it does nothing if no
        /// entry matches. The list lock is released before the delegated call takes it again.
        /// </summary>
        public void Checkin(string userId, string feature, string machineId, string checkinKey)
        {
            string checkoutId = null;
            lock (_CheckoutListLock)
            {
                checkoutId = _Checkouts.Where(a => a.UserId == userId && a.Feature == feature && a.MachineId == machineId).Select(a => a.Id).FirstOrDefault();
            }
            if (checkoutId != null)
            {
                this.Checkin(checkoutId, checkinKey);
            }
        }
        /// <summary>
        /// Removes by `Id` without any key; the timer uses this to release stale and expired
        /// checkouts.
        /// </summary>
        public void Checkin_ServerSide(string checkoutId)
        {
            lock (_CheckoutListLock)
            {
                foreach (var c in _Checkouts.Where(a => a.Id == checkoutId).ToArray())
                {
                    _Checkouts.Remove(c);
                    var usageLogItemBody = string.Format("Server checked in feature={0} (checkoutId={1}, UserId={2}, MachineId={3})",
                        c.Feature, c.Id, c.UserId, c.MachineId);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckin", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                }
            }
            lock (_CheckoutHeartbeatListLock)
            {
                foreach (var lh in _LastHeartbeats.Where(a => a.CheckoutId == checkoutId).ToArray())
                {
                    _LastHeartbeats.Remove(lh);
                }
            }
        }
        /// <summary>
        /// Returns null when no heartbeat record exists for the `Id`, which includes checkouts
        /// already checked in.
        /// </summary>
        public DateTime? GetLastHeartbeat(string checkoutId)
        {
            DateTime? retVal = null;
            lock (_CheckoutHeartbeatListLock)
            {
                var lh = _LastHeartbeats.Where(a => a.CheckoutId == checkoutId).FirstOrDefault();
                if (lh != null)
                {
                    retVal = lh.LastHeartbeat;
                }
            }
            return retVal;
        }
        /// <summary>
        /// With `add` false only an existing record is refreshed and unknown ids are ignored; it
        /// never checks that the checkout itself still exists.
        /// </summary>
        public void UpdateHeartbeat(string checkoutId, bool add)
        {
            lock (_CheckoutHeartbeatListLock)
            {
                var lh = _LastHeartbeats.Where(a => a.CheckoutId == checkoutId).FirstOrDefault();
                if (lh != null)
                {
                    lh.LastHeartbeat = DateTime.Now;
                }
                else
                {
                    if (add)
                    {
                        lh = new UserLicenseFeatureCheckoutHeartbeat()
                        {
                            CheckoutId = checkoutId,
                            LastHeartbeat = DateTime.Now
                        };
                        _LastHeartbeats.Add(lh);
                    }
                }
            }
        }

        /// <summary>
        /// The list lock is released before the heartbeat lock is taken, so the entry can be
        /// checked in between the lookup and the update.
        /// </summary>
        public void UpdateHeartbeat(string userId, string feature, string machineId, bool add)
        {
            string checkoutId = null;
            lock (_CheckoutListLock)
            {
                checkoutId = _Checkouts.Where(a => a.UserId == userId && a.Feature == feature && a.MachineId == machineId).Select(a => a.Id).FirstOrDefault();
            }
            if (checkoutId != null)
            {
                this.UpdateHeartbeat(checkoutId, add);
            }
        }
        /// <summary>
        /// Copies the list under the lock; the array shares the same entry objects as the list.
        /// </summary>
        public UserLicenseFeatureCheckout[] ShowCheckedoutFeatures()
        {
            lock (_CheckoutListLock)
            {
                return _Checkouts.ToArray();
            }
        }

        /// <summary>
        /// Collects stale ids under the heartbeat lock and releases it before checking anything in,
        /// because `Checkin_ServerSide` takes both locks itself.
        /// </summary>
        void RunHeatbeatChecks(object state)
        {
            List<string> checkinCheckoutIds = new List<string>();
            List<string> checkinRetainedCheckoutIds = new List<string>();
            string[] heartbeats = null;
            lock (_CheckoutHeartbeatListLock)
            {
                var now = DateTime.Now;
                // Example: a last heartbeat at 10:00:00 plus 3 minutes is 10:03:00, so a tick at
                // 10:03:10 selects it and a tick at 10:02:50 does not.
                heartbeats = _LastHeartbeats.Where(a => a.LastHeartbeat + _NoHeatbeatCheckinInterval < now).Select(a => a.CheckoutId).ToArray();
            }
            foreach (var checkoutId in heartbeats)
            {
                // A retained checkout survives missing heartbeats. Its record stays stale, so it
                // is looked at again on every tick until its `Expiry` passes.
                if (!IsRetainedCheckout(checkoutId))
                {
                    Checkin_ServerSide(checkoutId);
                    checkinCheckoutIds.Add(checkoutId);
                }
                else
                {
                    // `GetCheckoutInfo` can return null if the entry was removed after the
                    // snapshot was taken, and the cast passes null through, hence the null test.
                    var rc = (UserLicenseFeatureRetainedCheckout)GetCheckoutInfo(checkoutId);
                    if (rc != null && rc.Expiry < DateTime.Now)
                    {
                        Checkin_ServerSide(checkoutId);
                        checkinRetainedCheckoutIds.Add(checkoutId);
                    }
                }
            }
            // Writes one summary log entry per tick for each kind of check-in rather than one
            // entry per checkout.
            if (checkinCheckoutIds.Count > 0)
            {
                var usageLogItemBody = string.Format("Checked in {0} features due to lack of heartbeats: {1}",
                    checkinCheckoutIds.Count, string.Join(", ", checkinCheckoutIds));
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "HeartbeatCheckin", false, (int)LogSeverity.Warning, null, usageLogItemBody);
            }
            if (checkinRetainedCheckoutIds.Count > 0)
            {
                var usageLogItemBody = string.Format("Checked in {0} features due to checkout expiry: {1}",
                    checkinRetainedCheckoutIds.Count, string.Join(", ", checkinRetainedCheckoutIds));
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "ExpiryCheckin", false, (int)LogSeverity.Warning, null, usageLogItemBody);
            }
        }

        /// <summary>
        /// For every licensable feature not in the skip list, makes sure a limit row with a null
        /// `UserId` and `MaxDevices` 0 exists. Existing rows are left unchanged, and the database
        /// is written only if at least one row was added.
        /// </summary>
        public void SetAnonymousUserLimits()
        {

            // Features in this array get no anonymous limit row.
            string[] spatialAnalyzerOnly = new string[] { "XR_Visualization" };

            using (ApplicationDbContext _audc = new ApplicationDbContext())
            {
                int count = 0;
                foreach (var feature in Global.FlexLicManager.AllLicensableFeatures())
                {
                    // Check for existing anonymous limit
                    if (!spatialAnalyzerOnly.Contains(feature))
                    {
                        var u = _audc.UserLicenseFeatureLimits.Where(a => a.UserId == null && a.Feature == feature).FirstOrDefault();
                        if (u == null)
                        {
                            u = new UserLicenseFeatureLimit()
                            {
                                Id = Guid.NewGuid().ToString(),
                                UserId = null,
                                Feature = feature,
                                MaxDevices = 0
                            };
                            _audc.UserLicenseFeatureLimits.Add(u);
                            count++;
                        }
                    }
                }
                if (count > 0)
                {
                    _audc.SaveChanges();
                }
            }
        }

        public UserLicenseFeatureCheckout GetCheckoutInfo(string checkoutId)
        {
            lock (_CheckoutListLock)
            {
                return _Checkouts.Where(a => a.Id == checkoutId).FirstOrDefault();
            }
        }
        /// <summary>
        /// Returns the first entry matching all three values, or null.
        /// </summary>
        public UserLicenseFeatureCheckout GetCheckoutInfo(string userId, string feature, string machineId)
        {
            lock (_CheckoutListLock)
            {
                return _Checkouts.Where(a => a.UserId == userId && a.Feature == feature && a.MachineId == machineId).FirstOrDefault();
            }
        }
        /// <summary>
        /// 128 random bytes encode to a 172-character Base64 string (43 groups of 4). Base64
        /// contains no `;`, which keeps the key from splitting fields in `CreateLicenseBytes`.
        /// </summary>
        private string GenerateBase64KeyString()
        {
            byte[] b = new byte[128];
            _rng.GetBytes(b);
            return Convert.ToBase64String(b);
        }
        /// <summary>
        /// Loads every readable file in `Cache` and silently skips any that fail to decrypt, are
        /// expired, name an unknown feature or lack a key; skipped files stay on disk. Loaded
        /// entries get no heartbeat record, and no pool or user limits are checked here.
        /// </summary>
        public void LoadRetainedCheckouts()
        {


            List<UserLicenseFeatureRetainedCheckout> retainedCheckouts = new List<UserLicenseFeatureRetainedCheckout>();

            string cacheDir = System.IO.Path.Combine(_dataDir, "Cache");

            if (!System.IO.Directory.Exists(cacheDir))
            {
                System.IO.Directory.CreateDirectory(cacheDir);
            }

            foreach (var filePath in System.IO.Directory.GetFiles(cacheDir))
            {
                UserLicenseFeatureRetainedCheckout ulfrc = null;
                string error = null;
                if (ReadRetainedCheckoutFile(filePath, ref ulfrc, ref error))
                {
                    retainedCheckouts.Add(ulfrc);
                }
            }


            lock (_CheckoutListLock)
            {
                foreach (var rc in retainedCheckouts)
                {
                    // Entries whose `Id` is already in the list are skipped, so loading again does
                    // not duplicate them.
                    if (!_Checkouts.Where(a => a.Id == rc.Id).Any())
                    {
                        _Checkouts.Add(rc);
                    }
                }
            }


        }
        /// <summary>
        /// Writes a new file holding a retained copy with a fresh `CheckinKey` and swaps that copy
        /// into the list under the same `Id`, so the old key stops working. `expiry` is stored as
        /// given; only a later reload caps it.
        /// </summary>
        public UserLicenseFeatureRetainedCheckout RetainCheckout(UserLicenseFeatureCheckout ulfc, DateTime expiry, ref string error)
        {

            // Create retained checkout
            UserLicenseFeatureRetainedCheckout ulfrc = null;
            // `ulfc` is set to null on either failure, and that null selects the failure log entry
            // below.
            if (SaveRetainedCheckoutFile(ulfc, expiry, ref ulfrc))
            {
                if (!UpdateInMemoryCheckout(ulfrc))
                {
                    error = "Failed to update checkout";
                    ulfc = null;
                }
            }
            else
            {
                error = "Failed to save retained checkout";
                ulfrc = null;
            }

            // Log it
            if (ulfc != null)
            {
                var usageLogItemBody = string.Format("Checkout {0} (UserId={1}, MachineId={2}, feature={3}) set to 'retained' state (expiry={4})", ulfrc.Id, ulfrc.UserId, ulfrc.MachineId, ulfrc.Feature, ulfrc.Expiry.ToString("O"));
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutRetain", false, (int)LogSeverity.Warning, null, usageLogItemBody);
            }
            else
            {
                var usageLogItemBody = string.Format("Failed to set Checkout {0} (UserId={1}, MachineId={2}, feature={3}) to 'retained' state.{4}", ulfrc.Id, ulfrc.UserId, ulfrc.MachineId, ulfrc.Feature, error != null ? " " + error + "." : null);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutRetainFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
            }

            return ulfrc;
        }

        /// <summary>
        /// The supplied key must equal the retained entry's key. The file is then deleted and a
        /// plain entry is swapped in with the same `Id`, original `DateTime` and a new key, after
        /// which normal heartbeat expiry applies.
        /// </summary>
        public UserLicenseFeatureCheckout RetainCheckoutReturn(UserLicenseFeatureRetainedCheckout ulfrc, string checkinKey, ref string error)
        {
            UserLicenseFeatureCheckout ulfc = null;
            if (string.Compare(ulfrc.CheckinKey, checkinKey) != 0)
            {
                error = "CheckinKey is invalid";
                ulfc = null;
            }
            else
            {
                // `DeleteRetainedCheckoutFile` returns false when the file is already missing, so
                // this path also needs the file to exist.
                if (DeleteRetainedCheckoutFile(ulfrc))
                {
                    ulfc = new UserLicenseFeatureCheckout()
                    {
                        Id = ulfrc.Id,
                        UserId = ulfrc.UserId,
                        MachineId = ulfrc.MachineId,
                        Feature = ulfrc.Feature,
                        DateTime = ulfrc.DateTime,
                        CheckinKey = GenerateBase64KeyString()
                    };
                    if (!UpdateInMemoryCheckout(ulfc))
                    {
                        error = "Failed to update checkout";
                        ulfc = null;
                    }
                }
                else
                {
                    error = "Failed to delete retained checkout";
                    ulfc = null;
                }
            }

            // Log it
            if (ulfc != null)
            {
                var usageLogItemBody = string.Format("Checkout {0} (UserId={1}, MachineId={2}, feature={3}) returned from 'retained' state", ulfrc.Id, ulfrc.UserId, ulfrc.MachineId, ulfrc.Feature);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutReturn", false, (int)LogSeverity.Warning, null, usageLogItemBody);
            }
            else
            {
                var usageLogItemBody = string.Format("Failed to return Checkout {0} (UserId={1}, MachineId={2}, feature={3}) from 'retained' state.{4}", ulfrc.Id, ulfrc.UserId, ulfrc.MachineId, ulfrc.Feature, error != null ? " " + error + "." : null);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutReturnFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
            }

            return ulfc;
        }

        /// <summary>
        /// `days` below 1 is treated as 1. The new expiry is now plus `days`, capped at the
        /// original checkout time plus `_maxContinuousRetainDays`. If the current expiry is already
        /// that late, nothing changes and the same object is returned.
        /// </summary>
        public UserLicenseFeatureRetainedCheckout ExtendRetainCheckoutTime(UserLicenseFeatureRetainedCheckout ulfrc, int days, ref string error)
        {
            UserLicenseFeatureRetainedCheckout ulfrc2 = null;

            if (days < 1)
            {
                days = 1;
            }
            // Example: checked out on day 0, called on day 25 with 7 days gives day 32, which is
            // capped to day 28. If the expiry is already day 28, the early-return branch runs.
            DateTime maxExpiry = ulfrc.DateTime.AddDays(_maxContinuousRetainDays);
            DateTime newExpiry = DateTime.Now.AddDays(days);
            if (newExpiry > maxExpiry)
            {
                newExpiry = maxExpiry;
            }
            if (ulfrc.Expiry >= newExpiry)
            {
                var usageLogItemBody = string.Format("Checkout {0} (UserId={1}, MachineId={2}, feature={3}) 'retained' state was not updated by {4} days as the expiry date is ahead of that", ulfrc.Id, ulfrc.UserId, ulfrc.MachineId, ulfrc.Feature, days);
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutRetainExtendFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                return ulfrc;
            }
            else
            {
                // Rewriting goes through `SaveRetainedCheckoutFile`, so a successful extension
                // also gives the entry a new `CheckinKey` and a new file name.
                if (UpdateRetainedCheckoutFile(ulfrc, newExpiry, ref ulfrc2))
                {
                    if (!UpdateInMemoryCheckout(ulfrc2))
                    {
                        error = "Failed to update checkout";
                        ulfrc2 = null;
                    }
                }
                else
                {
                    error = "Failed to update retained checkout";
                    ulfrc2 = null;
                }
                if (ulfrc2 != null)
                {
                    var usageLogItemBody = string.Format("Checkout {0} (UserId={1}, MachineId={2}, feature={3}) had 'retained' state extended by {4} days (expiry={5})", ulfrc2.Id, ulfrc2.UserId, ulfrc2.MachineId, ulfrc2.Feature, days, ulfrc2.Expiry.ToString("O"));
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutRetainExtend", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                }
                else
                {
                    var usageLogItemBody = string.Format("Failed to extend Checkout {0} (UserId={1}, MachineId={2}, feature={3}) 'retained' state by {4} days.{5}", ulfrc.Id, ulfrc.UserId, ulfrc.MachineId, ulfrc.Feature, days, error != null ? " " + error + "." : null);
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "FeatureCheckoutRetainExtendFail", false, (int)LogSeverity.Warning, null, usageLogItemBody);
                }
            }

            return ulfrc2;
        }

        /// <summary>
        /// Replaces the first entry with the same `Id` by removing it and appending `updated`,
        /// which moves the entry to the end of the list. Returns false for null input or when no
        /// entry has that `Id`.
        /// </summary>
        bool UpdateInMemoryCheckout(UserLicenseFeatureCheckout updated)
        {
            bool retVal = false;
            if (updated != null)
            {
                lock (_CheckoutListLock)
                {
                    var ulfc = _Checkouts.Where(a => a.Id == updated.Id).FirstOrDefault();
                    if (ulfc != null)
                    {
                        _Checkouts.Remove(ulfc);
                        _Checkouts.Add(updated);
                        retVal = true;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds a retained copy that keeps `Id`, user, feature, machine and original `DateTime`,
        /// with the given expiry and a new `CheckinKey`. `SaveFileLocation` is filled in only after
        /// a successful write.
        /// </summary>
        bool SaveRetainedCheckoutFile(UserLicenseFeatureCheckout ulfc, DateTime expiry, ref UserLicenseFeatureRetainedCheckout ulfrc)
        {
            bool retVal = false;
            if (ulfc != null)
            {
                ulfrc = new UserLicenseFeatureRetainedCheckout()
                {
                    Id = ulfc.Id,
                    UserId = ulfc.UserId,
                    Feature = ulfc.Feature,
                    MachineId = ulfc.MachineId,
                    DateTime = ulfc.DateTime,
                    Expiry = expiry,
                    CheckinKey = GenerateBase64KeyString()
                };
                string filepath = null;
                retVal = WriteRetainedCheckoutFile(ulfrc, ref filepath);
                if (retVal)
                {
                    ulfrc.SaveFileLocation = filepath;
                }
                else
                {
                    ulfrc = null;
                }
            }            
            return retVal;
        }

        /// <summary>
        /// Goes ahead when the old file was deleted or is already gone. If it exists and cannot be
        /// deleted, no new file is written and `updated` is null.
        /// </summary>
        bool UpdateRetainedCheckoutFile(UserLicenseFeatureRetainedCheckout ulfrc, DateTime expiry, ref UserLicenseFeatureRetainedCheckout updated)
        {
            bool retVal = false;
            if (ulfrc != null)
            {
                if (DeleteRetainedCheckoutFile(ulfrc) || !System.IO.File.Exists(ulfrc.SaveFileLocation))
                {
                    retVal = SaveRetainedCheckoutFile(ulfrc, expiry, ref updated);
                }
                if (!retVal)
                {
                    updated = null;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true only when the file existed beforehand and is gone afterwards; a missing
        /// file or any exception gives false.
        /// </summary>
        bool DeleteRetainedCheckoutFile(UserLicenseFeatureRetainedCheckout ulfrc)
        {
            bool retVal = false;
            if (ulfrc != null)
            {
                string filepath = ulfrc.SaveFileLocation;

                try
                {
                    if (System.IO.File.Exists(filepath))
                    {
                        System.IO.File.Delete(filepath);
                        retVal = !System.IO.File.Exists(filepath);
                    }
                }
                catch (Exception)
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads the whole file, decrypts it with `_retainedCheckoutEncKey`, maps the JSON onto the
        /// retained type and records where it was read from. It then rejects expired entries,
        /// unknown features and missing keys. Any exception is turned into an error message and a
        /// false result.
        /// </summary>
        private bool ReadRetainedCheckoutFile(string filepath, ref UserLicenseFeatureRetainedCheckout checkoutInfo, ref string error)
        {
            bool retVal = false;
            try
            {

                byte[] data = null;
                using (System.IO.FileStream fs = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);
                }
                var decData = LicensingHelper.Decrypt2(data, _retainedCheckoutEncKey);
                var jobj = JObject.Parse(decData);
                checkoutInfo = jobj.ToObject<UserLicenseFeatureRetainedCheckout>();
                checkoutInfo.SaveFileLocation = filepath;
                var now = DateTime.Now;
                // The cap applies only to the in-memory object and is not written back to the
                // file. Example: a file expiring in 20 days, loaded now, gets an expiry of now
                // plus 7 days.
                var fileMaxExpiry = now.AddDays(_maxRetainDaysPerRequest);
                if (checkoutInfo.Expiry > fileMaxExpiry)
                {
                    checkoutInfo.Expiry = fileMaxExpiry;
                }
                if (checkoutInfo.Expiry < now)
                {
                    error = "Checkout has expired";
                    checkoutInfo = null;
                    return retVal = false;
                }
                else if (!Global.FlexLicManager.AllLicensableFeatures().Contains(checkoutInfo.Feature))
                {
                    error = "Feature is not valid";
                    checkoutInfo = null;
                    return retVal = false;
                }
                else if (string.IsNullOrWhiteSpace(checkoutInfo.CheckinKey))
                {
                    error = "CheckinKey is missing";
                    checkoutInfo = null;
                    return retVal = false;
                }
                retVal = true;
            }
            catch (Exception ex)
            {
                string exceptionDetails = ExceptionUtility.WriteExceptionToString(ex);
                error = string.Format("Exception reading saved data {0}: {1}", ex.GetType().Name, exceptionDetails);
            }
            return retVal;
        }
        /// <summary>
        /// Serializes the entry without `SaveFileLocation` (matched by name, ignoring case),
        /// encrypts it and writes it to a new file named by a fresh GUID. It never overwrites an
        /// existing file, and any exception makes it return false.
        /// </summary>
        private bool WriteRetainedCheckoutFile(UserLicenseFeatureRetainedCheckout checkoutInfo, ref string filepath)
        {
            bool retVal = false;

            try
            {
                string cacheDir = System.IO.Path.Combine(_dataDir, "Cache");
                if (!System.IO.Directory.Exists(cacheDir))
                {
                    System.IO.Directory.CreateDirectory(cacheDir);
                }

                // Get info as json string               
                var jobj = JObject.FromObject(checkoutInfo);
                var prop = jobj.Properties().Where(a => string.Compare(a.Name, "SaveFileLocation", true) == 0).FirstOrDefault();
                if (prop != null)
                {
                    jobj.Remove(prop.Name);
                }
                var data = LicensingHelper.Encrypt2(jobj.ToString(), _retainedCheckoutEncKey);

                // Save
                var saveFilename = System.IO.Path.Combine(cacheDir, System.Guid.NewGuid().ToString());
                using (System.IO.FileStream fs = new System.IO.FileStream(saveFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                {
                    fs.Write(data, 0, data.Length);
                    // `filepath` is set only after the bytes have been written.
                    filepath = saveFilename;
                    retVal = true;
                }

            }
            catch (Exception)
            {
            }
            return retVal;
        }

        public bool IsRetainedCheckout(string checkoutId)
        {
            var checkout = this.GetCheckoutInfo(checkoutId);
            return IsRetainedCheckout(checkout);
        }

        /// <summary>
        /// Compares the exact runtime type, so only `UserLicenseFeatureRetainedCheckout` itself
        /// counts; null gives false.
        /// </summary>
        public bool IsRetainedCheckout(UserLicenseFeatureCheckout ulfc)
        {
            bool retVal = false;
            if (ulfc != null)
            {
                if (ulfc.GetType() == typeof(UserLicenseFeatureRetainedCheckout))
                {
                    retVal = true;
                }
                else
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// For each license feature, keeps the oldest `Limit` retained entries by `DateTime` and
        /// removes the rest from memory only; their files and heartbeat records are left in place.
        /// Plain checkouts are not counted. `ignored` is reset and then counts removals from both
        /// passes.
        /// </summary>
        public void EnforceUserLicenseFeatureRetainedCheckoutLimits(ref int ignored)
        {
            ignored = 0;
            foreach (var lfi in Global.FlexLicManager.CmlLicenseFeatures)
            {
                lock (_CheckoutListLock)
                {
                    var retainedCheckoutByDate = this._Checkouts.Where(a => a.Feature == lfi.Id && a.GetType() == typeof(UserLicenseFeatureRetainedCheckout)).OrderBy(a => a.DateTime).Select(a => (UserLicenseFeatureRetainedCheckout)a).ToList();
                    if (retainedCheckoutByDate.Count > lfi.Limit)
                    {
                        // Example: `Limit` 3 with five retained entries dated d1 to d5 removes d4
                        // and d5 and adds 2 to `ignored`.
                        foreach (var c in retainedCheckoutByDate.Skip(lfi.Limit))
                        {
                            _Checkouts.Remove(c);
                            ignored++;
                        }
                    }
                }
            }
            using (ApplicationDbContext _audc = new ApplicationDbContext())
            {
                // A second pass applies each limit row that has a non-null `UserId`: it uses that
                // row's `MaxDevices` against the retained entries for that row's `Feature`, again
                // keeping the oldest.
                foreach (var limit in _audc.UserLicenseFeatureLimits.Where(a => a.UserId != null))
                {
                    lock (_CheckoutListLock)
                    {
                        var retainedCheckoutsByDate = this._Checkouts.Where(a => a.Feature == limit.Feature && a.GetType() == typeof(UserLicenseFeatureRetainedCheckout)).OrderBy(a => a.DateTime).Select(a => (UserLicenseFeatureRetainedCheckout)a).ToList();
                        if (retainedCheckoutsByDate.Count > limit.MaxDevices)
                        {
                            foreach (var c in retainedCheckoutsByDate.Skip(limit.MaxDevices))
                            {
                                _Checkouts.Remove(c);
                                ignored++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Encrypts `Id;UserId;Feature;MachineId;expiry;CheckinKey;TvpInstanceId` with the
        /// unsuffixed setting. The expiry uses the round-trip "O" format for retained entries and
        /// is empty for plain ones, because `string.Format` writes null as an empty string.
        /// </summary>
        public byte[] CreateLicenseBytes(UserLicenseFeatureCheckout ulfc)
        {
            string encKey = ConfigurationManager.AppSettings["FeatureLicEncKey"];
            DateTime? exp = null;
            string expStr = null;
            if (IsRetainedCheckout(ulfc))
            {
                var ulfrc = (UserLicenseFeatureRetainedCheckout)ulfc;
                exp = ulfrc.Expiry;
            }
            expStr = exp.HasValue ? exp.Value.ToString("O") : null;
            return LicensingHelper.Encrypt2(string.Format("{0};{1};{2};{3};{4};{5};{6}", ulfc.Id, ulfc.UserId, ulfc.Feature, ulfc.MachineId, expStr, ulfc.CheckinKey,Global.TvpInstanceId), encKey);
        }
        
    }
}
