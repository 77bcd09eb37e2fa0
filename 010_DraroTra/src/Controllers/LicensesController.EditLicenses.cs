/*
 * Handles a POST that bulk-edits customer machine licences: it sets their issue and expiry dates
 * and enabled flag, and adds or removes attached features. The request must pass the role check,
 * have content, arrive after the FlexLm startup step has finished, and have device-based licensing
 * switched on. The body is read as form data or JSON into name-value pairs. The dates are then
 * clamped, and each licence ID found in the database is updated, logged and saved. Limit
 * enforcement runs next, whether the edit succeeded or was rejected. Finally, email notifications
 * go out for licences whose machine sent a registration request within the last 30 days.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {


        #region Editing licenses
        [HttpPost]
        [Route("EditLicenses")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditLicenses(HttpRequestMessage request)
        {
            // The helper calls below return a ready-made rejection response or null, so this
            // variable doubles as the signal for whether to stop early.
            HttpResponseMessage response = null;
            // Security
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null) { return response; }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }


            // Until the startup step that checks FlexLm licences has completed, the request is
            // refused with 503 instead of being processed.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            // When device-based licensing is off, the request gets 501 and nothing is edited.
            if (!Global.FlexLicManager.DeviceBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("Device based licensing is not implemented.");
                return response;
            }

            var contentType = request.Content.Headers.ContentType;
            // A missing content type or media type becomes an empty string, so the JSON comparison
            // below never compares against null.
            string mediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";

            // Any body that is neither form data nor application/json leaves keyValPairs null, and
            // it is passed as null to every GetValuesFromNvc call below.
            NameValueCollection keyValPairs = null;
            if (request.Content.IsFormData())
            {
                keyValPairs = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                keyValPairs = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            var debugValues = new List<string>();
            // Only the first value of each single-valued field is used; repeated keys are ignored.
            string? issueDateRawValue = WebApiHelper.GetValuesFromNvc(keyValPairs, "IssueDate").FirstOrDefault();
            string? expiryDateRawValue = WebApiHelper.GetValuesFromNvc(keyValPairs, "ExpiryDate").FirstOrDefault();
            string? editingUser = User.Identity.GetUserName();
            string? enabledRawValue = WebApiHelper.GetValuesFromNvc(keyValPairs, "Enabled").FirstOrDefault();
            bool enabledValue = false;
            // "true" or "false" are parsed directly. Otherwise an HTML checkbox value of "on", in
            // any case, means true. Any other text or an absent field leaves false, because a
            // failed TryParse outputs false. For example, "On" gives true, "yes" gives false and
            // null gives false.
            if (!bool.TryParse(enabledRawValue, out enabledValue) && !string.IsNullOrEmpty(enabledRawValue))
            {
                enabledValue = enabledRawValue.ToLower() == "on";
            }
            string[] licenseFeaturesId = WebApiHelper.GetValuesFromNvc(keyValPairs, "LicenseFeatures");
            // The alternate spelling is tried only when the first key yields an empty array; a
            // null result is kept as it is.
            if (licenseFeaturesId != null && licenseFeaturesId.Count() == 0) { licenseFeaturesId = WebApiHelper.GetValuesFromNvc(keyValPairs, "LicenceFeatures"); } // (Bodge) Currently there is inconsistent spelling of LicenseFeatures across Server and Content management UI.
            string? remUncheckedRaw = WebApiHelper.GetValuesFromNvc(keyValPairs, "RemoveUncheckedFeatures").FirstOrDefault();
            bool remUncheckedValue = false;
            // RemoveUncheckedFeatures follows the same true/false/"on" rule as Enabled.
            if (!bool.TryParse(remUncheckedRaw, out remUncheckedValue) && !string.IsNullOrEmpty(remUncheckedRaw))
            {
                remUncheckedValue = remUncheckedRaw.ToLower() == "on";
            }

            string[] licenseId = WebApiHelper.GetValuesFromNvc(keyValPairs, "LicenseId");
            var licenseIdCount = licenseId.Count();

            string? dateLocale = WebApiHelper.GetValuesFromNvc(keyValPairs, "DateLocale").FirstOrDefault();
            string? dateTimeZone = WebApiHelper.GetValuesFromNvc(keyValPairs, "DateTimeZone").FirstOrDefault();
            string? dateCalendar = WebApiHelper.GetValuesFromNvc(keyValPairs, "DateCalendar").FirstOrDefault();
            DateTime issueDateValue;
            // Both dates use the same locale, time zone and calendar, and parse messages go into
            // debugValues. The clamping below runs even if parsing failed; the flags are only
            // checked when deciding whether to apply the edit.
            bool issueDateParseFlag = LicensingHelper.TryParseDateTime(issueDateRawValue, dateLocale, dateTimeZone, dateCalendar, out issueDateValue, debugValues);
            DateTime expiryDateValue;
            bool expiryDateParseFlag = LicensingHelper.TryParseDateTime(expiryDateRawValue, dateLocale, dateTimeZone, dateCalendar, out expiryDateValue, debugValues);

            // Cap expiry date to the server's own SERVER statement expiry - you can't extend a license
            // further than your own server license allows.
            if (Global.FlexLicManager.WebApplicationLicenseExpiryDate.HasValue &&
                Global.FlexLicManager.WebApplicationLicenseExpiryDate < expiryDateValue)
            {
                expiryDateValue = Global.FlexLicManager.WebApplicationLicenseExpiryDate.Value;
                debugValues.Add($"ExpiryDate capped to {expiryDateValue} (server's own license expires).");
            }

            // Backdating is not allowed - bump any past issue date to today so the new
            // FEATURE line cannot be made to appear to have started earlier than this moment.
            var todayDate = DateTime.Now.Date;
            // Only dates before midnight today are bumped, so an issue time later today keeps its
            // time of day.
            if (issueDateValue < todayDate)
            {
                issueDateValue = todayDate;
                debugValues.Add($"IssueDate capped to {issueDateValue} (cannot backdate).");
            }

            // Maximum licence length is 3 months (93 calendar days).
            TimeSpan issueToExpiryTimespan = expiryDateValue.Subtract(issueDateValue);
            // TimeSpan.Days counts whole days, so a span of 93 days plus some hours is not capped.
            // The cap adds three calendar months, which is 89 to 92 days depending on the months
            // involved.
            if (issueToExpiryTimespan.Days > 93)
            {
                expiryDateValue = issueDateValue.AddMonths(3);
                debugValues.Add($"ExpiryDate capped to {expiryDateValue} (max length is 3 months).");
            }


            // The only permission test here is that the authenticated identity has a non-blank
            // user name.
            var userHasLicenseEditPermission = !string.IsNullOrWhiteSpace(editingUser);

            // All four conditions must hold; otherwise the request ends as 400 with the
            // accumulated debug text.
            if (licenseIdCount > 0 && issueDateParseFlag && expiryDateParseFlag && userHasLicenseEditPermission)
            {
                int numLicencesChanged = 0;
                // One context is shared by all licences, and SaveChanges is called once per
                // licence.
                using (ApplicationDbContext licContext = new ApplicationDbContext())
                {
                    foreach (string? id in licenseId)
                    {
                        // Check the ID is in the Db
                        var cml = licContext.CustomerMachineLicences.Where(c => c.Id == id).FirstOrDefault();
                        // IDs that are not in the database are skipped silently and are not
                        // counted as changed.
                        if (cml != null)
                        {
                            // Update Features, if requested
                            DateTime? minimumExpiryDate = null; // Hoist the minimum date outside to allow capping of the overall license 
                                                                // to the feature expiry date of the shortest license
                            var debugSubValues = new List<string>();
                            foreach (var licFeatureId in licenseFeaturesId)
                            {
                                // Requested features are accepted only if the licence manager's
                                // CmlLicenseFeatures contains them; any others are reported and
                                // dropped.
                                var licFeature = Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.Id == licFeatureId).FirstOrDefault();
                                if (licFeature != null)
                                {
                                    debugSubValues.Add(licFeatureId);
                                    if (licFeature.ExpiryDate != null)
                                    {
                                        if (minimumExpiryDate == null) { minimumExpiryDate = licFeature.ExpiryDate; }
                                        else if (licFeature.ExpiryDate < minimumExpiryDate) { minimumExpiryDate = licFeature.ExpiryDate; }
                                    }
                                }
                                else
                                {
                                    debugValues.Add($"'{licFeatureId}' not added to license.");
                                }
                            }
                            // The validated list replaces the requested one. Later licences
                            // therefore loop over the already filtered list, so an unknown feature
                            // ID is reported only once.
                            licenseFeaturesId = debugSubValues.ToArray();

                            // For example, if the requested expiry is 80 days out and one selected
                            // feature expires in 30 days, the licence gets that 30-day date.
                            // Because expiryDateValue is shared, the cap also applies to every
                            // later licence.
                            if (minimumExpiryDate.HasValue && minimumExpiryDate.Value < expiryDateValue)
                            {
                                expiryDateValue = minimumExpiryDate.Value;
                                debugValues.Add($"ExpiryDate capped to {minimumExpiryDate} by the expiry date of FlexLm features.");
                            }


                            // This snapshot is taken before any additions, so the removal pass
                            // below only considers components that already existed.
                            var existingLicComponents = licContext.LicenseComponents.Where(a => a.LicenseId == cml.Id).ToArray();

                            foreach (string licFeatureId in licenseFeaturesId)
                            {
                                // A feature is added only if the licence lacks it, so repeated
                                // requests do not create duplicate components.
                                bool licenseExists = existingLicComponents.Where(a => a.LicenseableFeatureId == licFeatureId).Any();
                                if (!licenseExists)
                                {
                                    LicenseComponent lc = new LicenseComponent
                                    {
                                        LicenseId = cml.Id,
                                        LicenseableFeatureId = licFeatureId
                                    };
                                    licContext.LicenseComponents.Add(lc);
                                }
                            }

                            // With removal requested, each existing component not in the validated
                            // list is deleted. An empty list removes all of them.
                            if (remUncheckedValue == true)
                            {
                                foreach (var lic in existingLicComponents)
                                {
                                    if (!licenseFeaturesId.Contains(lic.LicenseableFeatureId))
                                    {
                                        licContext.LicenseComponents.Remove(lic);
                                    }
                                }
                            }

                            // Update Licence

                            cml.IssueDate = issueDateValue;
                            // Dates are written only after the server-licence, backdating, length
                            // and feature caps have all been applied.
                            cml.ExpiryDate = expiryDateValue;
                            cml.Enabled = enabledValue;

                            var customer = licContext.Customers.Where(a => a.Id == cml.CustomerId).FirstOrDefault();
                            // A licence whose customer row is missing is logged with a null email.
                            string? custEmail = customer != null ? customer.EmailAddress : null;

                            // debugValues accumulates across licences, so each log entry also
                            // carries the messages produced for earlier licences.
                            UsageLogHelper.RecordLicenseEvent(cml.Id, "Edit", custEmail, cml.MachineId, User.Identity.GetUserId(), string.Join("\n", debugValues.ToArray()));
                            numLicencesChanged++;


                            // Saving per licence means earlier licences stay committed if a later
                            // one throws.
                            licContext.SaveChanges();
                        }
                    } // Loop of licences to be edited
                }
                debugValues.Add(string.Format("Edited " + numLicencesChanged.ToString() + " licenses"));

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(string.Join("\n", debugValues.ToArray()), Encoding.UTF8);
            }
            else
            {
                if (!userHasLicenseEditPermission) { debugValues.Add("User doesn't have permission to edit licenses"); }

                // A rejected edit is still recorded in the usage log, together with the reasons
                // gathered so far.
                UsageLogHelper.AddUsageLogEntry("License", "EditMany", true, 1, User.Identity.GetUserId(), string.Join("\n", debugValues.ToArray()));

                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent(string.Join("\n", debugValues.ToArray()), Encoding.UTF8);
            }


            int disabledByEnforcement = 0, removedByEnforcement = 0;
            // Enforcement runs after both the success and the rejection branch and reports its
            // counts through the two ref arguments.
            Global.FlexLicManager.EnforceCustomerMachineLicenceLimits(ref disabledByEnforcement, ref removedByEnforcement);
            if (disabledByEnforcement > 0 || removedByEnforcement > 0)
            {
                debugValues.Add($"Disabled {disabledByEnforcement} license(s) and removed {removedByEnforcement} feature(s) to meet web application license requirements");
            }




            // A new context re-reads the licences after saving and enforcement, and the
            // notification email is built from these freshly read values.
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                foreach (string? id in licenseId)
                {
                    // Check the ID is in the Db
                    var cml = context.CustomerMachineLicences.Where(c => c.Id == id).FirstOrDefault();
                    if (cml != null)
                    {
                        // Send an email notification
                        DateTime? lastModifiedDate = null;
                        // Only the machine's most recent registration request is used to judge
                        // whether it is still active.
                        var reg = context.RegistrationRequests.Where(a => a.MachineId == cml.MachineId).OrderByDescending(a => a.RequestDate).FirstOrDefault();
                        if (reg != null)
                        {
                            lastModifiedDate = reg.RequestDate;
                        }
                        if (lastModifiedDate.HasValue)
                        {
                            // The email is sent only if that request is at most 30 days old,
                            // counting 30 days exactly as recent.
                            if (DateTime.Now.Subtract(lastModifiedDate.Value) <= new TimeSpan(30, 0, 0, 0)) // IF the request is older than a month, its most likely going to be stopped, no longer in use, half installed state
                            {
                                var features = context.LicenseComponents.Where(a => a.LicenseId == id).Select(a => a.LicenseableFeatureId).ToArray();

                                var customer = context.Customers.Where(a => a.Id == cml.CustomerId).FirstOrDefault();

                                // The machine's Type value is what gets passed to the notification
                                // as custMachId.
                                var custMachId = context.Machines.Where(a => a.Id == cml.MachineId).Select(a => a.Type).FirstOrDefault();

                                var compType = "Pro";
                                // Any feature ID containing "Trial" (case-sensitive) marks the
                                // licence as "Free"; otherwise it is "Pro".
                                if (features.Where(a => a.Contains("Trial")).Any())
                                {
                                    compType = "Free";
                                }

                                LicensingHelper.SendLicenseUpdatedActiveEmailNotificationToCustomer(request.GetOwinContext().GetUserManager<ApplicationUserManager>(),
                                                                                                    request.RequestUri, cml.MachineId, compType, custMachId, customer.EmailAddress,
                                                                                                    cml.Id, cml.IssueDate,
                                                                                                    cml.ExpiryDate, features);
                            }
                        }
                    }
                }
            }

            // This returns the response built in either the success or the rejection branch; the
            // enforcement and email steps do not replace it.
            return response;
        }
        #endregion
    }


}
