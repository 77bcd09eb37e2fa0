using System;
using System.Collections.Generic;
using DraroTra.EFModels.UsageLogging;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Data.Entity.Validation;
using System.Linq;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.Models;

namespace DraroTra.Logic
{
    /// <summary>
    /// Created ad-hoc as people are implementing features if the might seem to be state changing stuff that would 
    /// be worth logging, altough some are logged in other places per usual copy and paste convention. At the
    /// time this was first written we'd no idea how things might be used other than just to log licence usage.
    /// 
    /// Categories and names should be considered fixed once released. If you're going to make any changes
    /// please make sure that reporting and derived schema regeneration is still working and update the manual.
    /// </summary>
    public static class UsageLogHelper
    {
        // Device type used when the request has no (or an unusable) X-Device-Type header.
        private const string UnknownDeviceType = "Unknown";

        // Upper bound on the length of a stored device label.
        private const int MaxDeviceTypeLength = 128;

        /// <summary>
        /// Writes one audit row in its own context and returns true only once it is saved. Any
        /// failure, including a database validation error, is logged to file and gives false, so
        /// callers never see an exception from here.
        /// </summary>
        public static bool AddUsageLogEntry(string category, string name, bool isUserAction, int importance, string userId, string suppliedData = null)
        {
            bool result = false;
            try
            {
                using (var ctxt = new ApplicationDbContext())
                {
                    // DateTime.Now stores the server's local time, not UTC, so reports that
                    // compare times across servers must allow for this.
                    var loggedEvent = new LoggedEvent()
                    {
                        DateTime = DateTime.Now,
                        Category = category,
                        Name = name,
                        IsUserAction = isUserAction,
                        Importance = importance,
                        UserId = userId,
                        SuppliedData = suppliedData,
                    };

                    ctxt.LoggedEvents.Add(loggedEvent);
                    ctxt.SaveChanges();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtility.LogExceptionToFile(ex, nameof(AddUsageLogEntry));
            }
            return result;
        }

        /// <summary>
        /// Adds an outer catch for anything that escapes the inner handler, such as a failure while
        /// writing the exception file. Callers get false instead of an exception.
        /// </summary>
        public static bool AddUsageLogEntry_AllowSilentFail(string category, string name, bool isUserAction, int importance, string userId, string suppliedData)
        {
            bool result = false;
            try
            {
                result = AddUsageLogEntry(category, name, isUserAction, importance, userId, suppliedData);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Records a successful sign-in. <paramref name="deviceType"/> is the client self-reported device
        /// label (from the X-Device-Type header, e.g. "iOS 16.4 / Safari"); this is a usage-analytics aid,
        /// NOT a security control, since the value is trivially spoofable and may be missing entirely.
        /// </summary>
        public static bool RecordLoginEvent(string userId, string userName, bool api, bool oidc, string deviceType = null)
        {
            // Produces one of four names: WebsiteLogin, WebsiteOidcLogin, WebApiLogin or
            // WebApiOidcLogin. Failed sign-ins reuse the same names under a different category.
            var name = string.Format(@"{0}{1}Login", api ? "WebApi" : "Website", oidc ? "Oidc" : "");
            // Only the device label is sanitised here; userName is written exactly as supplied.
            var suppliedData = string.Format(@"user={0}, DeviceType={1}", userName, SanitiseDeviceType(deviceType));
            return AddUsageLogEntry(@"SignIn", name, true, 1, userId, suppliedData);
        }

        /// <summary>
        /// Records a failed sign-in attempt. <paramref name="deviceType"/> is best-effort client info only,
        /// makes no guarantee and has no meaning as a security control.
        /// </summary>
        public static bool RecordLoginFailureEvent(string userId, string userName, bool api, bool oidc, string msg, string deviceType = null)
        {
            var name = string.Format(@"{0}{1}Login", api ? "WebApi" : "Website", oidc ? "Oidc" : "");
            var suppliedData = string.Format(@"user={0}, DeviceType={1}, msg={2}", userName?.Replace(',', ' '), SanitiseDeviceType(deviceType), msg);
            return AddUsageLogEntry(@"SignInFailure", name, true, 1, userId, suppliedData);
        }

        public static bool RecordPageAccessEvent(string userId, string pageUrl)
        {
            // The URL is stored as the whole SuppliedData, with no key=value wrapping.
            return AddUsageLogEntry(@"PageAccess", @"PageAccess", true, 1, userId, pageUrl);
        }

        public static bool RecordModelAccessEvent(string userId, string modelId, string modelName)
        {
            var suppliedData = string.Format("ModelName={0}\r\nModelId={1}", modelName, modelId);
            return AddUsageLogEntry(@"ModelAccess", @"ModelAccess", true, 2, userId, suppliedData);
        }

        public static bool RecordModelAccessEvent(string userId, string modelId, string modelName, string extra)
        {
            // The line break is added only when extra has visible text. With extra "a" this gives
            // "ModelName=m\r\nModelId=1\r\na". A null extra adds nothing, while whitespace-only
            // extra is appended with no break.
            var suppliedData = string.Format("ModelName={0}\r\nModelId={1}{2}", modelName, modelId, (string.IsNullOrWhiteSpace(extra) ? null : "\r\n") + extra);
            return AddUsageLogEntry(@"ModelAccess", @"ModelAccess", true, 2, userId, suppliedData);
        }

        public static bool RecordModelAccessFailEvent(string userId, string modelId, string filename, string reason)
        {
            var suppliedData = string.Format("ModelName={0}\r\nModelId={1}\r\nReason={2}", filename, modelId, reason);
            return AddUsageLogEntry(@"ModelAccess", @"ModelAccessFail", true, 2, userId, suppliedData);
        }

        public static bool RecordInputFileAccessEvent(string userId, string InputFileId, string filename)
        {
            var suppliedData = string.Format("InputFileName={0}\r\nInputFileId={1}", filename, InputFileId);
            return AddUsageLogEntry(@"InputFileAccess", @"InputFileAccess", true, 2, userId, suppliedData);
        }

        public static bool RecordInputFileAccessFailEvent(string userId, string id, string filename, string reason)
        {
            var suppliedData = string.Format("InputFileName={0}\r\nInputFileId={1}\r\nReason={2}", filename, id, reason);
            return AddUsageLogEntry(@"InputFileAccess", @"InputFileAccessFail", true, 2, userId, suppliedData);
        }

        public static bool RecordExperienceAccessEvent(string userId, string modelId, string experienceFile)
        {
            var suppliedData = string.Format("ModelId={0}\r\nExperienceFile={1}", modelId, experienceFile);
            return AddUsageLogEntry(@"ExperienceAccess", @"ExperienceAccess", true, 2, userId, suppliedData);
        }

        public static bool RecordExperienceAccessFailEvent(string userId, string id, string filename, string reason)
        {
            var suppliedData = string.Format("ExperienceName={0}\r\nExperienceId={1}\r\nReason={2}", filename, id, reason);
            return AddUsageLogEntry(@"ExperienceAccess", @"ExperienceAccessFail", true, 2, userId, suppliedData);
        }

        public static bool RecordModelDeleteEvent(string userId, string modelId, string fileName)
        {
            var suppliedData = string.Format("ModelName={0}\r\nModelId={1}", fileName, modelId);
            return AddUsageLogEntry(@"ModelDelete", @"ModelDelete", true, 3, userId, suppliedData);
        }

        public static bool RecordFileUploadEvent(string userId, string fileId, string fileName, string folder = null)
        {
            var suppliedData = string.Format("FileName={0}\r\nFileId={1}\r\nFolder={2}", fileName, fileId, folder);
            return AddUsageLogEntry(@"FileUpload", @"FileUpload", true, 3, userId, suppliedData);
        }

        public static bool RecordFileUploadFailEvent(string userId, string fileId, string fileName)
        {
            var suppliedData = string.Format("FileName={0}\r\nFileId={1}", fileName, fileId);
            return AddUsageLogEntry(@"FileUpload", @"FileUploadFailed", true, 3, userId, suppliedData);
        }

        public static bool RecordLicenseEvent(string licenseId, string licenseCategory, string customerEmail, string machineId, string userId, string msg)
        {
            // msg is appended to the MachineId line after a space, not on a new line, and is left
            // out when null.
            var suppliedData = string.Format("LicenseId={0}\r\nEmail={1}\r\nMachineId={2}{3}", licenseId, customerEmail, machineId, msg != null ? " msg=" + msg : null);
            // The event counts as a user action only when a userId is given, so licence events
            // raised without a user are logged as system events.
            return AddUsageLogEntry(@"License", licenseCategory, userId != null, 6, userId, suppliedData);
        }

        // Conservative whitelist: keep letters, digits, spaces, dot, dash and underscore only and cap the
        // length so nothing client-supplied ever gets interpreted as markup, HTML or a SuppliedData log
        // injection. Anything that sanitises to empty is normalised to UnknownDeviceType.
        internal static string SanitiseDeviceType(string deviceType)
        {
            // Null, empty and whitespace-only input all map to "Unknown", so the stored label is
            // never blank.
            if (string.IsNullOrWhiteSpace(deviceType))
            {
                return UnknownDeviceType;
            }
            var sb = new System.Text.StringBuilder(MaxDeviceTypeLength);
            var trimmed = deviceType.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits. "iOS 16.4 /
                // Safari" becomes "iOS 16.4  Safari": the slash is dropped and both spaces around
                // it are kept.
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
                // The length check runs after each append, so the result holds at most 128
                // characters. Any input beyond that point is never scanned.
                if (sb.Length >= MaxDeviceTypeLength)
                {
                    break;
                }
            }
            // A second trim is needed because removing characters can leave spaces at either end.
            // For example, "/ x /" becomes " x " before this trim.
            var sanitised = sb.ToString().Trim();
            // Input made only of rejected characters, such as "///", also becomes "Unknown".
            return string.IsNullOrWhiteSpace(sanitised) ? UnknownDeviceType : sanitised;
        }

        /// <summary>
        /// Parses a SuppliedData string of the form "key=value, key=value" back into a lookup of its individual fields.
        /// </summary>
        public static Dictionary<string, string> ParseSuppliedData(string suppliedData)
        {
            var results = new Dictionary<string, string>();
            // Fields are split on commas only, and null input gives an empty dictionary. Any comma
            // inside a value cuts that value short.
            foreach (var part in (suppliedData ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = part.IndexOf('=');
                // Parts without '=' are skipped. Only the first '=' separates key from value, so
                // "a=b=c" gives key "a" and value "b=c".
                if (idx >= 0)
                {
                    // If a key repeats, the later value replaces the earlier one instead of
                    // throwing.
                    results[part.Substring(0, idx).Trim()] = part.Substring(idx + 1).Trim();
                }
            }
            return results;
        }
    }
}
