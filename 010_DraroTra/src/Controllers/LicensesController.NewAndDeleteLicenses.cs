/*
 * Handles two Web API operations on device-based licences, both limited to the LicenceCutter role:
 * issuing a customer-machine licence and deleting licences by id. Both pass the same gates in
 * order: the role check, non-null content, completion of the FlexLm licence-check startup step,
 * and device-based licensing being enabled. Each then parses the body, as form data or as JSON,
 * into a name-value collection. Issuing validates the input and caps the dates. It then writes
 * customer, machine and licence rows and sends a notification email. Deleting removes the matching
 * licence rows and clears the licence link on registration requests that point at them.
 */
#pragma warning disable 

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
        /// <summary>
        /// Messages build up in outputText through parsing, capping and saving. They return
        /// newline-joined with 200 on success, or with 400 when validation fails.
        /// </summary>
        [System.Web.Http.HttpPost, Route("NewCustomerLicense")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage NewCustomerLicense(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            //Parse the input Request Body / Content
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            // Any non-null response from the role check ends the request here, before the body is
            // read.
            if (response != null) return response;
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;
            // Feature and licence data come from Global.FlexLicManager. Until the
            // CheckFlexLmLicenses startup step has completed, callers get 503 instead.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }
            if (!Global.FlexLicManager.DeviceBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("Device based licensing is not implemented.");
                return response;
            }

            // A missing Content-Type gives an empty media type. Only form-encoded bodies or
            // exactly "application/json" are parsed; anything else leaves formData null.
            var mediaType = (request.Content.Headers.ContentType == null || request.Content.Headers.ContentType.MediaType == null) ? "" : request.Content.Headers.ContentType.MediaType;
            var formData = (request.Content.IsFormData()) ? WebApiHelper.ParseHttpContentAsFormData(request.Content) : (mediaType == "application/json") ? WebApiHelper.ParseHttpContentAsJsonFormData(request.Content) : null;

            //Check we got all the data we need
            List<string> outputText = new List<string>();
            // The customer is identified either by CustomerId alone or by ContactName, CompanyName
            // and EmailAddress together, as the validation condition below requires.
            string customerId = WebApiHelper.GetValuesFromNvc(formData, "CustomerId").FirstOrDefault();
            string contactName = WebApiHelper.GetValuesFromNvc(formData, "ContactName").FirstOrDefault();
            string companyName = WebApiHelper.GetValuesFromNvc(formData, "CompanyName").FirstOrDefault();
            string customerEmail = WebApiHelper.GetValuesFromNvc(formData, "EmailAddress").FirstOrDefault();
            string machineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            string machineType = WebApiHelper.GetValuesFromNvc(formData, "MachineType").FirstOrDefault();
            string licenseDesc = WebApiHelper.GetValuesFromNvc(formData, "LicenseDesc").FirstOrDefault();
            // The description is taken from the first present of LicenseDesc, LicenceDesc or
            // Description.
            licenseDesc = licenseDesc ?? WebApiHelper.GetValuesFromNvc(formData, "LicenceDesc").FirstOrDefault();
            licenseDesc = licenseDesc ?? WebApiHelper.GetValuesFromNvc(formData, "Description").FirstOrDefault();
            var licFeatureIds = WebApiHelper.GetValuesFromNvc(formData, "LicenseFeatures");
            // A single comma-separated value such as "LF0001,LF0003" becomes two ids, with empty
            // pieces dropped. Repeated LicenseFeatures fields are used as they are.
            if (licFeatureIds != null && licFeatureIds.Count() == 1 && licFeatureIds[0].Contains(','))
                licFeatureIds = licFeatureIds[0].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            // When no features are given, or only one blank value, the default pair LF0001 and
            // LF0002 is issued.
            if (licFeatureIds.Count() == 0 || (licFeatureIds.Count() == 1 && string.IsNullOrWhiteSpace(licFeatureIds[0])))
                licFeatureIds = new string[] { "LF0001", "LF0002" };
            string issueDateText = WebApiHelper.GetValuesFromNvc(formData, "IssueDate").FirstOrDefault();
            string expiryDateText = WebApiHelper.GetValuesFromNvc(formData, "ExpiryDate").FirstOrDefault();
            string issueBy = User.Identity.GetUserName();
            // This name is stored on the licence record as the issuer.
            if (string.IsNullOrWhiteSpace(issueBy)) issueBy = "Self";
            string dateLocale = WebApiHelper.GetValuesFromNvc(formData, "DateLocale").FirstOrDefault();
            string dateTimeZone = WebApiHelper.GetValuesFromNvc(formData, "DateTimeZone").FirstOrDefault();
            string dateCalendar = WebApiHelper.GetValuesFromNvc(formData, "DateCalendar").FirstOrDefault();
            // Both dates use the same locale, time zone and calendar. Parse messages go into
            // outputText and reach the caller on both success and failure.
            DateTime issueDate; bool issueDateValid = LicensingHelper.TryParseDateTime(issueDateText, dateLocale, dateTimeZone, dateCalendar, out issueDate, outputText);
            DateTime expiryDate; bool expiryDateValid = LicensingHelper.TryParseDateTime(expiryDateText, dateLocale, dateTimeZone, dateCalendar, out expiryDate, outputText);

            if (
                (!string.IsNullOrWhiteSpace(customerId) || ((!string.IsNullOrWhiteSpace(contactName) && !string.IsNullOrWhiteSpace(companyName) &&
                    !string.IsNullOrWhiteSpace(customerEmail) && Regex.IsMatch(customerEmail, @".+@.+\..+"))))
                && !string.IsNullOrWhiteSpace(machineId) &&
                issueDateValid && expiryDateValid && issueDate <= expiryDate
            )
            {
                //Limit expiry date around by the expiry date of the web application
                if (Global.FlexLicManager.WebApplicationLicenseExpiryDate != null && Global.FlexLicManager.WebApplicationLicenseExpiryDate < expiryDate)
                {
                    // Expiry may not run past the server's own web application licence.
                    expiryDate = Global.FlexLicManager.WebApplicationLicenseExpiryDate.Value;
                    outputText.Add("ExpiryDate capped to " + expiryDate.ToString() + " (server's own license expires).");
                }
                //Limit issue date
                DateTime midnightToday = DateTime.Now.Date;
                // A backdated issue date moves forward to local midnight today. Later and future
                // dates are kept.
                if (issueDate < midnightToday)
                {
                    issueDate = midnightToday;
                    outputText.Add("IssueDate capped to " + issueDate.ToString() + " (cannot backdate).");
                }
                //Limit 3 months ahead
                var test_1 = expiryDate.Subtract(issueDate);
                // TimeSpan.Days counts whole days. For example, issue 1 Jan and expiry 1 Jun give
                // 151 days, so expiry becomes 1 Apr. A span of 93 days plus some hours is not
                // capped.
                if (test_1.Days > 93)
                {
                    expiryDate = issueDate.AddMonths(3);
                    outputText.Add("ExpiryDate capped to " + expiryDate.ToString() + " (max length is 3 months).");
                }


                // All database work shares this context. Customer creation and duplicate removal
                // save immediately; the machine and licence are saved together later.
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    Customer customer = null;
                    if (string.IsNullOrEmpty(customerId))
                    {
                        // The email match ignores case. When several customers share the email,
                        // all but the first returned are deleted and the first is used.
                        var customers = context.Customers.Where(a => String.Compare(a.EmailAddress, customerEmail, true) == 0).ToList();
                        if (customers.Count > 1)
                        {
                            context.Customers.RemoveRange(customers.Skip(1));
                            context.SaveChanges();
                            customer = customers.First();
                        }
                        else if (customers.Count == 1) customer = customers.First();
                        else if (customers.Count == 0)
                        {
                            // A new customer is saved at once so its Id exists before the machine
                            // and licence refer to it.
                            customer = LicensingHelper.CreateNewCustomer(contactName, companyName, customerEmail);
                            context.Customers.Add(customer);
                            context.SaveChanges();
                        }
                    }
                    else
                    {
                        // An explicit CustomerId must exist. Otherwise the request gets 400 before
                        // any machine or licence is written.
                        customer = context.Customers.Where(c => c.Id == customerId).FirstOrDefault();
                        if (customer == null)
                        {
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent("Invalid CustomerId", Encoding.UTF8);
                            return response;
                        }
                    }

                    //Create or find the machine
                    Machine mach = context.Machines.Where(m => m.Id == machineId).FirstOrDefault();
                    // An unknown machine id creates a new machine. A known machine is moved to
                    // this customer and its Type is overwritten, even when MachineType was not
                    // supplied.
                    if (mach == null)
                    {
                        mach = LicensingHelper.CreateNewMachine(machineId, customer, null, machineType);
                        context.Machines.Add(mach);
                    }
                    else
                    {
                        mach.CustomerId = customer.Id;
                        mach.Type = machineType;
                    }

                    //Obtain the license components Id from the list passed
                    DateTime? minLicExpiryDate = null;
                    List<string> licFeatureIds2 = new List<string>();
                    foreach (var licFeatureId in licFeatureIds)
                    {
                        // Only ids found in FlexLicManager.CmlLicenseFeatures are kept. Unknown
                        // ids are reported and left out of the licence.
                        var licFeature = Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.Id == licFeatureId).FirstOrDefault();//This is a list of all the features supported by this instance
                        if (licFeature != null)
                        {
                            licFeatureIds2.Add(licFeatureId);
                            if (licFeature.ExpiryDate != null)
                            {
                                // Tracks the earliest expiry among the kept features. For example,
                                // features expiring 30 Jun and 31 Mar give 31 Mar.
                                if (minLicExpiryDate == null) minLicExpiryDate = licFeature.ExpiryDate;
                                else if (licFeature.ExpiryDate < minLicExpiryDate) minLicExpiryDate = licFeature.ExpiryDate;
                            }
                        }
                        else
                        {
                            outputText.Add(string.Format("'{0}' not added to license.", licFeatureId));
                        }
                    }
                    // From here licFeatureIds holds only the recognised ids, and these are what
                    // the licence components and the emails receive.
                    licFeatureIds = licFeatureIds2.ToArray();
                    // This cap runs after the three-month cap. The final expiry is the earliest of
                    // the requested date and every applicable cap.
                    if (minLicExpiryDate != null && minLicExpiryDate.Value < expiryDate)
                    {
                        expiryDate = minLicExpiryDate.Value;
                        outputText.Add(string.Format("ExpiryDate capped to {0} by the expiry date of FlexLm features.", minLicExpiryDate));
                    }

                    //Setup the license and generate a license Id using a checksum algorithm
                    var newLic_v = LicensingHelper.SetupLicenseComponents(context, licFeatureIds);

                    outputText.Add("IssueDate: " + issueDate.ToString());
                    outputText.Add("ExpiryDate: " + expiryDate.ToString());

                    //Create a newly issued license as a link between components, customer and machine
                    var custMachLic_v = LicensingHelper.CreateCustomerMachineLicence(newLic_v, customer.Id, mach.Id, licenseDesc, issueDate, expiryDate, issueBy, null, null);
                    // Saves the new or updated machine together with the licence row.
                    context.CustomerMachineLicences.Add(custMachLic_v);
                    context.SaveChanges();
                    outputText.Add("Enabled: " + custMachLic_v.Enabled);

                    // A registration request for the same machine is linked to the new licence.
                    // The acceptance email goes out only if the request had no licence yet; a
                    // request that was already linked is just relinked without an email.
                    var reg = context.RegistrationRequests.Where(r => r.MachineId == machineId).FirstOrDefault();
                    if (reg != null)
                    {
                        if (reg.LicenseId == null)
                        {
                            var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();
                            var regType = reg.LicenceType;
                            var custEmail = customer.EmailAddress;
                            // The request id is "XR" followed by the registration id zero-padded
                            // to ten digits, so 42 becomes XR0000000042.
                            var requestId = "XR" + reg.Id.ToString("D10");
                            LicensingHelper.SendLicenseRequestAcceptedEmailNotificationToCustomer(userManager, request.RequestUri, requestId, machineId, regType, machineType, custEmail, newLic_v, issueDate, expiryDate, licFeatureIds);
                        }
                        reg.LicenseId = newLic_v;
                        outputText.Add("RequestId: " + reg.LicenseId);
                    }

                    // Persists the registration request's new LicenseId.
                    context.SaveChanges();

                    // Without a registration request, the new-licence email is sent instead. The
                    // type is "Free" when any kept feature id contains "Trial", and "Pro"
                    // otherwise.
                    if (reg == null)
                    {
                        string regType = "Pro";
                        if (licFeatureIds.Where(a => a.Contains("Trial")).Any()) regType = "Free";

                        var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();
                        var custEmail = customer.EmailAddress;
                        LicensingHelper.SendNewLicenseEmailNotificationToCustomer(userManager, request.RequestUri, machineId, regType, machineType, custEmail, newLic_v, issueDate, expiryDate, licFeatureIds);
                    }

                    //Some informative output
                    string outputText_s = string.Join(". ", outputText.ToArray());
                    // The Grant event logs the messages gathered so far. Messages from the limit
                    // enforcement below appear only in the response.
                    UsageLogHelper.RecordLicenseEvent(newLic_v, "Grant", customer.EmailAddress, custMachLic_v.MachineId, User.Identity.GetUserId(), outputText_s);
                }

                int numDisabled = 0;
                int numFeaturesDisabled = 0;
                // Runs after the context is disposed. The two counters come back through the ref
                // parameters and are reported only when either is above zero.
                Global.FlexLicManager.EnforceCustomerMachineLicenceLimits(ref numDisabled, ref numFeaturesDisabled);
                if (numDisabled > 0 || numFeaturesDisabled > 0)
                {
                    outputText.Add(string.Format("Disabled {0} license(s) and removed {1} feature(s) to meet web application license requirements", numDisabled, numFeaturesDisabled));
                }

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(string.Join("\n", outputText), Encoding.UTF8);
            }
            else
            {
                // Failure path: each unmet condition adds its own message, so the caller sees
                // every problem at once.
                if ((issueDateValid && expiryDateValid && issueDate > expiryDate)) outputText.Add("Expiry date must be after the issue date");

                // Customer messages are added when customerId is blank or is anything other than
                // the literal text "null".
                if (string.IsNullOrWhiteSpace(customerId) || customerId != "null")
                {
                    if (string.IsNullOrWhiteSpace(customerEmail))
                    {
                        outputText.Add("Customer wasn't selected");
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(contactName)) outputText.Add("Missing contatct name");
                        if (string.IsNullOrWhiteSpace(companyName)) outputText.Add("Missing company name");
                        if (!Regex.IsMatch(customerEmail, @".+@.+\..+")) outputText.Add("Invalid email address");
                    }
                }

                // The machine id is required in every case, whichever way the customer was
                // identified.
                if (string.IsNullOrWhiteSpace(machineId)) outputText.Add("Missing machine Id");

                //Add to usage log
                string outputText_s = string.Join(". ", outputText.ToArray());
                string logText = string.Format("CustomerId:{1}, MachineId:{2}, IssueDate:{3}, ExpiryDate:{4}, IssueBy:{5}{6} ", null, customerId, machineId, issueDateText, expiryDateText, issueBy, outputText_s);
                // Failed grants go to the usage log under Licensing/GrantFail with the raw input
                // values and the joined messages.
                UsageLogHelper.AddUsageLogEntry("Licensing", "GrantFail", true, 5, User.Identity.GetUserId(), logText);

                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent(string.Join("\n", outputText), System.Text.Encoding.UTF8);
            }
            return response;
        }

        /// <summary>
        /// Accepts POST or DELETE with one or more LicenseId values. It reports how many licences
        /// were actually found and removed.
        /// </summary>
        [HttpPost, HttpDelete, Route("DeleteLicenses")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteLicenses(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            //Parse the input Request Body / Content
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            // Passes the same gates as NewCustomerLicense, in the same order.
            if (response != null) return response;
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }
            if (!Global.FlexLicManager.DeviceBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("Device based licensing is not implemented.");
                return response;
            }

            var mediaType = (request.Content.Headers.ContentType == null || request.Content.Headers.ContentType.MediaType == null) ? "" : request.Content.Headers.ContentType.MediaType;
            var formData = (request.Content.IsFormData()) ? WebApiHelper.ParseHttpContentAsFormData(request.Content) : (mediaType == "application/json") ? WebApiHelper.ParseHttpContentAsJsonFormData(request.Content) : null;

            var licIds = WebApiHelper.GetValuesFromNvc(formData, "LicenseId");
            // A body with no LicenseId values gets 400 and nothing is touched.
            if (licIds.Count() > 0)
            {
                int deletedCount = 0;
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    List<CustomerMachineLicence> licencesToRemove = new List<CustomerMachineLicence>();
                    List<RegistrationRequest> regRequestsToUpdate = new List<RegistrationRequest>();
                    foreach (string id in licIds)
                    {
                        // Ids with no matching licence are skipped and not counted. Registration
                        // requests referring to them are still cleared below.
                        var cml = context.CustomerMachineLicences.Where(c => c.Id == id).FirstOrDefault();
                        if (cml != null)
                        {
                            licencesToRemove.Add(cml);
                            var cust = context.Customers.Where(a => a.Id == cml.CustomerId).FirstOrDefault();
                            string customerEmail = cust != null ? cust.EmailAddress : null;
                            // The Delete event is recorded for each licence as it is found, ahead
                            // of the single save below.
                            DraroTra.Logic.UsageLogHelper.RecordLicenseEvent(cml.Id, "Delete", customerEmail, cml.MachineId, User.Identity.GetUserId(), null);
                        }

                        regRequestsToUpdate.AddRange(context.RegistrationRequests.Where(a => a.LicenseId == id));
                    }
                    // The count covers only licences that were found.
                    deletedCount = licencesToRemove.Count;
                    context.CustomerMachineLicences.RemoveRange(licencesToRemove);

                    // Clearing LicenseId stops registration requests from referring to the deleted
                    // licences. The removals and these updates are committed in one SaveChanges.
                    foreach (var regReq in regRequestsToUpdate)
                        regReq.LicenseId = null;

                    context.SaveChanges();
                }
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("Deleted " + deletedCount + " licenses", Encoding.UTF8);
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            return response;
        }

    }
}
