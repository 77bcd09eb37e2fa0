/*
 * Serves three Web API endpoints for device-licence registration requests. They fetch one request
 * as JSON, grant a licence for a request, and delete requests. Each endpoint first passes the same
 * gates in the same order: the LicenceCutter role, a non-null body, the FlexLm startup step, and
 * device-based licensing being on. Request ids are "AR" followed by the numeric Id zero-padded to
 * ten digits. The grant path validates the posted fields and clamps the licence dates. It then
 * resolves or creates the customer and machine, stores the licence, links it to the request, logs,
 * emails the customer and re-applies the server's licence limits.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
        // GET: License/Request/{id}
        [HttpGet]
        [Route("Request/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetRequest(string id, HttpRequestMessage request)
        {
            // Each gate helper returns a ready response when its check fails and null when it
            // passes, so a non-null value is returned at once.
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null) return response;
            // This endpoint checks the controller's Request property, while the other two
            // endpoints check their request parameter.
            response = WebApiHelper.RedirectNullContent(Request);
            if (response != null) return response;

            // Returns 503 until startup has finished checking the FlexLm licences, so
            // FlexLicManager is never read before that step.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }
            // Returns 501 when the server licence does not enable device-based licensing.
            if (!Global.FlexLicManager.DeviceBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("Device based licensing is not implemented.");
                return response;
            }

            if (request.Headers.Accept != null)
            {
                var JsonRequest = request.Headers.Accept.Where((a) => { return a.MediaType == "application/json"; }).Any();
            }

            // The table holds zero or one row with these four columns. If no request matches, the
            // empty table is still serialized and returned.
            DataTable myDataTable = new DataTable();
            myDataTable.Columns.Add("RequestId", typeof(string));
            myDataTable.Columns.Add("RequestDate", typeof(DateTime));
            myDataTable.Columns.Add("MachineId", typeof(string));
            myDataTable.Columns.Add("CustomerId", typeof(string));

            using (var context = new ApplicationDbContext())
            {
                // AsEnumerable pulls every registration request into memory and compares the
                // formatted id as a case-sensitive exact string. For example, Id 42 becomes
                // "AR0000000042", so "AR42" finds nothing.
                var requests = context.RegistrationRequests.AsEnumerable().Where((rr) => "AR" + rr.Id.ToString("D10") == id)
                                                            .Select((rr) => rr);
                if (requests.Count() > 0)
                {
                    // Only the first match is used; the formatted id is unique per Id anyway.
                    var req = requests.ElementAt(0);
                    var dr = myDataTable.Rows.Add();
                    dr["RequestId"] = "AR" + req.Id.ToString("D10");
                    dr["RequestDate"] = req.RequestDate;
                    dr["MachineId"] = req.MachineId;
                    dr["CustomerId"] = req.CustomerId;

                    dr.AcceptChanges();
                }

            }

            var json = JsonHelper.SerializeDataTableAsJsonString(myDataTable, false, true, false, true);

            // The response is 200 whether or not a row was found; callers tell the cases apart by
            // the row count in the JSON.
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(json, Encoding.UTF8, "application/json");

            return response;
        }

        [HttpPost]
        [Route("AcceptRequest")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GrantLicenseForRequest(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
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

            // A body with no Content-Type yields "", which matches neither branch below.
            var MediaType = request.Content.Headers.ContentType?.MediaType ?? "";

            // For any body that is neither form data nor JSON, theData stays null and is passed as
            // null to GetValuesFromNvc.
            NameValueCollection theData = null;
            if (request.Content.IsFormData())
            {
                theData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (MediaType == "application/json")
            {
                theData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            List<string> outputMsgs = new List<string>();


            // Single-valued fields take the first value posted under each key.
            var requestId = WebApiHelper.GetValuesFromNvc(theData, "RequestId").FirstOrDefault();
            var customerId = WebApiHelper.GetValuesFromNvc(theData, "CustomerId").FirstOrDefault();
            var contactName = WebApiHelper.GetValuesFromNvc(theData, "ContactName").FirstOrDefault();
            var companyName = WebApiHelper.GetValuesFromNvc(theData, "CompanyName").FirstOrDefault();
            var customerEmail = WebApiHelper.GetValuesFromNvc(theData, "EmailAddress").FirstOrDefault();
            var machineId = WebApiHelper.GetValuesFromNvc(theData, "MachineId").FirstOrDefault();
            var description = WebApiHelper.GetValuesFromNvc(theData, "Description").FirstOrDefault();
            var requestAcceptedReason = WebApiHelper.GetValuesFromNvc(theData, "RequestAcceptedReason").FirstOrDefault();
            var licenseFeatures = WebApiHelper.GetValuesFromNvc(theData, "LicenseFeatures");
            // Features may arrive as repeated LicenseFeatures values or as one comma-joined value.
            // For example, "LF0001,,LF0003" becomes two ids, because empty entries are dropped.
            if (licenseFeatures != null && licenseFeatures.Count() == 1 && licenseFeatures[0].Contains(','))
            {
                licenseFeatures = licenseFeatures[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            // An empty list, or a single blank value, falls back to the two default feature ids.
            if (licenseFeatures.Count() == 0 || (licenseFeatures.Count() == 1 && string.IsNullOrWhiteSpace(licenseFeatures[0])))
            {
                // default choice, core functionality only
                licenseFeatures = new string[] { "LF0001", "LF0002" };
            }
            var issueDateStr = WebApiHelper.GetValuesFromNvc(theData, "IssueDate").FirstOrDefault();
            var expiryDateStr = WebApiHelper.GetValuesFromNvc(theData, "ExpiryDate").FirstOrDefault();

            // The issuer recorded on the licence is the signed-in user's name, not a posted field.
            var issuer = User.Identity.Name;

            var locale = WebApiHelper.GetValuesFromNvc(theData, "DateLocale").FirstOrDefault();
            var timezone = WebApiHelper.GetValuesFromNvc(theData, "DateTimeZone").FirstOrDefault();
            var calendar = WebApiHelper.GetValuesFromNvc(theData, "DateCalendar").FirstOrDefault();

            DateTime issueDate;
            // Both dates are parsed with the same locale, time zone and calendar. Any parse
            // messages are collected in outputMsgs together with the later grant messages.
            var goodIssueDate = LicensingHelper.TryParseDateTime(issueDateStr, locale, timezone, calendar, out issueDate, outputMsgs);

            DateTime expiryDate;
            var goodExpiryDate = LicensingHelper.TryParseDateTime(expiryDateStr, locale, timezone, calendar, out expiryDate, outputMsgs);


            if (!string.IsNullOrWhiteSpace(requestId)
                && ((!string.IsNullOrWhiteSpace(customerId) && customerId != "null")
                    || (!string.IsNullOrWhiteSpace(contactName) && !string.IsNullOrWhiteSpace(companyName) && !string.IsNullOrWhiteSpace(customerEmail) && Regex.IsMatch(customerEmail, @".+@.+\..+")))
                && !string.IsNullOrWhiteSpace(machineId)
                && goodIssueDate && goodExpiryDate && issueDate <= expiryDate)
            {
                // can't issue a license with an expiry date later than our own expiry date
                if (Global.FlexLicManager.WebApplicationLicenseExpiryDate != null && Global.FlexLicManager.WebApplicationLicenseExpiryDate < expiryDate)
                {
                    // The server's own licence expiry is the first cap on the requested expiry.
                    expiryDate = Global.FlexLicManager.WebApplicationLicenseExpiryDate.Value;
                    outputMsgs.Add($"ExpiryDate capped to {expiryDate} (server's own license expires).");
                }

                // cap to today and 3 months (93, not 90 as Jan 31 - Apr 30 is 90 days)
                var currentDate = DateTime.Now.Date;
                // A past issue date is moved forward to today. Later caps use this adjusted date.
                if (issueDate < currentDate)
                {
                    issueDate = currentDate;
                    outputMsgs.Add($"IssueDate capped to {issueDate} (cannot backdate).");
                }
                var daysSpan = expiryDate.Subtract(issueDate);
                // Spans of up to 93 days are kept as requested. For a longer span, expiry is reset
                // to issue plus three calendar months. For example, an issue on Jan 31 with expiry
                // May 10 (99 days) becomes Apr 30. An issue on Jan 1 with expiry Apr 4 (93 days)
                // stays, even though AddMonths(3) would give Apr 1.
                if (daysSpan.Days > 93)
                {
                    expiryDate = issueDate.AddMonths(3);
                    outputMsgs.Add($"ExpiryDate capped to {expiryDate} (max length is 3 months).");
                }

                using (var context = new ApplicationDbContext())
                {
                    RegistrationRequest theRequest = null;
                    int rint = -1;
                    // Any two-character prefix is stripped before parsing. "AR0000000042" gives
                    // 42, while a non-numeric remainder leaves theRequest null and leads to the
                    // 400 below.
                    if (requestId.Length > 2 && int.TryParse(requestId.Substring(2), out rint))
                    {
                        theRequest = context.RegistrationRequests.FirstOrDefault((r) => r.Id == rint);
                    }
                    if (theRequest == null)
                    {
                        response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        response.Content = new StringContent("Invalid RequestId", Encoding.UTF8);
                        var descrStr = $"Machine={machineId}, Request={requestId}, msg={"Invalid RequestId"}, statuscode={response.StatusCode.ToString()}";
                        // Unknown request ids are written to the usage log before the 400 is
                        // returned.
                        UsageLogHelper.AddUsageLogEntry("AcceptLicenseRequestFail", "Invalid request", false, 2, null, descrStr);
                        return response;
                    }
                    Customer theCustomer = null;
                    // With no customer id, the customer is found by a case-insensitive email
                    // match. A non-empty id, including the literal "null", goes to the else branch
                    // instead.
                    if (string.IsNullOrEmpty(customerId))
                    {
                        // Handle email address duplication where a customer may have identical addresses
                        var customers = context.Customers.Where((a) => string.Compare(a.EmailAddress, customerEmail, true) == 0).ToList();
                        // When several customers share the email, every one after the first is
                        // deleted from the database and the first is kept.
                        if (customers.Count > 1)
                        {
                            context.Customers.RemoveRange(customers.Skip(1));
                            context.SaveChanges();
                            theCustomer = customers.First();
                        } else if (customers.Count == 1)
                        {
                            theCustomer = customers.First();
                        } else if (customers.Count == 0)
                        {
                            // A new customer is saved immediately so that its Id exists before the
                            // machine and licence refer to it.
                            theCustomer = LicensingHelper.CreateNewCustomer(contactName, companyName, customerEmail);
                            context.Customers.Add(theCustomer);
                            context.SaveChanges();
                        }
                    }
                    else
                    {
                        theCustomer = context.Customers.FirstOrDefault((c) => c.Id == customerId);

                        if (theCustomer==null)
                        {
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent("Invalid CustomerId", Encoding.UTF8);
                            return response;
                        }
                    }

                    // An existing machine is reassigned to this customer. Its description and type
                    // are overwritten with the posted description and the request's machine type.
                    var machine = context.Machines.FirstOrDefault((m) => (m.Id == machineId));
                    if (machine == null)
                    {
                        machine = LicensingHelper.CreateNewMachine(machineId, theCustomer, description, theRequest.MachineType);
                        context.Machines.Add(machine);
                        context.SaveChanges();
                    }
                    else
                    {
                        machine.CustomerId = theCustomer.Id;
                        machine.Description = description;
                        machine.Type = theRequest.MachineType;
                        context.SaveChanges();
                    }

                    DateTime? earliestExpiry = null;
                    List<string> goodIds = new List<string>();
                    // Each requested id is checked against the features FlexLm reports. Unknown
                    // ids are reported and dropped. The earliest non-null feature expiry is
                    // tracked, so features expiring Jun 1 and Mar 1 give Mar 1.
                    foreach (var licFeatureId in licenseFeatures)
                    {
                        var lfeature = Global.FlexLicManager.CmlLicenseFeatures.Where((a) => a.Id == licFeatureId).FirstOrDefault();
                        if (lfeature != null)
                        {
                            goodIds.Add(licFeatureId);
                            if (lfeature.ExpiryDate != null)
                            {
                                if (earliestExpiry == null)
                                {
                                    earliestExpiry = lfeature.ExpiryDate;
                                }
                                else if (lfeature.ExpiryDate < earliestExpiry)
                                {
                                    earliestExpiry = lfeature.ExpiryDate;
                                }
                            }
                        } else
                        {
                            outputMsgs.Add($"'{licFeatureId}' not added to license.");
                        }
                    }

                    // From here on, only recognised feature ids are used for the licence
                    // components and the customer email.
                    licenseFeatures = goodIds.ToArray();

                    // cannot issue license with an expiry date later than any of the FlexLm component licences.
                    if (earliestExpiry != null && earliestExpiry.Value < expiryDate)
                    {
                        expiryDate = earliestExpiry.Value;
                        outputMsgs.Add($"ExpiryDate capped to {earliestExpiry} by the expiry date of FlexLm features.");
                    }

                    // SetupLicenseComponents works on the same context and returns the licence id
                    // used for the licence row, the request link and the email.
                    string licenseId = LicensingHelper.SetupLicenseComponents(context, licenseFeatures);
                    outputMsgs.Add($"IssueDate: {issueDate.ToString()}");
                    outputMsgs.Add($"ExpiryDate: {expiryDate.ToString()}");
                    var licence = LicensingHelper.CreateCustomerMachineLicence(licenseId, theCustomer.Id, machine.Id, description, issueDate, expiryDate, issuer, requestId, requestAcceptedReason);
                    context.CustomerMachineLicences.Add(licence);
                    // The licence is saved before the request is linked, so the stored LicenseId
                    // points at a saved licence.
                    context.SaveChanges();
                    outputMsgs.Add($"Enabled: {licence.Enabled}");

                    // Linking the licence id to the request records that the request has been
                    // granted.
                    theRequest.LicenseId = licenseId;
                    context.SaveChanges();

                    // This snapshot of messages goes into the licence event log. The
                    // limit-enforcement message added further down appears only in the HTTP
                    // response.
                    var message = string.Join(". ", outputMsgs.ToArray());

                    UsageLogHelper.RecordLicenseEvent(licenseId, "Grant", theCustomer.EmailAddress, licence.MachineId, User.Identity.GetUserId(), message);

                    // The OWIN user manager and the request URI are passed to the email helper;
                    // the request URI is the incoming call's address.
                    var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();
                    var licType = theRequest.LicenceType;
                    var machType = theRequest.MachineType;
                    var cEmail = theCustomer.EmailAddress;
                    LicensingHelper.SendLicenseRequestAcceptedEmailNotificationToCustomer(userManager, request.RequestUri, requestId, machineId, licType, machType, cEmail, licenseId, issueDate, expiryDate, licenseFeatures);
                    int disabledLicenses = 0;
                    int disabledLicFeatures = 0;
                    // Enforcement runs after the new licence is stored, so the new licence itself
                    // is subject to the limits. The two counters are filled through ref.
                    Global.FlexLicManager.EnforceCustomerMachineLicenceLimits(ref disabledLicenses, ref disabledLicFeatures);
                    if (disabledLicenses > 0 || disabledLicFeatures > 0)
                    {
                        outputMsgs.Add($"Disabled {disabledLicenses} license(s) and removed {disabledLicFeatures} feature(s) to meet web application license requirements");
                    }
                }

                // On success the client receives every collected message joined by newlines,
                // including any caps that were applied.
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(String.Join("\n", outputMsgs), Encoding.UTF8);
            }
            else
            {
                // The failure branch rebuilds readable reasons for the checks in the grant
                // condition, after any messages date parsing already added.
                if (goodIssueDate && goodExpiryDate && issueDate > expiryDate)
                    outputMsgs.Add("Expiry date must be after the issue date");
                if (string.IsNullOrWhiteSpace(requestId))
                    outputMsgs.Add("Missing request Id");
                // This block runs for every customerId except the literal "null", so email-based
                // reasons are reported even when an id was given.
                if (string.IsNullOrWhiteSpace(customerId) || customerId != "null")
                {
                    if (string.IsNullOrWhiteSpace(customerEmail))
                        outputMsgs.Add("Customer wasn't selected");
                    else
                    { 
                        if (string.IsNullOrWhiteSpace(contactName))
                            outputMsgs.Add("Missing contatct name");
                        if (string.IsNullOrWhiteSpace(companyName))
                            outputMsgs.Add("Missing company name");
                        if (!Regex.IsMatch(customerEmail, @".+@.+\..+"))
                            outputMsgs.Add("Invalid email address");
                    }
                }
                if (string.IsNullOrWhiteSpace(machineId))
                    outputMsgs.Add("Missing machine Id");

                // The reasons are joined with ". " for the usage log. The response body joins the
                // same reasons with newlines.
                var message = string.Join(". ", outputMsgs.ToArray());
                var descrStr = $"Request:{requestId}, CustomerId:{customerId}, MachineId:{machineId}, IssueDate:{issueDateStr}, ExpiryDate:{expiryDateStr}, IssueBy:{issuer}{message} ";
                // Failed grants are logged with the raw date strings, the issuer and the acting
                // user's id.
                UsageLogHelper.AddUsageLogEntry("Licensing", "GrantFail", true, 5, User.Identity.GetUserId(), descrStr);
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent(String.Join("\n", outputMsgs), Encoding.UTF8);
            }
            return response;
        }

        [HttpPost]
        [HttpDelete]
        [Route("DeleteRequests")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteRequests(HttpRequestMessage request)
        {
            // The same four gates as the other endpoints run before any deletion.
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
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

            // As in the grant endpoint, only form data or a JSON body yields values; any other
            // body leaves theData null.
            var MediaType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection theData = null;
            if (request.Content.IsFormData())
            {
                theData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (MediaType == "application/json")
            {
                theData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Every posted RequestId value is processed, so several requests can be deleted in one
            // call.
            var requestIds = WebApiHelper.GetValuesFromNvc(theData, "RequestId");
            if (requestIds.Count() > 0)
            {
                using (var context = new ApplicationDbContext())
                {
                    var toDel = new List<RegistrationRequest>();
                    foreach (var requestId in requestIds)
                    {
                        int rint = -1;
                        // Ids that fail to parse after the two-character prefix, or that match no
                        // request, are skipped without any message.
                        if (requestId.Length > 2 && int.TryParse(requestId.Substring(2), out rint))
                        {
                            var theRequest = context.RegistrationRequests.FirstOrDefault((a) => a.Id == rint);
                            if (theRequest != null)
                            {
                                toDel.Add(theRequest);
                            }
                        }
                    }
                    // All matched requests are removed in one SaveChanges, so they are deleted
                    // together.
                    context.RegistrationRequests.RemoveRange(toDel);
                    context.SaveChanges();
                }

                // Success is reported once any RequestId was posted, even if none of them matched
                // a stored request.
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("Deletion successful", Encoding.UTF8);
            }
            else
            {
                // Returns 400 only when the body carried no RequestId values at all.
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            return response;
        }
    }
}
