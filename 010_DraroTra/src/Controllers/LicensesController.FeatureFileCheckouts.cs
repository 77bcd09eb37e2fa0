/*
 * Exposes five POST endpoints for user-based feature license files: checkout, checkin, heartbeat,
 * retaining a checkout for 1 to 7 days, and returning a retained checkout. Each action follows the
 * same path. It answers 503 until the FlexLm startup step has completed and 501 when user-based
 * licensing is off. It then reads MachineId, Feature, CheckoutId and related fields from a form
 * body or a JSON body, and logs rejected input through UsageLogHelper. The state change itself is
 * delegated to Global.FlexLicManager.CheckoutManager, the state shared across calls; the
 * controller picks an overload and maps its result to a status code, sending license file bytes
 * from CreateLicenseBytes on success and the manager's message as a 202 body on refusal.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Net.Http.Headers;
using System.Linq;
using DraroTra.Logic;
using DraroTra.Models;
using System.Web.UI;
using System.Collections.Specialized;
using DraroTra.EFModels.Licensing.UserBased;
using static DraroTra.Logic.FlexLmLicenseManager;
using System.Collections.Generic;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
        /// <summary>
        /// Issues a new feature checkout tied to the caller's identity and returns the generated
        /// license file as raw bytes. A refusal from the checkout manager is reported as 202 with
        /// the manager's text rather than as an error status.
        /// </summary>
        [HttpPost]
        [Route("CheckoutUserLicenseFeatureFile")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage CheckoutUserLicenseFeatureFile(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            #region Check server is started
            // This gate runs before any access to FlexLicManager settings, so until the FlexLm
            // license check step has completed callers get 503 and can retry later.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            // Separate from the startup gate: the server is up but user-based licensing is off, so
            // the answer is 501 instead of 503.
            if (!Global.FlexLicManager.UserBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("User based licensing is not implemented.");
                return response;
            }
            #endregion

            #region Ensure valid input
            // Returns a ready response when the request body is missing. A non-null result ends
            // the action early, so the code below can safely read request.Content.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            // MediaType holds only type/subtype, so application/json; charset=utf-8 still matches
            // the exact comparison below. The comparison is case-sensitive, and a missing header
            // yields an empty string instead of null.
            var contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection formData = null;

            // Form data is checked first. A body that is neither form data nor application/json
            // leaves formData null, and the field lookups below receive that null collection.
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // FirstOrDefault keeps only the first value when a key is sent several times, and
            // yields null when the key is absent.
            var inputMachineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            var inputUsername = WebApiHelper.GetValuesFromNvc(formData, "UserName").FirstOrDefault();
            var inputFeatures = WebApiHelper.GetValuesFromNvc(formData, "Feature").FirstOrDefault();

            // The caller is taken from the authenticated identity, not from the posted UserName;
            // GetUserId returns null for an anonymous request.
            var userId = User.Identity.GetUserId();
            var username = userId == null ? null : User.Identity.GetUserName();

            // Only presence is tested here, so an empty string for MachineId or Feature passes,
            // unlike the whitespace checks in the checkin and retain actions.
            var isValid = false;
            
            //check required vals
            if (inputMachineId != null && inputFeatures != null)
            {
                isValid = true;
            }
            #endregion

            if (!isValid)
            {
                // The message is fixed because only one combination can fail here. The entry is
                // logged under the LicenseFeatureFile category before the 400 is returned.
                var error = "MachineId and Feature are required";
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input:" + error);
                UsageLogHelper.AddUsageLogEntry("LicenseFeatureFile", "Invalid request", false, 2, null, error);
                return response;
            }


            //add it to the system
            UserLicenseFeatureCheckout checkout = null;
            string removeResult = null;
            // The manager reports through ref parameters. On true, checkout holds the new record
            // used to build the file; on false, removeResult carries the explanation that is sent
            // back.
            if (!Global.FlexLicManager.CheckoutManager.Checkout(userId, inputFeatures, inputMachineId, ref checkout, ref removeResult))
            {
                // 202 marks a request that was understood but not granted; the body is the
                // manager's message encoded as UTF-8.
                response = new HttpResponseMessage(HttpStatusCode.Accepted);
                response.Content = new StringContent(removeResult, Encoding.UTF8);
                return response;
            }
            // Reached only when Checkout returned true, so the file is built from the record that
            // call just filled in.
            byte[] licenseBytes = Global.FlexLicManager.CheckoutManager.CreateLicenseBytes(checkout);

            response = new HttpResponseMessage(HttpStatusCode.OK);
            //set the content to the license file bytes
            response.Content = new ByteArrayContent(licenseBytes);
            // Keeps browsers and proxies from storing the license response, so every request
            // reaches the server and reflects the current checkout state.
            response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
            return response;
        }

        /// <summary>
        /// Releases a checkout identified either by CheckoutId or by the caller's Feature and
        /// MachineId pair, passing the CheckinKey along to the manager. Success is a bare 200 with
        /// no body.
        /// </summary>
        [HttpPost]
        [Route("CheckinUserLicenseFeatureFile")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage CheckinUserLicenseFeatureFile(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            #region Check server is started
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            if (!Global.FlexLicManager.UserBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("User based licensing is not implemented.");
                return response;
            }
            #endregion

            #region Ensure valid input
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            var contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection formData = null;

            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            var inputMachineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            var inputFeatures = WebApiHelper.GetValuesFromNvc(formData, "Feature").FirstOrDefault();
            var inputId = WebApiHelper.GetValuesFromNvc(formData, "CheckoutId").FirstOrDefault();
            var inputKey = WebApiHelper.GetValuesFromNvc(formData, "CheckinKey").FirstOrDefault();

            //check for empty vals => NULL
            inputMachineId = string.IsNullOrWhiteSpace(inputMachineId) ? null : inputMachineId;
            // Together with the MachineId line above, blank values become null. This makes the
            // null tests that choose the checkin overload agree with the whitespace checks in
            // validation; for example, a CheckoutId of spaces counts as absent in both.
            inputFeatures = string.IsNullOrWhiteSpace(inputFeatures) ? null : inputFeatures;
            inputId = string.IsNullOrWhiteSpace(inputId) ? null : inputId;
            inputKey = string.IsNullOrWhiteSpace(inputKey) ? null : inputKey;

            var userId = User.Identity.GetUserId();
            var username = userId == null ? null : User.Identity.GetUserName();

            // errors only collects text for the 400 body, and isValid alone decides the outcome.
            // Example: CheckinKey=k and MachineId=m with no Feature or CheckoutId adds no message
            // but still fails, so the body is just "Invalid input:".
            var errors = new List<string>();
            var isValid = false;

            //check required vals
            if (string.IsNullOrWhiteSpace(inputKey))
            {
                errors.Add("CheckinKey is required");
            }
            // This message is added only when all three identifying fields are blank; a partial
            // MachineId/Feature pair adds nothing here.
            if (string.IsNullOrWhiteSpace(inputId) && string.IsNullOrWhiteSpace(inputMachineId) && string.IsNullOrWhiteSpace(inputFeatures))
            {
                errors.Add("CheckoutId is required");
            }

            //check if we can actually do checkin with this input
            if (!string.IsNullOrWhiteSpace(inputKey))
            {
                // A CheckoutId alone is enough; otherwise both MachineId and Feature must be
                // present. Both paths require a CheckinKey.
                if (!string.IsNullOrWhiteSpace(inputId))
                {
                    isValid = true;
                }
                else if (!string.IsNullOrWhiteSpace(inputMachineId) && !string.IsNullOrWhiteSpace(inputFeatures))
                {
                    isValid = true;
                }
            }
            #endregion

            if (!isValid)
            {
                var error = string.Join(", ", errors);
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input:" + error);
                // Logged under LicenseFeatureCheckin with the joined messages, e.g. "CheckinKey is
                // required, CheckoutId is required" for an empty form.
                UsageLogHelper.AddUsageLogEntry("LicenseFeatureCheckin", "Invalid request", false, 2, null, error);
                return response;
            }

            //remove it from the system
            if (inputId != null)
            {
                // An explicit CheckoutId takes precedence over the Feature/MachineId pair when
                // both are sent. The 200 below does not depend on any result from Checkin.
                Global.FlexLicManager.CheckoutManager.Checkin(inputId, inputKey);
            }
            else if (userId != null)
            {
                // The pair lookup is scoped to the authenticated user. Without a CheckoutId and
                // without a signed-in user, neither overload is called and the action still
                // answers 200.
                Global.FlexLicManager.CheckoutManager.Checkin(userId, inputFeatures, inputMachineId, inputKey);
            }

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
            return response;
        }

        /// <summary>
        /// Refreshes the heartbeat of an existing checkout, found either by CheckoutId or by the
        /// caller's Feature and MachineId, and answers 200 with no body. Unlike checkin, no
        /// CheckinKey is read.
        /// </summary>
        [HttpPost]
        [Route("HeartbeatUserLicenseFeatureFile")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage HeartbeatUserLicenseFeatureFile(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            #region Check server is started
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            if (!Global.FlexLicManager.UserBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("User based licensing is not implemented.");
                return response;
            }
            #endregion

            #region Ensure valid input
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            var contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection formData = null;

            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            var inputMachineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            var inputFeatures = WebApiHelper.GetValuesFromNvc(formData, "Feature").FirstOrDefault();
            var inputId = WebApiHelper.GetValuesFromNvc(formData, "CheckoutId").FirstOrDefault();

            var userId = User.Identity.GetUserId();
            var username = userId == null ? null : User.Identity.GetUserName();

            // Either the MachineId and Feature pair or a CheckoutId satisfies validation. As in
            // checkout, only null is tested, so empty strings pass.
            var isValid = false;
            
            //check required vals
            if (inputMachineId != null && inputFeatures != null)
            {
                isValid = true;
            }
            else if (inputId != null)
            {
                //otherwise check checkoutid
                isValid = true;
            }
            #endregion

            if (!isValid)
            {
                // The message names only MachineId and Feature, although a CheckoutId on its own
                // would also have been accepted.
                var error = "MachineId and Feature are required";
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input:" + error);
                UsageLogHelper.AddUsageLogEntry("LicenseFeatureHeartbeat", "Invalid request", false, 2, null, error);
                return response;
            }

            //heartbeat
            if (inputId != null)
            {
                // A CheckoutId wins over the pair when both are present, mirroring checkin. Both
                // UpdateHeartbeat overloads receive the same false argument.
                Global.FlexLicManager.CheckoutManager.UpdateHeartbeat(inputId, false);
            }
            else
            {
                // userId comes from the identity here and can be null, because this action has no
                // anonymous-user redirect.
                Global.FlexLicManager.CheckoutManager.UpdateHeartbeat(userId, inputFeatures, inputMachineId, false);
            }
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
            return response;
        }

        /// <summary>
        /// Converts a live checkout into a retained one, or extends an existing retention, for 1 to
        /// 7 days, and returns a license file built from the retained record. A checkout found by
        /// id must belong to the caller.
        /// </summary>
        [HttpPost]
        [Route("RetainCheckout")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage RetainCheckout(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            #region Check server is started
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            if (!Global.FlexLicManager.UserBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("User based licensing is not implemented.");
                return response;
            }
            #endregion

            #region Ensure valid input
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            // Runs after the null-content check, so a missing body is reported before the caller's
            // identity is considered.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) return response;

            var contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection formData = null;

            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            var inputMachineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            var inputFeatures = WebApiHelper.GetValuesFromNvc(formData, "Feature").FirstOrDefault();
            var inputId = WebApiHelper.GetValuesFromNvc(formData, "CheckoutId").FirstOrDefault();
            var inputRetainDays = WebApiHelper.GetValuesFromNvc(formData, "RetainDays").FirstOrDefault();

            //if not given, default to 7
            var defaultRetainDays = 7;

            int resultRetainDays;
            // int.TryParse sets resultRetainDays to 0 when it fails, so the assignment here
            // replaces that 0 with the default. A missing or non-numeric value such as "abc" gives
            // 7.
            if (inputRetainDays == null || !int.TryParse(inputRetainDays, out resultRetainDays))
            {
                resultRetainDays = defaultRetainDays;
            }

            //make sure it's a valid day
            var minRetainDays = 1;
            var maxRetainDays = 7;

            // Clamps the value into 1..7 after parsing: "10" becomes 7, "0" or "-3" becomes 1, and
            // "3" stays 3.
            if (resultRetainDays > maxRetainDays) resultRetainDays = maxRetainDays;
            if (resultRetainDays < minRetainDays) resultRetainDays = minRetainDays;

            var userId = User.Identity.GetUserId();
            var username = userId == null ? null : User.Identity.GetUserName();

            // No CheckinKey is needed to retain. Validation accepts a CheckoutId, or a MachineId
            // and Feature pair, each tested with IsNullOrWhiteSpace.
            var errors = new List<string>();
            var isValid = false;
            
            //check required vals
            if (string.IsNullOrWhiteSpace(inputId) && string.IsNullOrWhiteSpace(inputMachineId) && string.IsNullOrWhiteSpace(inputFeatures))
            {
                errors.Add("CheckoutId is required");
            }

            //check if we can actually retain with this input
            if (!string.IsNullOrWhiteSpace(inputId))
            {
                isValid = true;
            }
            else if (!string.IsNullOrWhiteSpace(inputMachineId) && !string.IsNullOrWhiteSpace(inputFeatures))
            {
                isValid = true;
            }
            #endregion

            if (!isValid)
            {
                var error = string.Join(", ", errors);
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input:" + error);
                UsageLogHelper.AddUsageLogEntry("LicenseFeatureRetainCheckin", "Invalid request", false, 2, null, error);
                return response;
            }

            //if we were given id, use that to lookup
            UserLicenseFeatureCheckout checkout = null;
            // Lookup by id is not limited to the caller, so the owner check below discards a
            // checkout belonging to another user. The caller then gets the same 404 as for an
            // unknown id, so the response does not distinguish the two.
            if (inputId != null)
            {
                checkout = Global.FlexLicManager.CheckoutManager.GetCheckoutInfo(inputId);
                if (checkout != null && checkout.UserId != userId)
                {
                    checkout = null;
                }
            } else if (userId != null)
            {
                // This overload already takes userId, so no separate owner check is needed on this
                // path.
                checkout = Global.FlexLicManager.CheckoutManager.GetCheckoutInfo(userId, inputFeatures, inputMachineId);
            }
            
            //we don't have that checkout => error
            if (checkout == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                response.Content = new StringContent("Checkout not found, can't retain.");
                return response;
            }

            //try to retain it
            string removeResult = null;
            UserLicenseFeatureRetainedCheckout retainCheckout = null;
            // An already retained checkout is extended by the day count. A plain checkout is
            // retained until an absolute local time, e.g. DateTime.Now plus 3 days when
            // RetainDays=3. The cast depends on IsRetainedCheckout returning true only for
            // UserLicenseFeatureRetainedCheckout instances.
            if (Global.FlexLicManager.CheckoutManager.IsRetainedCheckout(checkout))
            {
                retainCheckout = Global.FlexLicManager.CheckoutManager.ExtendRetainCheckoutTime((UserLicenseFeatureRetainedCheckout)checkout, resultRetainDays, ref removeResult);
            } else
            {
                retainCheckout = Global.FlexLicManager.CheckoutManager.RetainCheckout(checkout, DateTime.Now.AddDays(resultRetainDays), ref removeResult);
            }
            // A null result means the manager refused, and removeResult then carries its
            // explanation as a 202 body. Otherwise the file is built from the retained record
            // rather than from the original checkout.
            if (retainCheckout != null)
            {
                byte[] licenseBytes = Global.FlexLicManager.CheckoutManager.CreateLicenseBytes(retainCheckout);

                response = new HttpResponseMessage(HttpStatusCode.OK);
                //set the content to the license file bytes
                response.Content = new ByteArrayContent(licenseBytes);
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.Accepted);
                response.Content = new StringContent(removeResult, Encoding.UTF8);
            }

            // The header is added on both outcomes, so neither a license file nor a refusal
            // message is cached.
            response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
            return response;
        }


        /// <summary>
        /// Ends the retention of a retained checkout, found by CheckoutId or by Feature and
        /// MachineId, and passes the CheckinKey to the manager. It returns a license file for the
        /// checkout the manager hands back.
        /// </summary>
        [HttpPost]
        [Route("RetainCheckoutReturn")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage RetainCheckoutReturn(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            #region Check server is started
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            if (!Global.FlexLicManager.UserBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("User based licensing is not implemented.");
                return response;
            }
            #endregion

            #region Ensure valid input
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) return response;

            var contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection formData = null;

            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            var inputMachineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            var inputFeatures = WebApiHelper.GetValuesFromNvc(formData, "Feature").FirstOrDefault();
            var inputId = WebApiHelper.GetValuesFromNvc(formData, "CheckoutId").FirstOrDefault();
            var inputKey = WebApiHelper.GetValuesFromNvc(formData, "CheckinKey").FirstOrDefault();


            var userId = User.Identity.GetUserId();
            var username = userId == null ? null : User.Identity.GetUserName();

            // Validation matches checkin: a CheckinKey is required, plus either a CheckoutId or
            // both MachineId and Feature.
            var errors = new List<string>();
            var isValid = false;
            
            //check required vals
            if (string.IsNullOrWhiteSpace(inputKey))
            {
                errors.Add("CheckinKey is required");
            }
            if (string.IsNullOrWhiteSpace(inputId) && string.IsNullOrWhiteSpace(inputMachineId) && string.IsNullOrWhiteSpace(inputFeatures))
            {
                errors.Add("CheckoutId is required");
            }

            //check if we can actually do checkin with this input
            if (!string.IsNullOrWhiteSpace(inputKey))
            {
                if (!string.IsNullOrWhiteSpace(inputId))
                {
                    isValid = true;
                }
                else if (!string.IsNullOrWhiteSpace(inputMachineId) && !string.IsNullOrWhiteSpace(inputFeatures))
                {
                    isValid = true;
                }
            }
            #endregion

            if (!isValid)
            {
                var error = string.Join(", ", errors);
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input:" + error);
                UsageLogHelper.AddUsageLogEntry("LicenseFeatureRetainCheckinReturn", "Invalid request", false, 2, null, error);
                return response;
            }


            //if we were given id, use that to lookup
            UserLicenseFeatureCheckout checkout = null;
            // Same ownership rule as in RetainCheckout: a checkout found by id but owned by
            // another user is treated as not found.
            if (inputId != null)
            {
                checkout = Global.FlexLicManager.CheckoutManager.GetCheckoutInfo(inputId);
                if (checkout != null && checkout.UserId != userId)
                {
                    checkout = null;
                }
            }
            else if (userId != null)
            {
                checkout = Global.FlexLicManager.CheckoutManager.GetCheckoutInfo(userId, inputFeatures, inputMachineId);
            }

            //we either don't have that checkout => error, or it is not a retained checkout => error
            if (checkout == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                response.Content = new StringContent("Checkout not found, can't retain.");
                return response;
            }
            // Returning a checkout that was never retained is not an error. Nothing changes, and a
            // 202 explains that no action was taken.
            if (!Global.FlexLicManager.CheckoutManager.IsRetainedCheckout(checkout))
            {
                response = new HttpResponseMessage(HttpStatusCode.Accepted);
                response.Content = new StringContent("Checkout was not retained, no action taken");
                return response;
            }

            //try to return it
            string removeResult = null;
            var retainedCheckout = (UserLicenseFeatureRetainedCheckout)checkout;
            // RetainCheckoutReturn yields the checkout the client should now hold, or null with
            // removeResult filled when the manager refuses. A non-null result is turned into
            // license bytes the same way as in checkout.
            UserLicenseFeatureCheckout returnedCheckout = Global.FlexLicManager.CheckoutManager.RetainCheckoutReturn(retainedCheckout, inputKey, ref removeResult);
            if (returnedCheckout != null)
            {
                byte[] licenseBytes = Global.FlexLicManager.CheckoutManager.CreateLicenseBytes(returnedCheckout);

                response = new HttpResponseMessage(HttpStatusCode.OK);
                //set the content to the license file bytes
                response.Content = new ByteArrayContent(licenseBytes);
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.Accepted);
                response.Content = new StringContent(removeResult, Encoding.UTF8);
            }

            response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate"); // HTTP 1.1.
            return response;
        }
    }
}
