/*
 * Edits an existing customer machine licence from a POST request. Guard checks run first, then
 * fields are read from form or JSON content and the dates are clamped. One ApplicationDbContext
 * then syncs the licence's LicenseComponent rows with the requested features and updates the
 * licence row. Every adjustment or error is appended to responseMessages, which becomes the
 * plain-text response body and is also written to the usage log. After saving, the manager's limit
 * enforcement runs, and the customer is emailed when the machine registered in the last 30 days.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json.Serialization;
using System.Data;
using System.ComponentModel.DataAnnotations;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
        /// <summary>
        /// The route id is only the last fallback for the licence id, because the body fields
        /// LicenseId and then LicenceId take precedence. CORS allows any origin and exposes the
        /// ETag header.
        /// </summary>
        [HttpPost]
        [Route("EditLicense/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditLicense(string id, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // Four guards run in order and each returns at once. RedirectUnlessInRole and
            // RedirectNullContent return null when the request may go on.
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null)
            {
                return response;
            }
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }
            // Edits get 503 until the startup licence check has completed, because the feature
            // list and expiry limits used below are read from Global.FlexLicManager.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }
            // When device based licensing is off, the endpoint answers 501 before reading any
            // fields.
            if (!Global.FlexLicManager.DeviceBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("Device based licensing is not implemented.");
                return response;
            }
            // A missing Content-Type header yields an empty string, so the JSON comparison below
            // is simply false.
            string mediaType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ? request.Content.Headers.ContentType.MediaType : "";
            // nvc stays null for content that is neither form data nor application/json, and every
            // lookup below passes that null collection to GetValuesFromNvc.
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            List<string> responseMessages = new List<string>();
            // The precedence is body LicenseId, then body LicenceId, then the route id; only a
            // missing value falls through, not an empty one.
            string licenseId = WebApiHelper.GetValuesFromNvc(nvc, "LicenseId").FirstOrDefault();
            licenseId = licenseId ?? WebApiHelper.GetValuesFromNvc(nvc, "LicenceId").FirstOrDefault();
            licenseId = licenseId ?? id;
            string customerId = WebApiHelper.GetValuesFromNvc(nvc, "CustomerId").FirstOrDefault();
            // The description accepts both spellings in the same way, with LicenseDesc first.
            string description = WebApiHelper.GetValuesFromNvc(nvc, "LicenseDesc").FirstOrDefault();
            description = description ?? WebApiHelper.GetValuesFromNvc(nvc, "LicenceDesc").FirstOrDefault();
            string issueDateStr = WebApiHelper.GetValuesFromNvc(nvc, "IssueDate").FirstOrDefault();
            string expiryDateStr = WebApiHelper.GetValuesFromNvc(nvc, "ExpiryDate").FirstOrDefault();
            // IssuedBy is the signed-in user name, not a request field, so each edit re-stamps the
            // issuer.
            string license_admin = User.Identity.GetUserName();
            string[] license_features = WebApiHelper.GetValuesFromNvc(nvc, "LicenseFeatures");
            // The LicenceFeatures spelling is tried only when the first key yields an empty array,
            // not when it yields null.
            if (license_features != null && license_features.Count() == 0)
            {
                license_features = WebApiHelper.GetValuesFromNvc(nvc, "LicenceFeatures");
            }
            // A single comma-joined value is split, so "A,B,,C" becomes A, B and C, while a lone
            // value without a comma is kept as is.
            if (license_features != null && license_features.Count() == 1 && license_features[0].Contains(',') == true)
            {
                license_features = license_features[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            string enableStatus = WebApiHelper.GetValuesFromNvc(nvc, "Enabled").FirstOrDefault();
            Boolean boolKeys;
            // "true" or "false" in any case parse directly. Otherwise "on", which a checked HTML
            // checkbox posts, means true, and other text means false. A missing or empty value
            // keeps the false that TryParse assigned.
            if (!Boolean.TryParse(enableStatus, out boolKeys) && !String.IsNullOrEmpty(enableStatus))
            {
                boolKeys = enableStatus.ToLower() == "on";
            }
            // The locale, time zone and calendar apply to both dates.
            string locale = WebApiHelper.GetValuesFromNvc(nvc, "DateLocale").FirstOrDefault();
            string timeZone = WebApiHelper.GetValuesFromNvc(nvc, "DateTimeZone").FirstOrDefault();
            string calendar = WebApiHelper.GetValuesFromNvc(nvc, "DateCalendar").FirstOrDefault();
            DateTime issueDate;
            // TryParseDateTime receives responseMessages, so anything it adds ends up in the body;
            // the else branch adds no date message of its own.
            bool issueDateParsed = LicensingHelper.TryParseDateTime(issueDateStr, locale, timeZone, calendar, out issueDate, responseMessages);
            DateTime expiryDate;
            bool expiryDateParsed = LicensingHelper.TryParseDateTime(expiryDateStr, locale, timeZone, calendar, out expiryDate, responseMessages);
            bool licenseIdPresent = !String.IsNullOrWhiteSpace(licenseId);
            bool license_adminPresent = !String.IsNullOrWhiteSpace(license_admin);
            // Only the licence id, both parsed dates and a user name are required here; the
            // customer id, description and features are optional at this point.
            if (licenseIdPresent && issueDateParsed && expiryDateParsed && license_adminPresent)
            {
                // Don't create licenses that expire after the web application license
                if (Global.FlexLicManager.WebApplicationLicenseExpiryDate != null && expiryDate > Global.FlexLicManager.WebApplicationLicenseExpiryDate)
                {
                    // The first cap keeps the licence from outlasting the server's own licence
                    // expiry date.
                    expiryDate = Global.FlexLicManager.WebApplicationLicenseExpiryDate.Value;
                    responseMessages.Add("ExpiryDate capped to " + expiryDate.ToString() + " (server's own license expires).");
                }
                // Don't permit issue dates in the past
                DateTime today = DateTime.Now.Date;
                if (issueDate < today)
                {
                    issueDate = today;
                    responseMessages.Add("IssueDate capped to " + issueDate.ToString() + " (cannot backdate).");
                }
                // Don't permit longer than three month
                TimeSpan span = expiryDate.Subtract(issueDate);
                // The threshold is 93 days, but the cap is three calendar months. A 95-day span
                // becomes the issue date plus three months, roughly 89 to 92 days, while a 93-day
                // span passes unchanged. The span is measured from the issue date as already
                // raised above.
                if (span.Days > 3 * 31)
                {
                    expiryDate = issueDate.AddMonths(3);
                    responseMessages.Add("ExpiryDate capped to " + expiryDate.ToString() + " (max length is 3 months).");
                }
                using (var context = new ApplicationDbContext())
                {
                    var existingCustomerMachineLicence = context.CustomerMachineLicences.Where(ml => ml.Id == licenseId).FirstOrDefault();
                    Customer customer = null;
                    // An explicit CustomerId reassigns the licence to that customer. If that id
                    // matches no row, customerExists is false and the request fails; it does not
                    // fall back to the licence's current customer.
                    if (customerId != null)
                    {
                        customer = context.Customers.Where(c => c.Id == customerId).FirstOrDefault();
                    }
                    else if (existingCustomerMachineLicence != null)
                    {
                        customer = context.Customers.Where(c => c.Id == existingCustomerMachineLicence.CustomerId).FirstOrDefault();
                    }
                    // The machine row is looked up so its id can go into the usage log and
                    // notification.
                    var existingMachine = existingCustomerMachineLicence != null ? context.Machines.Where(m => m.Id == existingCustomerMachineLicence.MachineId).FirstOrDefault() : null;
                    LicenseComponent[] existingLicenseComponents = context.LicenseComponents.Where(a => a.LicenseId == licenseId).ToArray();
                    Boolean licenseExists = existingCustomerMachineLicence != null;
                    Boolean customerExists = customer != null;
                    if (licenseExists && customerExists && existingLicenseComponents != null)
                    {
                        // Don't create license components with features that expire before the license
                        DateTime? earliestFlexLicFeatureExpiryDate = null;
                        List<String> valid_features = new List<String>();
                        // Each requested id must match one of the manager's CmlLicenseFeatures.
                        // Unknown ids are dropped with a message, and the earliest ExpiryDate
                        // among the known ones is tracked.
                        for (int i = 0; i < license_features.Length; i++)
                        {
                            string licFeatureId = license_features[i];
                            var licFeature = Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.Id == licFeatureId).FirstOrDefault();
                            if (licFeature != null)
                            {
                                valid_features.Add(licFeatureId);
                                if (licFeature.ExpiryDate != null)
                                {
                                    if (earliestFlexLicFeatureExpiryDate == null)
                                    {
                                        earliestFlexLicFeatureExpiryDate = licFeature.ExpiryDate;
                                    }
                                    else if (licFeature.ExpiryDate < earliestFlexLicFeatureExpiryDate)
                                    {
                                        earliestFlexLicFeatureExpiryDate = licFeature.ExpiryDate;
                                    }
                                }
                            }
                            else
                            {
                                responseMessages.Add(String.Format("'{0}' not added to license.", licFeatureId));
                            }
                        }
                        license_features = valid_features.ToArray();
                        // This cap runs after the three-month cap and can only shorten the
                        // licence. For example, a three-month licence whose earliest feature
                        // expires in one month ends in one month.
                        if (earliestFlexLicFeatureExpiryDate != null && earliestFlexLicFeatureExpiryDate.Value < expiryDate)
                        {
                            expiryDate = earliestFlexLicFeatureExpiryDate.Value;
                            responseMessages.Add(String.Format("ExpiryDate capped to {0} by the expiry date of FlexLm features.", earliestFlexLicFeatureExpiryDate));
                        }
                        // Components are synced as a set difference. Existing A and B with
                        // requested B and C adds C here, removes A in the next loop and leaves B
                        // untouched.
                        for (int i = 0; i < license_features.Length; i++)
                        {
                            string licFeatureId = license_features[i];
                            if (!existingLicenseComponents.Where(a => a.LicenseableFeatureId == licFeatureId).Any())
                            {
                                var licenseComponent = new LicenseComponent()
                                {
                                    LicenseId = licenseId,
                                    LicenseableFeatureId = licFeatureId,
                                };
                                context.LicenseComponents.Add(licenseComponent);
                            }
                        }
                        foreach (LicenseComponent existingComponent in existingLicenseComponents)
                        {
                            Boolean licFeatureStillPresent = license_features.Contains(existingComponent.LicenseableFeatureId);
                            if (!licFeatureStillPresent)
                            {
                                context.LicenseComponents.Remove(existingComponent);
                            }
                        }

                        // These fields are overwritten on every successful edit, and ModifiedDate
                        // uses server local time.
                        existingCustomerMachineLicence.CustomerId = customer.Id;
                        existingCustomerMachineLicence.IssueDate = issueDate;
                        existingCustomerMachineLicence.ExpiryDate = expiryDate;
                        existingCustomerMachineLicence.IssuedBy = license_admin;
                        existingCustomerMachineLicence.Description = description;
                        existingCustomerMachineLicence.ModifiedDate = DateTime.Now;
                        existingCustomerMachineLicence.Enabled = boolKeys;

                        // The final expiry and enabled state are echoed so the caller sees the
                        // result after all caps.
                        responseMessages.Add("ExpiryDate: " + expiryDate.ToString());
                        responseMessages.Add("Enabled: " + boolKeys.ToString());

                        // Changes are saved before logging and enforcement. The log text is every
                        // message so far, joined with spaces.
                        context.SaveChanges();
                        UsageLogHelper.RecordLicenseEvent(licenseId, "Edit", customer.EmailAddress, existingMachine.Id, User.Identity.GetUserId(), string.Join(" ", responseMessages.ToArray()));

                        // Disable licenses and remove features if the web application license requires it
                        int disabledLicenses = 0;
                        int removedFeatures = 0;
                        // The counters start at zero and are filled by reference; a message is
                        // added only if either is nonzero. It is added after the log entry, so the
                        // log does not contain it.
                        Global.FlexLicManager.EnforceCustomerMachineLicenceLimits(ref disabledLicenses, ref removedFeatures);
                        if (disabledLicenses > 0 || removedFeatures > 0)
                        {
                            responseMessages.Add(String.Format("Disabled {0} license(s) and removed {1} feature(s) to meet web application license requirements", disabledLicenses, removedFeatures));
                        }

                        if (existingCustomerMachineLicence != null)
                        {
                            DateTime? lastRegistrationDate = null;
                            // Only the newest registration request for the machine, by
                            // RequestDate, counts. The email is sent only if that request is at
                            // most 30 days old, so a machine with no request gets none.
                            var registrationRequest = context.RegistrationRequests.Where(a => a.MachineId == existingCustomerMachineLicence.MachineId).OrderByDescending(a => a.RequestDate).FirstOrDefault();
                            if (registrationRequest != null)
                            {
                                lastRegistrationDate = registrationRequest.RequestDate;
                            }
                            if (lastRegistrationDate != null)
                            {
                                if ((DateTime.Now.Subtract(lastRegistrationDate.Value) <= TimeSpan.FromDays(30)))
                                {
                                    var cust = context.Customers.Where(a => a.Id == existingCustomerMachineLicence.CustomerId).FirstOrDefault();
                                    string machineSn = context.Machines.Where(a => a.Id == existingCustomerMachineLicence.MachineId).Select(a => a.Type).FirstOrDefault();
                                    // The type is "Free" if any kept feature id contains "Trial"
                                    // (case-sensitive) and "Pro" otherwise. The value passed as
                                    // machineSn is the machine's Type column.
                                    string licenseType = "Pro";
                                    if (license_features.Where(a => a.Contains("Trial")).Any())
                                    {
                                        licenseType = "Free";
                                    }
                                    // The email carries the dates and filtered feature list just
                                    // saved, so caps applied above are what the customer sees.
                                    LicensingHelper.SendLicenseUpdatedActiveEmailNotificationToCustomer(request.GetOwinContext().GetUserManager<ApplicationUserManager>(),
                                        request.RequestUri,
                                        existingCustomerMachineLicence.MachineId,
                                        licenseType,
                                        machineSn,
                                        cust.EmailAddress,
                                        existingCustomerMachineLicence.Id,
                                        existingCustomerMachineLicence.IssueDate,
                                        existingCustomerMachineLicence.ExpiryDate,
                                        license_features);
                                }
                            }
                        }

                        // Success returns 200 with the messages joined by newlines.
                        response = new HttpResponseMessage(HttpStatusCode.OK);
                        response.Content = new StringContent(string.Join("\n", responseMessages.ToArray()));
                    }
                    else
                    {
                        // Both not-found messages can appear together, and the generic line is
                        // always added.
                        if (licenseExists == false)
                        {
                            responseMessages.Add("Couldn't find license with Id" + licenseId);
                        }

                        if (customerExists == false)
                        {
                            responseMessages.Add("Couldn't find customer with Id " + customerId);
                        }

                        responseMessages.Add("Couldn't find entry for provided customer, machine or license.");

                        // Null-conditional access is used because the customer or machine may be
                        // the missing row.
                        UsageLogHelper.RecordLicenseEvent(licenseId, "EditFail", customer?.EmailAddress, existingMachine?.Id, User.Identity.GetUserId(), string.Join(" ", responseMessages.ToArray()));

                        response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        response.Content = new StringContent(string.Join("\n", responseMessages.ToArray()));
                    }
                }
            }
            else
            {
                // A date that failed to parse adds no message here, so its explanation relies on
                // what TryParseDateTime put into responseMessages.
                if (licenseIdPresent == false)
                {
                    responseMessages.Add("License Id required");
                }

                if (license_adminPresent == false)
                {
                    responseMessages.Add("User doesn't have permission to edit licenses");
                }

                // This log entry has no customer or machine and joins the messages with newlines,
                // unlike the space-joined entries above.
                UsageLogHelper.RecordLicenseEvent(licenseId, "EditFail", null, null, User.Identity.GetUserId(), string.Join("\n", responseMessages.ToArray()));

                // Any missing required field or unparsed date ends in 400 without touching the
                // database.
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent(string.Join("\n", responseMessages.ToArray()));
            }
            return response;
        }
    }
}
