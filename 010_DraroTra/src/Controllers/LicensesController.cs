/*
 * Serves licence data over HTTP under the License route prefix. Each licence endpoint opens its
 * own ApplicationDbContext and asks LicensingHelper for CustomerMachineLicence rows for a machine
 * id. If a licence is found, it returns encrypted licence bytes with 200 and records a checkout.
 * If not, it finds or creates a registration request, can email the admin, and returns explanatory
 * text with 202 or 204. The two POST endpoints answer 503 until the FlexLm licence startup step
 * has finished, and they read either form or JSON bodies as one NameValueCollection. Sent,
 * not-sent and invalid outcomes go to UsageLogHelper, and responses that reach a handler's end
 * carry no-cache headers.
 */
using System.Net.Http;
using System.Text;
using System.Web.Http;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using System.Net;
using System.Net.Http.Headers;
using System.Configuration;
using System.Collections.Specialized;
using System.Linq;
using System;
using System.Web.Http.Cors;
using System.Collections.Generic;
using DraroTra.EFModels.Licensing;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;

namespace DraroTra.Controllers
{
    [RoutePrefix("License")]
    public partial class LicensesController : ApiController
    {

        /// <summary>
        /// Returns the number of active pro licences as a plain-text integer, for callers in the
        /// LicenceCutter role only.
        /// </summary>
        [HttpGet]
        [Route("GetRemainingLicenseCount")]
        [EnableCors("*", "*", "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetRemainingLicenseCount()
        {
            HttpResponseMessage httpResponseMessage = null;
            // A non-null result from WebApiHelper.RedirectUnlessInRole means the caller failed the
            // role check, so that response is returned as is.
            httpResponseMessage = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (httpResponseMessage != null)
                return httpResponseMessage;
            int num = 0;
            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                // The count is read inside the using block, so the context is disposed before the
                // response is built and nothing is held open while the body is written.
                num = LicensingHelper.GetActiveProLicenceCount(db);
            }

            httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            httpResponseMessage.Content = new StringContent(num.ToString(), Encoding.UTF8);
            return httpResponseMessage;
        }



        /// <summary>
        /// GET variant keyed only by the machine id in the route, with no role check and no
        /// licence-type choice. It serves the first valid licence with the trial key. Otherwise it
        /// answers 202 with text from GetLicenseFailureMessage.
        /// </summary>
        [HttpGet]
        [Route("GetLicenseFile/{machineId}")]
        [EnableCors("*", "*", "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetLicenseFile(string machineId, HttpRequestMessage request)
        {

            HttpResponseMessage httpResponseMessage = null;

            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                // Only the first returned licence is used, so the order GetValidMachineLicences
                // gives decides which expiry is sent when a machine holds several.
                List<CustomerMachineLicence> cmls = LicensingHelper.GetValidMachineLicences(db, machineId);
                DateTime now = DateTime.Now;
                CustomerMachineLicence cml = cmls.FirstOrDefault();
                if (cml != null)
                {
                    DateTime expiryDate = cml.ExpiryDate;
                    // The payload is the machine id, a semicolon, then the expiry as six digits:
                    // day, month and two-digit year, two digits each. For machine id "M1" it is
                    // "M1;" followed by those six digits.
                    string licString = machineId + ";" + expiryDate.ToString("ddMMyy");
                    // Same app setting as the free branch of GetMachineLicenseFile, so both
                    // endpoints encrypt with one trial key.
                    string strEncKey = ConfigurationManager.AppSettings["TrialLicEncKey"];
                    byte[] encryptedBytes = LicensingHelper.Encrypt2(licString, strEncKey);

                    httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                    httpResponseMessage.Content = new ByteArrayContent(encryptedBytes);
                    string msg = $"Machine={machineId}";
                    UsageLogHelper.AddUsageLogEntry("LicenseFile0", "Sent", false, (int)LogSeverity.Info, null, msg);
                    // The checkout is recorded against the chosen licence row only after the
                    // response and log entry are prepared.
                    LicensingHelper.RecordLicenseCheckout(db, cml.Id);
                }
                else
                {
                    string responseString = "";
                    // An existing request for the machine is reused, so repeated calls from an
                    // unlicensed machine do not create duplicate requests or resend the admin
                    // email.
                    string regReqId = LicensingHelper.FindRegistrationRequestIdForMachineId(db, machineId);
                    if (regReqId == null)
                    {
                        string reqLType = null;
                        string reqMType = null;
                        string reqUname = null;
                        // This endpoint has no licence type, machine type or user name to store,
                        // so the new request is created with all three null and the email repeats
                        // those nulls.
                        regReqId = LicensingHelper.NewRegistrationRequest(db, machineId, reqLType, reqMType, reqUname);
                        // The final true tells GetLicenseFailureMessage that the request was just
                        // created; the branch below passes false for an existing one.
                        responseString = LicensingHelper.GetLicenseFailureMessage(db, machineId, regReqId, null, true);
                        LicensingHelper.SendNewLicenseRequestEmailNotificationToAdmin(request.GetOwinContext().GetUserManager<ApplicationUserManager>(), request.RequestUri, regReqId, machineId, reqLType, reqMType, reqUname);
                    }
                    else
                    {
                        responseString = LicensingHelper.GetLicenseFailureMessage(db, machineId, regReqId, null, false);
                    }
                    // 202 with a text body lets the client tell a refusal apart from the 200
                    // binary licence.
                    httpResponseMessage = new HttpResponseMessage(HttpStatusCode.Accepted);
                    httpResponseMessage.Content = new StringContent(responseString, Encoding.UTF8);
                    string msg = $"Machine={machineId}, Message={responseString}";
                    UsageLogHelper.AddUsageLogEntry("LicenseFile0", "NotSent", false, (int)LogSeverity.Info, null, msg);
                }
            }

            // Added after both branches, so sent files and refusals alike are not cached.
            httpResponseMessage.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            return httpResponseMessage;
        }




        /// <summary>
        /// Main licence endpoint. The caller posts MachineId, LicenceType (free or pro),
        /// MachineType and an optional UserName. It returns an encrypted licence file matching that
        /// type, or a refusal that creates or updates a registration request.
        /// </summary>
        [HttpPost]
        [Route("GetMachineLicenseFile")]
        [EnableCors("*", "*", "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetMachineLicenseFile(HttpRequestMessage request)
        {
            HttpResponseMessage httpResponseMessage = null;
            // A non-null result means WebApiHelper rejected the request for having no content, so
            // that response is returned unchanged.
            httpResponseMessage = WebApiHelper.RedirectNullContent(request);
            if (httpResponseMessage != null)
                return httpResponseMessage;

            // Licence requests are refused with 503 until global startup has passed the FlexLm
            // licence check, so clients get a retryable status during warm-up.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                httpResponseMessage.Content = new StringContent("Server is starting");
                return httpResponseMessage;
            }

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = ((contentType != null) ? contentType.MediaType : null) ?? "";
            NameValueCollection nameValueCollection = null;
            // Form data is checked first and JSON second. Any other body leaves
            // nameValueCollection null before the lookups below.
            if (request.Content.IsFormData())
            {
                nameValueCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                nameValueCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Components of the request
            string machineId = WebApiHelper.GetValuesFromNvc(nameValueCollection, "MachineId").FirstOrDefault();

            // The British spelling LicenceType wins. LicenseType is read only when the first is
            // absent, so a body carrying both uses LicenceType.
            string cableLicType = WebApiHelper.GetValuesFromNvc(nameValueCollection, "LicenceType").FirstOrDefault();
            cableLicType = cableLicType ?? WebApiHelper.GetValuesFromNvc(nameValueCollection, "LicenseType").FirstOrDefault();
            string reqMType = WebApiHelper.GetValuesFromNvc(nameValueCollection, "MachineType").FirstOrDefault();
            string suppliedAppUser = WebApiHelper.GetValuesFromNvc(nameValueCollection, "UserName").FirstOrDefault();

            // validate the incoming request content
            // Trim each property before checking validity
            if (cableLicType != null)
                cableLicType = cableLicType.Trim(' ', '\t', '\r', '\n');

            // Only the two type fields are trimmed of spaces, tabs and line breaks. MachineId and
            // UserName are used exactly as sent.
            if (reqMType != null)
                reqMType = reqMType.Trim(' ', '\t', '\r', '\n');

            bool requestValid = false;
            string[] avLicTypes = { "free", "pro" };

            // MachineId, MachineType and licence type must be present, and the type must
            // lower-case to free or pro. For example, " Pro\n" trims to "Pro" and lowers to "pro",
            // so it passes. UserName is optional.
            if (machineId != null && reqMType != null && cableLicType != null
                && avLicTypes.Contains(cableLicType.ToLower()))
            {
                requestValid = true;
            }

            if (!requestValid)
            {
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
                httpResponseMessage.Content = new StringContent("Invalid input");
                string msgSentLog = $"Machine={machineId}, MachineType={reqMType}, LicenseType={cableLicType}, SuppliedUserName={suppliedAppUser}, statuscode={httpResponseMessage.StatusCode.ToString()}";
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "Invalid request", false, (int)LogSeverity.Info, null, msgSentLog);
                return httpResponseMessage;
            }

            // From here isFree drives which licence rows qualify, which key encrypts, and which
            // refusal path runs.
            bool isFree = (cableLicType.ToLower() == "free");


            // req is valid
            string strEncKey = ConfigurationManager.AppSettings["LicEncKey"];
            string strEncKeyF = ConfigurationManager.AppSettings["TrialLicEncKey"];

            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                // Checked before any registration request is written, so it reflects whether the
                // machine was already known at the start of this request. It later selects 204
                // over 202.
                bool isNewMachine = !db.Machines.Where(machine => machine.Id == machineId).Any();
                // All licences for the machine are loaded here, not only valid ones. Enabled and
                // expiry checks are done in the loop below against the single now captured above.
                List<CustomerMachineLicence> cmls = LicensingHelper.GetMachineLicences(db, machineId);
                DateTime now = DateTime.Now;
                CustomerMachineLicence cmlLookedPro = null, cmlLookedF = null;
                // Stops at the first qualifying row, so list order decides ties. For free requests
                // any enabled, unexpired licence qualifies, pro rows included, unless it is a
                // trial still awaiting email confirmation. For pro requests trial licences never
                // qualify. Each branch is gated by isFree, so at most the variable matching the
                // request kind is set.
                foreach (CustomerMachineLicence cml in cmls)
                {
                    bool isTrial = LicensingHelper.IsTrialLicense(db, cml);
                    if (isFree && LicensingHelper.IsEmailConfPendingTrialLicense(db, cml) == false && cml.Enabled && cml.ExpiryDate > now)
                    {
                        cmlLookedF = cml;
                        break;
                    }
                    else if (!isFree && !isTrial && cml.Enabled && cml.ExpiryDate > now)
                    {
                        cmlLookedPro = cml;
                        break;
                    }
                }

                // Second pass for free requests only. Trials awaiting email confirmation were
                // skipped above, but one still enabled and unexpired is served here as a
                // grace-period licence.
                if (isFree && cmlLookedPro == null && cmlLookedF == null)
                {
                    int numPendingConfTrial = 0;
                    int numPendingExpiredTrials = 0;
                    foreach (CustomerMachineLicence cml in cmls)
                    {
                        if (LicensingHelper.IsEmailConfPendingTrialLicense(db, cml))
                        {
                            CustomerMachineLicence cmlPending = cml;
                            numPendingConfTrial++;
                            if (cml.ExpiryDate > now && cml.Enabled)
                            {
                                // A grace-period trial is encrypted with the trial key and
                                // returned at once, with its own log tag, checkout record and
                                // no-cache header, because this path leaves the method early.
                                byte[] encryptedBytesF = LicensingHelper.CreateLicenceBytes(cmlPending.ExpiryDate, machineId, strEncKeyF);
                                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                                httpResponseMessage.Content = new ByteArrayContent(encryptedBytesF);
                                string msgSentLog = $"Machine={machineId}, MachineType={reqMType}, LicenseType={cableLicType}(PendingEmailConf), SuppliedUserName={suppliedAppUser}, statuscode={httpResponseMessage.StatusCode.ToString()}";
                                UsageLogHelper.AddUsageLogEntry("LicenseFile", "Sent", false, (int)LogSeverity.Info, null, msgSentLog);

                                LicensingHelper.RecordLicenseCheckout(db, cmlPending.Id);

                                httpResponseMessage.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                                return httpResponseMessage;
                            }
                            else
                            {
                                // The counter includes pending trials that are disabled as well as
                                // expired ones, since either fails the test above.
                                numPendingExpiredTrials++;
                            }
                        }
                    }

                    // True only when at least one pending trial exists and every one failed the
                    // test. For example, two pending trials that are both expired give 2 == 2, and
                    // a NotSent entry is logged with the grace-period text.
                    if (numPendingConfTrial > 0 && numPendingConfTrial == numPendingExpiredTrials)
                    {
                        string adminEmail = ConfigurationManager.AppSettings["EmailToAdminAddress"];
                        string responseString = $"Your email address has not been verified, the grace period has expired. You should have received a verification email, click the link provided within to confirm that your email address is valid. Please contact {adminEmail} if you have not received the email.";
                        httpResponseMessage = new HttpResponseMessage(HttpStatusCode.Accepted);
                        httpResponseMessage.Content = new StringContent(responseString, Encoding.UTF8);
                        string msgSentLog = $"Machine={machineId}, MachineType={reqMType}, LicenseType={cableLicType}(PendingEmailConf), SuppliedUserName={suppliedAppUser}, msg={responseString}, statuscodesent={httpResponseMessage.StatusCode.ToString()}";
                        UsageLogHelper.AddUsageLogEntry("LicenseFile", "NotSent", false, (int)LogSeverity.Info, null, msgSentLog);
                    }
                }

                if ((!isFree && cmlLookedPro != null) ||
                    isFree && cmlLookedF != null)
                {
                    // The expiry and the key both follow isFree, so a free request uses the
                    // free-selected row and the trial key.
                    byte[] encryptedBytes = LicensingHelper.CreateLicenceBytes(isFree ? cmlLookedF.ExpiryDate : cmlLookedPro.ExpiryDate, machineId, isFree ? strEncKeyF : strEncKey);
                    httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                    httpResponseMessage.Content = new ByteArrayContent(encryptedBytes);
                    string msgSentLog = $"Machine={machineId}, MachineType={reqMType}, LicenseType={cableLicType}, SuppliedUserName={suppliedAppUser}";
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "Sent", false, (int)LogSeverity.Info, null, msgSentLog);
                    // The checkout is recorded against the same row whose expiry was encrypted.
                    LicensingHelper.RecordLicenseCheckout(db, isFree ? cmlLookedF.Id : cmlLookedPro.Id);
                }
                else
                {
                    string user = User.Identity.GetUserName();


                    string responseString = "";
                    // With no existing request, only pro requests create one and email the admin.
                    // Free requests get a failure message with a null request id and store
                    // nothing.
                    string regReqId = LicensingHelper.FindRegistrationRequestIdForMachineId(db, machineId);
                    if (regReqId == null)
                    {
                        if (isFree == false)
                        {
                            regReqId = LicensingHelper.NewRegistrationRequest(db, machineId, cableLicType, reqMType, suppliedAppUser);
                            responseString = LicensingHelper.GetLicenseFailureMessage(db, machineId, regReqId, isFree, true);
                            LicensingHelper.SendNewLicenseRequestEmailNotificationToAdmin(request.GetOwinContext().GetUserManager<ApplicationUserManager>(), request.RequestUri, regReqId, machineId, cableLicType, reqMType, suppliedAppUser);
                        }
                        else
                        {
                            responseString = LicensingHelper.GetLicenseFailureMessage(db, machineId, regReqId, isFree, false);
                        }
                    }
                    else
                    {
                        // update the request

                        RegistrationRequest regReq = db.RegistrationRequests.Where(rr => rr.MachineId == machineId).OrderByDescending(rr => rr.RequestDate).FirstOrDefault();
                        if (regReq != null)
                        {
                            regReq.RequestDate = DateTime.Now;
                            regReq.LicenceType = cableLicType;
                            regReq.MachineType = reqMType;
                            regReq.UserName = suppliedAppUser;
                            db.SaveChanges();
                        }
                        // Passes false because the request already existed, whether or not the row
                        // above was found to update.
                        responseString = LicensingHelper.GetLicenseFailureMessage(db, machineId, regReqId, isFree, false);
                    }


                    // HTTP failure response code is 204(No Content) to set message with new line character maintained, else 202(Accepted)
                    if (isFree && isNewMachine)
                    {
                        // 204 is used only for a free request from a machine absent from Machines.
                        // Every other refusal here, including free requests from known machines,
                        // gets 202.
                        httpResponseMessage = new HttpResponseMessage(HttpStatusCode.NoContent);
                    }
                    else
                    {
                        httpResponseMessage = new HttpResponseMessage(HttpStatusCode.Accepted);
                    }

                    httpResponseMessage.Content = new StringContent(responseString, Encoding.UTF8);
                    string msgSentLog = $"Machine={machineId}, MachineType={reqMType}, LicenseType={cableLicType}, SuppliedUserName={suppliedAppUser}, msg={responseString}, statuscode={httpResponseMessage.StatusCode.ToString()}";
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "NotSent", false, (int)LogSeverity.Info, null, msgSentLog);

                }
            }

            // Applied to every response that reaches this point, whether licence bytes or refusal
            // text.
            httpResponseMessage.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            return httpResponseMessage;
        }


        /// <summary>
        /// Feature licence endpoint. The caller posts MachineId, Feature and an optional UserName.
        /// It returns a file encrypted with the feature key when an active licence for the machine
        /// carries that feature, and can auto-allocate one for callers in a specific role.
        /// </summary>
        [HttpPost]
        [Route("GetMachineLicenseFeatureFile")]
        [EnableCors("*", "*", "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetMachineLicenseFeatureFile(HttpRequestMessage request)
        {
            HttpResponseMessage httpResponseMessage = null;
            httpResponseMessage = WebApiHelper.RedirectNullContent(request);
            if (httpResponseMessage != null)
                return httpResponseMessage;

            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                httpResponseMessage.Content = new StringContent("Server is starting");
                return httpResponseMessage;
            }

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = ((contentType != null) ? contentType.MediaType : null) ?? "";
            NameValueCollection nameValueCollection = null;
            if (request.Content.IsFormData())
            {
                nameValueCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                nameValueCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Components of the request
            string machineId = WebApiHelper.GetValuesFromNvc(nameValueCollection, "MachineId").FirstOrDefault();
            // Unlike the licence endpoint, no trimming is done and no licence or machine type is
            // read.
            string suppliedAppUser = WebApiHelper.GetValuesFromNvc(nameValueCollection, "UserName").FirstOrDefault();
            string reqFeature = WebApiHelper.GetValuesFromNvc(nameValueCollection, "Feature").FirstOrDefault();

            // validate the incoming request content
            List<String> msgs = new List<string>();

            // Whitespace-only values count as missing here, unlike the null checks in
            // GetMachineLicenseFile. Only this one message can be added, so the 400 text is
            // "Invalid input:" followed by it.
            if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(reqFeature))
            {
                msgs.Add( "MachineId and Feature are required");
            }

            bool requestValid = false;
            if (!string.IsNullOrWhiteSpace(machineId) && !string.IsNullOrWhiteSpace(reqFeature))
            {
                requestValid = true;
            }

            if (!requestValid )
            {
                string msg=string.Join(", ", msgs);
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
                httpResponseMessage.Content = new StringContent("Invalid input:" + msg);
                string msgSentLog = $"Machine={machineId}, Feature={reqFeature}, SuppliedUserName={suppliedAppUser}, statuscode={httpResponseMessage.StatusCode.ToString()}";
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "Invalid request", false, (int)LogSeverity.Info, null, msgSentLog);
                return httpResponseMessage;
            }


            // The feature must match an Id in the FlexLm manager's CmlLicenseFeatures exactly;
            // string equality is case-sensitive. Unknown features get 400 before the database is
            // opened.
            if (Global.FlexLicManager.CmlLicenseFeatures.Where(feature => feature.Id == reqFeature).Any() == false )
            {
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
                httpResponseMessage.Content = new StringContent("Invalid feature");
                string msgSentLog = $"Machine={machineId}, Feature={reqFeature}, SuppliedUserName={suppliedAppUser}, statuscode={httpResponseMessage.StatusCode.ToString()}";
                UsageLogHelper.AddUsageLogEntry("LicenseFile", "Invalid feature request", false, (int)LogSeverity.Info, null, msgSentLog);
                return httpResponseMessage;
            }


            // Feature files use their own FeatureLicEncKey app setting rather than the licence or
            // trial keys.
            string strEncKey = ConfigurationManager.AppSettings["FeatureLicEncKey"];
            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                bool machineIdExists = db.Machines.Where(machine => machine.Id == machineId).Any();
                DateTime now = DateTime.Now;
                // Only the first active licence holding the feature is used, so its expiry is the
                // one encrypted.
                CustomerMachineLicence cmlFound = LicensingHelper.GetActiveMachineLicencesWithFeature(db, machineId, reqFeature).FirstOrDefault();
                
                string autoAllocExtraLog = null;
                if (cmlFound == null)
                {
                    // Auto-allocation is tried only for authenticated callers in the
                    // AutoAllocatingLicenseRecipient role. The licence is looked up again only
                    // when allocation reports true, so a false result leaves cmlFound null and
                    // falls through to the refusal.
                    if (User.Identity.IsAuthenticated && User.IsInRole("AutoAllocatingLicenseRecipient"))
                    {
                        string email = User.Identity.GetUserName();
                        if (LicensingHelper.AutoAllocateFeatureToActiveLicense(db, machineId, reqFeature) == true)
                            cmlFound = LicensingHelper.GetActiveMachineLicencesWithFeature(db, machineId, reqFeature).FirstOrDefault();
                    }
                }
                

                if (cmlFound != null)
                {
                    // The machine id and the found licence's expiry are encrypted with the feature
                    // key, and the checkout is recorded against that licence.
                    byte[] encryptedBytes = LicensingHelper.CreateLicenceBytes(cmlFound.ExpiryDate, machineId, strEncKey);
                    httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                    httpResponseMessage.Content = new ByteArrayContent(encryptedBytes);
                    string msgSentLog = $"Machine={machineId}, Feature={reqFeature}, SuppliedUserName={suppliedAppUser}{autoAllocExtraLog}";
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "SentFeature", false, (int)LogSeverity.Info, null, msgSentLog);
                    LicensingHelper.RecordLicenseCheckout(db, cmlFound.Id);

                }
                else
                {
                    // Both refusal paths below answer 202. An existing request only gets a message
                    // naming the admin address and its id; nothing new is stored or emailed.
                    string regReqId = LicensingHelper.FindRegistrationRequestIdForMachineId(db, machineId);
                    httpResponseMessage = new HttpResponseMessage(HttpStatusCode.Accepted);

                    string salesEmailAdd = ConfigurationManager.AppSettings["EmailToAdminAddress"];
                    string responseString = $"You have not been allocated a '{reqFeature}' license feature.";
                    if (regReqId!=null)
                    {
                        responseString += $" To request a license please email {salesEmailAdd} stating your RegistrationRequestId: {regReqId}.";
                    }
                    else
                    {
                        // A new request from this path is always stored as a pro request with a
                        // null machine type. GetLicenseFailureMessage receives isFree false and
                        // new true, and replaces the feature-specific text built above.
                        string cableLicType = "pro"; // All valid requests will have pro licences
                        string reqMType = null;
                        regReqId = LicensingHelper.NewRegistrationRequest(db, machineId, cableLicType, reqMType, suppliedAppUser);
                        responseString = LicensingHelper.GetLicenseFailureMessage(db, machineId, regReqId, false, true);
                        LicensingHelper.SendNewLicenseRequestEmailNotificationToAdmin(request.GetOwinContext().GetUserManager<ApplicationUserManager>(), request.RequestUri, regReqId, machineId, cableLicType, reqMType, suppliedAppUser);

                    }
                    
                    httpResponseMessage.Content = new StringContent(responseString, Encoding.UTF8);
                    string msgSentLog = $"Machine={machineId}, Feature={reqFeature}, SuppliedUserName={suppliedAppUser}, msg={responseString}, statuscode={httpResponseMessage.StatusCode.ToString()}";
                    UsageLogHelper.AddUsageLogEntry("LicenseFile", "NotSent", false, (int)LogSeverity.Info, null, msgSentLog);

                }
            }

            httpResponseMessage.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            return httpResponseMessage;
        }
    }
}
