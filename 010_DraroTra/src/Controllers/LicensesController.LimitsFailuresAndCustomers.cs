/*
 * Handles licence administration over the Web API: setting per-user feature device limits,
 * reporting licence failures for machines, and listing, reading and editing customers. The limits
 * and customer endpoints first run a LicenceCutter role check through WebApiHelper and return its
 * response early when it is not null. The two licence-failure endpoints have no role check; they
 * look up or create a registration request for the machine through LicensingHelper. Each endpoint
 * opens its own ApplicationDbContext in a using block, so no database context is shared between
 * calls. Request bodies are parsed as a JObject for limits, or as form or JSON data flattened to a
 * NameValueCollection elsewhere, and customer data is built into a DataTable that WebApiHelper or
 * JsonHelper serializes.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;

using DraroTra.EFContext.Application;
using System.Collections.Generic;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
        /// <summary>
        /// Applies a batch of per-user feature device limits from a JSON body shaped {set:[{userId,
        /// feature, limit}], remove:[{userId, feature}]} and answers with counts of added, edited
        /// and deleted rows. The guards run in order: role check, then 503 while startup is
        /// unfinished, then 501 when the licence manager is not in user-based mode, then 400 for a
        /// malformed body.
        /// </summary>
        [HttpPost]
        [Route("UserFeatureLimits")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditUserFeatureLimits(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check the user is allowed.
            response = Logic.WebApiHelper.RedirectUnlessInRole(this.User, "LicenceCutter");
            if (response != null) { return response; }

            // Until startup has completed the CheckFlexLmLicenses step, the request is refused
            // with 503 and the text 'Server is starting', before the licence manager's mode is
            // read below.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            if (!Global.FlexLicManager.UserBasedLicensing)
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
                response.Content = new StringContent("User based licensing is not implemented.");
                return response;
            }

            bool responseOK = true;
            string errorString = null;

            // check request is json with expected component structure
            var task = request.Content.ReadAsStringAsync();
            // The body is read synchronously by blocking on the task, and JObject.Parse requires
            // the whole body to be a single JSON object.
            task.Wait();
            var jobj = Newtonsoft.Json.Linq.JObject.Parse(task.Result);
            if (jobj == null)
            {
                errorString = "Invalid request body.Expecting: {set:[], remove:[]}";
                responseOK = false;
            }

            if (responseOK && jobj != null)
            {
                JToken setTokenArr = null;
                JToken deleteTokenArr = null;

                // check there is at least an existing "set" or "delete" instruction array
                bool found1 = jobj.TryGetValue("set", StringComparison.InvariantCultureIgnoreCase, out setTokenArr);
                bool found2 = jobj.TryGetValue("remove", StringComparison.InvariantCultureIgnoreCase, out deleteTokenArr);
                // Either key may be missing on its own, so {remove:[...]} alone is valid; only a
                // body with neither key is rejected. Keys match case-insensitively, so 'SET' or
                // 'Remove' also count.
                if (!found1 && !found2)
                {
                    errorString = "Invalid request body.Expecting: {set:[], remove:[]}";
                    responseOK = false;
                }

                // check instruction arrays are the right type
                if (responseOK && found1 != false && setTokenArr.Type != JTokenType.Array ||
                    found2 && deleteTokenArr.Type != JTokenType.Array)
                {
                    // Reached when a key that is present holds something other than an array, e.g.
                    // {set:{}} or {remove:"x"}. Because && binds tighter than ||, the condition
                    // reads as (set found and not an array) or (remove found and not an array).
                    errorString = "Invalid request body.Expecting: {set:[], remove:[]}";
                    responseOK = false;
                }
            }

            if (!responseOK)
            {
                // Every body error shares one message showing the expected shape, sent as plain
                // UTF-8 text rather than JSON.
                response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                response.Content = new StringContent(errorString, System.Text.Encoding.UTF8);
                return response;
            }

            int setCount = 0;
            int deleteCount = 0;
            // doesntExceeLimitCount counts existing rows whose limit was overwritten and is
            // reported as Edited. setCount counts new rows (Added). deleteCount counts removed
            // rows, so it can exceed the number of remove entries when one pair matches several
            // rows.
            int doesntExceeLimitCount = 0;

            // Ok, validate format as much as we can
            using (EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext())
            {
                JToken setItems = null;
                if (jobj.TryGetValue("set", StringComparison.InvariantCultureIgnoreCase, out setItems))
                {
                    // Each set entry needs a string userId, a string feature and an integer limit.
                    // An entry that fails any of these is skipped without error and is not
                    // counted, so the response counts are the only sign it was ignored; for
                    // example {userId:"u1", feature:"F", limit:"3"} is skipped because the limit
                    // is a string.
                    foreach (JObject setItem in (JArray)setItems)
                    {
                        JToken setPropUserId = null;
                        JToken setPropFeature = null;
                        JToken setPropLimit = null;
                        bool foundUserId= setItem.TryGetValue("userId", StringComparison.InvariantCultureIgnoreCase, out setPropUserId);
                        bool foundFeature = setItem.TryGetValue("feature", StringComparison.InvariantCultureIgnoreCase, out setPropFeature);
                        bool foundLimit = setItem.TryGetValue("limit", StringComparison.InvariantCultureIgnoreCase, out setPropLimit);

                        if (foundUserId && setPropUserId.Type == JTokenType.String &&
                            foundFeature && setPropFeature.Type == JTokenType.String &&
                            foundLimit && setPropLimit.Type == JTokenType.Integer)
                        {
                            string userId = setPropUserId.Value<string>();
                            string feature = setPropFeature.Value<string>();
                            int limit = setPropLimit.Value<int>();

                            // The literal text 'null' in any letter case stands for a row with no
                            // user id, so {userId:"NULL", feature:"F", limit:2} reads and writes
                            // the row whose UserId is null for feature F.
                            if (String.Compare(userId, "null", true) == 0)
                            {
                                userId = null;
                            }

                            // Rows are looked up by the (UserId, Feature) pair. When no row
                            // exists, a new one with a fresh GUID id is added; otherwise only
                            // MaxDevices is overwritten on the first match.
                            var foundLimitObj = db.UserLicenseFeatureLimits.Where(a => a.UserId == userId && a.Feature == feature).FirstOrDefault();
                            if (foundLimitObj == null)
                            {
                                // add it
                                foundLimitObj = new EFModels.Licensing.UserBased.UserLicenseFeatureLimit()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    UserId = userId,
                                    Feature = feature,
                                    MaxDevices = limit
                                };
                                db.UserLicenseFeatureLimits.Add(foundLimitObj);
                                setCount++;
                            }
                            else
                            {
                                // Edit existing one
                                foundLimitObj.MaxDevices = limit;
                                doesntExceeLimitCount++;
                            }
                        }
                    }
                    // Set changes are committed before the remove phase starts, so a request that
                    // sets and removes the same pair ends with the row gone. For example, set
                    // {u1,F,5} on an empty table plus remove {u1,F} reports Added=1, Edited=0,
                    // Deleted=1.
                    db.SaveChanges();
                }

                JToken removeItems = null;
                if (jobj.TryGetValue("remove", StringComparison.InvariantCultureIgnoreCase, out removeItems))
                {
                    // Remove entries need only a string userId and a string feature; any limit
                    // property is ignored, and entries with missing or non-string values are
                    // skipped silently. The same 'null' text rule applies to userId.
                    foreach (JObject setItem in (JArray)removeItems)
                    {
                        JToken setPropUserId= null;
                        JToken setPropFeature = null;
                        bool foundUserId = setItem.TryGetValue("userId", StringComparison.InvariantCultureIgnoreCase, out setPropUserId);
                        bool foundFeature = setItem.TryGetValue("feature", StringComparison.InvariantCultureIgnoreCase, out setPropFeature);

                        if (foundUserId && setPropUserId.Type == JTokenType.String &&
                            foundFeature && setPropFeature.Type == JTokenType.String)
                        {
                            string userId = setPropUserId.Value<string>();
                            string feature = setPropFeature.Value<string>();

                            if (String.Compare(userId, "null", true) == 0)
                            {
                                userId = null;
                            }

                            // Every row with the pair is removed, not just the first, and
                            // deleteCount grows by the number found. A pair with no rows changes
                            // nothing and adds nothing to the count.
                            var itemsToDelte = db.UserLicenseFeatureLimits.Where(a => a.UserId == userId && a.Feature == feature).ToArray();
                            if (itemsToDelte != null && itemsToDelte.Length > 0)
                            {
                                db.UserLicenseFeatureLimits.RemoveRange(itemsToDelte);
                                deleteCount += itemsToDelte.Length;
                            }
                        }
                    }
                    // This save is separate from the set phase, so if it throws, the set changes
                    // are already stored.
                    db.SaveChanges();
                }
            }

            response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            string responseString = String.Format("Changes completed. Added={0}, Edited={1}, Deleted={2}", setCount, doesntExceeLimitCount, deleteCount);
            // The message holds only fixed text and three integers, so quoting it by hand gives
            // valid JSON, e.g. {"message":"Changes completed. Added=1, Edited=0, Deleted=1"}.
            responseString = "{\"message\":\"" + responseString + "\"}";
            response.Content = new StringContent(responseString, System.Text.Encoding.UTF8, "application/json");
            return response;
        }

        /// <summary>
        /// Returns a plain-text licence failure message for the machine named in the route,
        /// followed by the name of the numeric error code. When the machine has no registration
        /// request yet, one is created and SendNewLicenseRequestEmailNotificationToAdmin is called;
        /// otherwise the existing request id is reused. The reply is always status 200.
        /// </summary>
        [HttpGet]
        [Route("GetLicenseFailure/{machineId}/{errorReason}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetLicenseFailure(string machineId, int errorReason, HttpRequestMessage request)
        {
            System.Net.Http.HttpResponseMessage response = null;
            string responseString = "";
            using (EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext())
            {
                // check to see if a registration request exists for this machine already and use it in that case
                string reg_id = Logic.LicensingHelper.FindRegistrationRequestIdForMachineId(db, machineId);

                // This route knows only the machine id, so the new request and the notification
                // receive nulls for machine name, machine type and user name.
                if (reg_id == null)
                {
                    string machineName = null;
                    string machineType = null;
                    string userName = null;

                    reg_id = Logic.LicensingHelper.NewRegistrationRequest(db, machineId, machineName, machineType, userName);
                    // Only the path that just created a request passes true as the last argument
                    // of GetLicenseFailureMessage, which separates a new request from a reused
                    // one. It passes null where the POST variant passes isFreeLicence.
                    responseString = Logic.LicensingHelper.GetLicenseFailureMessage(db, machineId, reg_id, null, true);

                    // Send EMail to Admin
                    Logic.LicensingHelper.SendNewLicenseRequestEmailNotificationToAdmin(this.Request.GetOwinContext().GetUserManager<ApplicationUserManager>(), this.Request.RequestUri, reg_id, machineId, machineName, machineType, userName);
                }
                else
                {
                    responseString = Logic.LicensingHelper.GetLicenseFailureMessage(db, machineId, reg_id);
                }

                string failureReasonStr = null;
                // Codes 1 to 4 map to names, and any other integer, including 0 or negatives,
                // gives 'Unknown'. For example, errorReason 7 appends ' Your specified error code
                // resolves to: Unknown'.
                switch (errorReason)
                {
                    case 1:
                        failureReasonStr = "DateExpired";
                        break;
                    case 2:
                        failureReasonStr = "FutureDate";
                        break;
                    case 3:
                        failureReasonStr = "BadId";
                        break;
                    case 4:
                        failureReasonStr = "BadFile";
                        break;
                    default:
                        failureReasonStr = "Unknown";
                        break;
                }

                responseString += " Your specified error code resolves to: " + failureReasonStr;

                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent(responseString, System.Text.Encoding.UTF8);
            }

            return response;
        }

        /// <summary>
        /// Serves the same purpose as the GET route but reads MachineId, LicenceType, MachineType,
        /// UserName and ErrorReason from a form or JSON body, validates them, and first checks
        /// whether the machine already holds a usable licence. If one exists, the reply says so;
        /// otherwise a registration request is found or created as in the GET route. Both outcomes
        /// append the error code's name and return 200, while invalid input gives 400 with the
        /// first failing rule's message.
        /// </summary>
        [HttpPost]
        [Route("GetMachineLicenseFailure")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage GetLicenseFailure(System.Net.Http.HttpRequestMessage request)
        {
            System.Net.Http.HttpResponseMessage response = null;

            // check for content
            response = Logic.WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            System.Net.Http.Headers.MediaTypeHeaderValue mediaTypeHeaderValue = request.Content.Headers.ContentType;
            // A missing Content-Type header gives an empty string. Form bodies are detected by
            // IsFormData, JSON is accepted only when the media type is exactly 'application/json',
            // and any other body leaves nvc null for the lookups below.
            string contentType = mediaTypeHeaderValue != null && mediaTypeHeaderValue.MediaType != null ? mediaTypeHeaderValue.MediaType : "";
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = Logic.WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = Logic.WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Each field takes the first value returned for its key, or null when there is none.
            string machineId = Logic.WebApiHelper.GetValuesFromNvc(nvc, "MachineId").FirstOrDefault();

            string licenceType = Logic.WebApiHelper.GetValuesFromNvc(nvc, "LicenceType").FirstOrDefault();
            // 'LicenceType' is tried first and 'LicenseType' only when it is absent, so a body
            // carrying both uses the LicenceType value.
            if (licenceType == null) // legacy
            {
                licenceType = Logic.WebApiHelper.GetValuesFromNvc(nvc, "LicenseType").FirstOrDefault(); // new
            }
            string machineType = Logic.WebApiHelper.GetValuesFromNvc(nvc, "MachineType").FirstOrDefault();
            string userName = Logic.WebApiHelper.GetValuesFromNvc(nvc, "UserName").FirstOrDefault();
            string errorReason = Logic.WebApiHelper.GetValuesFromNvc(nvc, "ErrorReason").FirstOrDefault();

            // Only LicenceType and MachineType are trimmed of spaces, tabs and line breaks.
            // ErrorReason is compared untrimmed, so ' 1' fails validation below.
            if (licenceType != null) { licenceType = licenceType.Trim(' ', '\t', '\r', '\n'); }
            if (machineType != null) { machineType = machineType.Trim(' ', '\t', '\r', '\n'); }
            
            response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            string responseString = "";

            // validate and return a bad request on failure.
            bool invalid = false;
            string invalidationMessage = "";
            string[] machineTypes = new string[] { "hololens", "vive", "android", "uwp", "desktop" };
            string[] licenceTypes = new string[] { "free", "pro" };
            string[] intErrorCodes = new string[] { "1", "2", "3", "4" };

            // The checks run in a fixed order and stop at the first failure, so only one message
            // is returned: MachineType first, then LicenceType, then ErrorReason. Types are
            // compared lower-cased, so 'HoloLens' and 'PRO' pass, while ErrorReason must be
            // exactly one of '1' to '4'.
            if (machineType == null)
            { invalidationMessage = "MachineType missing from request"; invalid = true; }
            else if (!machineTypes.Contains(machineType.ToLower()))
            { invalidationMessage = $"MachineType: {machineType} is not a recognised value"; invalid = true; }
            else if (licenceType == null)
            { invalidationMessage = $"LicenceType missing from request"; invalid = true; }
            else if (!licenceTypes.Contains(licenceType.ToLower()))
            { invalidationMessage = $"LicenceType: {licenceType} is not a recognised value"; invalid = true; }
            else if (errorReason == null)
            { invalidationMessage = $"ErrorReason missing from request"; invalid = true; }
            else if (!intErrorCodes.Contains(errorReason.ToLower()))
            { invalidationMessage = $"ErrorReason: {errorReason} is not a recognised value"; invalid = true; }

            if (invalid)
            {
                response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                response.Content = new StringContent(invalidationMessage);
                return response;
            }

            // Only 'free' in any letter case selects the free path; after validation, 'pro' is the
            // only other possible value.
            bool isFreeLicence = licenceType.ToLower() == "free";

            using (EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext())
            {
                // first check if a valid licence exists on the server
                var existingLicences = Logic.LicensingHelper.GetMachineLicences(db, machineId);

                // check the most recent expiry date for validity
                var now = DateTime.Now;
                EFModels.Licensing.CustomerMachineLicence validNonTrialLicence = null;
                EFModels.Licensing.CustomerMachineLicence validFreeLicence = null;
                // The loop stops at the first licence that satisfies the requested kind. For a
                // free request, any enabled licence whose ExpiryDate is after the current local
                // time counts, trial or not; for a pro request, IsTrialLicense must also be false.
                // For example, a pro request from a machine holding only an enabled, unexpired
                // trial licence finds nothing and falls through to the registration path.
                foreach (var existingLicence in existingLicences)
                {
                    bool licenceIsTrial = Logic.LicensingHelper.IsTrialLicense(db, existingLicence);
                    if (isFreeLicence && existingLicence.ExpiryDate > now && existingLicence.Enabled == true)
                    {
                        validFreeLicence = existingLicence;
                        break;
                    }
                    else if (!isFreeLicence && !licenceIsTrial && existingLicence.ExpiryDate > now && existingLicence.Enabled == true)
                    {
                        // we have a valid licence that is not a trial - return this
                        validNonTrialLicence = existingLicence;
                        break;
                    }
                }

                // Because && binds tighter than ||, this is true when a licence of the requested
                // kind was found. At most one of the two variables is set, since each loop branch
                // fills one and then breaks.
                if (!isFreeLicence && validNonTrialLicence != null || isFreeLicence && validFreeLicence != null)
                {
                    responseString = "A valid licence exists on the server.";
                }
                else
                {
                    // check to see if a registration request exists for this machine already and use it in that case
                    string reg_id = Logic.LicensingHelper.FindRegistrationRequestIdForMachineId(db, machineId);

                    // When no request exists, a new one is stored with the body's licence type,
                    // machine type and user name, and true is passed to GetLicenseFailureMessage
                    // as in the GET route. An existing request is reused and no notification is
                    // sent.
                    if (reg_id == null)
                    {
                        reg_id = Logic.LicensingHelper.NewRegistrationRequest(db, machineId, licenceType, machineType, userName);
                        responseString = Logic.LicensingHelper.GetLicenseFailureMessage(db, machineId, reg_id, isFreeLicence, true);

                        // Send EMail to Admin
                        Logic.LicensingHelper.SendNewLicenseRequestEmailNotificationToAdmin(this.Request.GetOwinContext().GetUserManager<ApplicationUserManager>(), this.Request.RequestUri, reg_id, machineId, licenceType, machineType, userName);
                    }
                    else
                    {
                        responseString = Logic.LicensingHelper.GetLicenseFailureMessage(db, machineId, reg_id, isFreeLicence);
                    }
                }

                string failureReasonStr = null;
                switch (errorReason)
                {
                    case "1":
                        failureReasonStr = "DateExpired";
                        break;
                    case "2":
                        failureReasonStr = "FutureDate";
                        break;
                    case "3":
                        failureReasonStr = "BadId";
                        break;
                    case "4":
                        failureReasonStr = "BadFile";
                        break;
                    default:
                        failureReasonStr = "Unknown";
                        break;
                }

                // The error name is appended even when a valid licence was found, e.g. 'A valid
                // licence exists on the server. Your specified error code resolves to: BadId' for
                // ErrorReason 3.
                responseString += " Your specified error code resolves to: " + failureReasonStr;

                response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent(responseString, System.Text.Encoding.UTF8);
            }

            return response;
        }

        /// <summary>
        /// Lists every customer with the columns CustomerId, ContactName, CompanyName and
        /// EmailAddress as XML, JSON, CSV or Excel, optionally reduced to the columns named in the
        /// query string.
        /// </summary>
        [HttpGet]
        [Route("Customers/{dataType='json'?}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetCustomers(string dataType, HttpRequestMessage request)
        {
            System.Net.Http.HttpResponseMessage response = null;

            // Check the user is allowed.
            response = Logic.WebApiHelper.RedirectUnlessInRole(this.User, "LicenceCutter");
            if (response != null) { return response; }

            // check for content
            response = Logic.WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            // Use "Accept" header to decide whether to return json or XML (default XML)
            string contentType = "application/xml";
            // The format starts as XML and switches to JSON only when some Accept entry names
            // application/json exactly; any other Accept values keep XML.
            if (request.Headers.Accept != null)
            {
                var acceptMatches = request.Headers.Accept.Where(a => a.MediaType == "application/json");
                if (acceptMatches.Any()) // we currently only look for application/json, other values will return XML formatted string
                {
                    contentType = acceptMatches.First().MediaType;
                }
            }

            // A recognised dataType from the route, in any letter case, overrides the Accept
            // choice, so GET Customers/CSV sent with Accept: application/json still returns
            // text/csv. An unrecognised value keeps whatever the Accept header chose.
            if (dataType != null)
            {
                switch (dataType.ToLower())
                {
                    case "xlsx":
                        contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                    case "csv":
                        contentType = "text/csv";
                        break;
                    case "json":
                        contentType = "application/json";
                        break;
                    case "xml":
                        contentType = "application/xml";
                        break;
                    default:
                        break;
                }
            }

            // column names can be specified in the request. This should be a comman delimited list, e.g. "columns=CustomerId,EmailAddress"
            var queryPairs = request.GetQueryNameValuePairs().Where(a => a.Key.ToLower() == "columns").Select(a => a.Value).FirstOrDefault();
            List<string> selectedColumns = null;
            // Only the first 'columns' query parameter is used, with its key matched
            // case-insensitively. Names are trimmed and empty pieces dropped, so '
            // EmailAddress,,CustomerId ' gives [EmailAddress, CustomerId].
            if (!String.IsNullOrWhiteSpace(queryPairs))
            {
                selectedColumns = queryPairs.Split(',').Select(c => c.Trim()).Where(c => !String.IsNullOrEmpty(c)).ToList();
            }

            // Build a table with the data
            var dt = new DataTable("Customer");
            dt.Columns.Add("CustomerId", typeof(string));
            dt.Columns.Add("ContactName", typeof(string));
            dt.Columns.Add("CompanyName", typeof(string));
            dt.Columns.Add("EmailAddress", typeof(string));
            using (EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext())
            {
                // grab the customers
                var customers = db.Customers.Select(c => c);
                // All customers are loaded into the table while the context is open. Null names
                // and email addresses become empty strings so every cell holds a string, and
                // AcceptChanges leaves each row in the Unchanged state.
                foreach (var cust in customers)
                {
                    var row = dt.Rows.Add();
                    row["CustomerId"] = cust.Id;
                    row["ContactName"] = (cust.ContactName != null ? cust.ContactName : "");
                    row["CompanyName"] = (cust.CompanyName != null ? cust.CompanyName : "");
                    row["EmailAddress"] = (cust.EmailAddress != null ? cust.EmailAddress : "");
                    row.AcceptChanges();
                }
            }

            if (selectedColumns != null && selectedColumns.Count > 0)
            {
                // strip out the unwanted columns and return the data as selected
                var fieldsToKeep = selectedColumns.Where(c => dt.Columns.Contains(c)).ToArray();
                // Requested names that are not table columns are ignored, and if none remain the
                // full table is returned. ToTable with distinct false keeps every row and orders
                // the columns as requested, so columns=EmailAddress,Foo,CustomerId yields
                // EmailAddress then CustomerId.
                if (fieldsToKeep.Length > 0)
                {
                    // The table name is copied onto the new table so the serializers below still
                    // see 'Customer'.
                    string name = dt.TableName;
                    dt = dt.DefaultView.ToTable(false, fieldsToKeep);
                    dt.TableName = name;
                }
            }

            // The chosen media type selects the WebApiHelper serializer, and XML also serves as
            // the default branch.
            switch (contentType)
            {
                case "application/json":
                    response = Logic.WebApiHelper.DataTableToJsonResponse(dt);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = Logic.WebApiHelper.DataTableToMsExcelResponse(dt);
                    break;
                case "text/csv":
                    response = Logic.WebApiHelper.DataTableToCsvResponse(dt);
                    break;
                case "application/xml":
                default:
                    response = Logic.WebApiHelper.DataTableToXmlResponse(dt, "Customer");
                    break;
            }

            return response;
        }

        /// <summary>
        /// Returns one customer, looked up by exact id, as JSON built from a one-row DataTable. An
        /// unknown id produces the serializer output for an empty table, still with status 200.
        /// </summary>
        [HttpGet]
        [Route("Customer/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetCustomer(string id, HttpRequestMessage request)
        {
            System.Net.Http.HttpResponseMessage response = null;

            // Check the user is allowed.
            response = Logic.WebApiHelper.RedirectUnlessInRole(this.User, "LicenceCutter");
            if (response != null) { return response; }

            // check for content
            response = Logic.WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            // Build a table with the data
            var dt = new DataTable("Customer");
            dt.Columns.Add("CustomerId", typeof(string));
            dt.Columns.Add("ContactName", typeof(string));
            dt.Columns.Add("CompanyName", typeof(string));
            dt.Columns.Add("EmailAddress", typeof(string));
            using (EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext())
            {
                // grab the customers
                var customer = db.Customers.Where(c => c.Id == id).Select(c => c).FirstOrDefault();
                if (customer != null)
                {
                    var row = dt.Rows.Add();
                    row["CustomerId"] = customer.Id;
                    row["ContactName"] = customer.ContactName;
                    row["CompanyName"] = customer.CompanyName;
                    row["EmailAddress"] = customer.EmailAddress;
                    row.AcceptChanges();
                }
            }

            string resultString = Logic.JsonHelper.SerializeDataTableAsJsonString(dt, false, true, false, true);

            response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            response.Content = new StringContent(resultString, Encoding.UTF8, "application/json");

            return response;
        }

        /// <summary>
        /// Overwrites a customer's contact name, company name and email from a form or JSON body
        /// and writes an audit entry. All three values must be present and not blank, or the reply
        /// is 400 'Invalid input'. An unknown id gives 404 'Not found', and success gives 200 'ok'.
        /// </summary>
        [HttpPost]
        [Route("EditCustomer/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditCustomer(string id, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check the user is allowed.
            response = Logic.WebApiHelper.RedirectUnlessInRole(this.User, "LicenceCutter");
            if (response != null) { return response; }

            // check for content
            response = Logic.WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            MediaTypeHeaderValue mediaTypeHeaderValue = request.Content.Headers.ContentType;
            string contentType = mediaTypeHeaderValue != null && mediaTypeHeaderValue.MediaType != null ? mediaTypeHeaderValue.MediaType : "";
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = Logic.WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = Logic.WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string contactName = Logic.WebApiHelper.GetValuesFromNvc(nvc, "ContactName").FirstOrDefault();
            string companyName = Logic.WebApiHelper.GetValuesFromNvc(nvc, "CompanyName").FirstOrDefault();
            string email = Logic.WebApiHelper.GetValuesFromNvc(nvc, "EmailAddress").FirstOrDefault(); if (email != null) { email = email.ToLower(); }

            if (!String.IsNullOrWhiteSpace(contactName) && !String.IsNullOrWhiteSpace(companyName) && !String.IsNullOrWhiteSpace(email))
            {
                using (EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext())
                {
                    // grab the customers
                    var customer = db.Customers.Where(c => c.Id == id).FirstOrDefault();
                    if (customer != null)
                    {
                        customer.ContactName = contactName;
                        customer.CompanyName = companyName;
                        customer.EmailAddress = email;
                        db.SaveChanges();

                        // Add audit log
                        string logMessage = String.Format("UserId {0} values set as: contactname={1}, companyName={2}, email={3}", customer.Id, customer.ContactName, customer.CompanyName, customer.EmailAddress);
                        // The usage log entry is written only after SaveChanges returns. It
                        // records the saved values under the customer id, along with the editing
                        // user's id taken from the identity.
                        Logic.UsageLogHelper.AddUsageLogEntry("LicenseCustomer", "Edit", true, 1, this.User.Identity.GetUserId(), logMessage);
                        response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
                    }
                }
                // response is still null here when no customer matched, because both guards
                // returned null to reach this branch, so the 404 is created now. The body text
                // then follows the status: 'ok' for 200 and 'Not found' otherwise.
                if (response == null) response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
                response.Content = new StringContent(response.IsSuccessStatusCode ? "ok" : "Not found", System.Text.Encoding.UTF8);
            }
            else
            {
                response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }

            return response;
        }
    }
}
