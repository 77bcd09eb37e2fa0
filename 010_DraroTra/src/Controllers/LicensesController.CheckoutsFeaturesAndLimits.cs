/*
 * Serves read-only Web API endpoints that report user-based licensing data: current checkouts,
 * licensable features and per-user device limits, each either for every user or for the signed-in
 * caller. Every action runs the same sequence: guard checks (a role or sign-in check where
 * present, then startup finished and user-based licensing enabled), choice of an output media
 * type, filling a DataTable with fixed columns, and handing that table to one WebApiHelper
 * serializer. Checkout data comes from Global.FlexLicManager.CheckoutManager, the feature list
 * from Global.FlexLicManager.CmlLicenseFeatures, and limits and user names from
 * ApplicationDbContext. The two all-users list actions that show names collect distinct user ids
 * first and resolve the names in a second pass, with one query per id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing.UserBased;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
        // * /License/AllCheckouts/{Type}: Return checkouts show system information about whatever checkouts exist for
        // all users

        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("AllCheckouts/{dataType='json'?}")]
        public HttpResponseMessage AllGetCheckedOutFeatures(HttpRequestMessage request, string dataType)
        {
            // One variable carries both an early guard response and the final serialized response.
            HttpResponseMessage response = null;
            // The action answers 503 with a plain-text body until the CheckFlexLmLicenses startup
            // step has completed, and none of the steps below run before then.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }
            // A 501 is returned when the licence manager is not in user-based mode, because the
            // checkout, feature and limit data read below belongs to that mode.
            if (!Global.FlexLicManager.UserBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("User based licensing is not implemented.");
                return response;
            }
            // Here the role gate runs after the startup and licensing checks, so a caller without
            // the LicenceCutter role can still receive the 503 or 501 answers. A non-null result
            // from the helper ends the request and is returned unchanged.
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null)
            {
                return response;
            }
            // XML is the fallback. Any Accept entry whose media type is exactly application/json
            // switches to JSON. MediaType excludes parameters and quality values are not compared,
            // so "application/xml, application/json;q=0.1" still yields JSON.
            string outputFormat = "application/xml";
            if ((request.Headers.Accept != null)
                && (request.Headers.Accept.Where(a => (a.MediaType == "application/json")).Any()))
            {
                outputFormat = "application/json";
            }
            // The route segment overrides the Accept choice and is compared after lowercasing.
            // Example: with Accept application/json and dataType "CSV", the value becomes "csv"
            // and the result is text/csv. A dataType of "pdf" reaches the default branch and keeps
            // JSON.
            if (dataType != null)
            {
                switch (dataType.ToLower())
                {
                    case "xlsx":
                        outputFormat = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                    case "csv":
                        outputFormat = "text/csv";
                        break;
                    case "json":
                        outputFormat = "application/json";
                        break;
                    case "xml":
                        outputFormat = "application/xml";
                        break;
                    default:
                        break;
                }
            }
            // The table name and the column set shape the serialized output. A column never
            // assigned in a row holds DBNull, for example LastHeartbeat when no heartbeat is
            // known, or RetainedCheckoutExpiry for an ordinary checkout.
            DataTable holder = new DataTable("ArrayOfCheckout");
            holder.Columns.Add("CheckoutId", typeof(string));
            holder.Columns.Add("UserId", typeof(string));
            holder.Columns.Add("UserName", typeof(string));
            holder.Columns.Add("MachineId", typeof(string));
            holder.Columns.Add("Feature", typeof(string));
            holder.Columns.Add("DateTime", typeof(DateTime));
            holder.Columns.Add("LastHeartbeat", typeof(DateTime));
            holder.Columns.Add("IsRetainedCheckout", typeof(bool));
            holder.Columns.Add("RetainedCheckoutExpiry", typeof(DateTime));
            // Holds the distinct user ids seen in the checkouts. Values start as null and are
            // filled in by the database pass, so each id is queried once. For example, six
            // checkouts by two users cost two queries.
            Dictionary<string, string> matchUserIdWithName = new Dictionary<string, string>();
            foreach (UserLicenseFeatureCheckout data in Global.FlexLicManager.CheckoutManager.ShowCheckedoutFeatures())
            {
                DataRow row = holder.Rows.Add();
                row["CheckoutId"] = data.Id;
                row["UserId"] = data.UserId;
                row["MachineId"] = data.MachineId;
                row["Feature"] = data.Feature;
                row["DateTime"] = data.DateTime;
                // GetLastHeartbeat is called once for the null test and again for the stored
                // value. A null result leaves the column as DBNull.
                if (Global.FlexLicManager.CheckoutManager.GetLastHeartbeat(data.Id) != null)
                {
                    row["LastHeartbeat"] = Global.FlexLicManager.CheckoutManager.GetLastHeartbeat(data.Id);
                }
                // Null user ids are never added, because Dictionary rejects null keys. The
                // ContainsKey test keeps Add from throwing on an id that repeats across checkouts.
                if ((data.UserId != null) && (!matchUserIdWithName.ContainsKey(data.UserId)))
                {
                    matchUserIdWithName.Add(data.UserId, null);
                }
                // The cast depends on IsRetainedCheckout returning true only for
                // UserLicenseFeatureRetainedCheckout instances, because any other type would throw
                // InvalidCastException. Only retained rows get an expiry value.
                if (Global.FlexLicManager.CheckoutManager.IsRetainedCheckout(data))
                {
                    UserLicenseFeatureRetainedCheckout rdata = (UserLicenseFeatureRetainedCheckout)data;
                    row["IsRetainedCheckout"] = true;
                    row["RetainedCheckoutExpiry"] = rdata.Expiry;
                }
                else
                {
                    row["IsRetainedCheckout"] = false;
                }
            }
            // Get all the user names for the userIds
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // The loop runs over a copied key array so that it can assign into the same
                // dictionary. Assigning values while enumerating the live Keys collection
                // invalidates that enumerator on .NET Framework.
                foreach (string userId in matchUserIdWithName.Keys.ToArray())
                {
                    // FirstOrDefault yields null when no user has this id, so the stored name
                    // stays null for that id.
                    string userName = (from a in context.Users where a.Id == userId select a.UserName).FirstOrDefault();
                    matchUserIdWithName[userId] = userName;
                }
            }
            // Now populate the UserName column
            foreach (DataRow row in holder.Rows)
            {
                // The "as string" cast turns a DBNull cell into null, and that is how checkouts
                // without a user id are recognised.
                string userId = (row["UserId"] as string);
                if (userId != null)
                {
                    // An id whose lookup found no user leaves UserName as DBNull. Only a null user
                    // id receives the "(Anonymous)" label.
                    if (matchUserIdWithName[userId] != null)
                    {
                        row["UserName"] = matchUserIdWithName[userId];
                    }
                }
                else
                {
                    row["UserName"] = "(Anonymous)";
                }
                // Sets the row state to Unchanged after the edits, so the table leaves this method
                // with no pending changes.
                row.AcceptChanges();
            }
            // The default label shares the XML branch, so any outputFormat not listed here is
            // serialized as XML.
            switch (outputFormat)
            {
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(holder, false);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(holder);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(holder);
                    break;
                case "application/xml":
                default:
                    response = WebApiHelper.DataTableToXmlResponse(holder, "Checkout", true, false);
                    break;
            }
            return response;
        }



        // /License/UserCheckouts/{Type} - return checkouts show the limit/maximums for users and the checkout that user is
        // allowed to do.  Only returns checkouts for the user.
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("UserCheckouts/{dataType='json'?}")]
        public HttpResponseMessage UserGetCheckedOutFeatures(HttpRequestMessage request, string dataType)
        {
            // Here the sign-in check comes first, before the startup and licensing checks, so a
            // response from the helper is returned even while the server is still starting.
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response;
            }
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
            // Format selection is the same as for the all-users checkout list: the Accept header
            // gives JSON or XML, and a recognised route segment overrides it.
            string outputFormat = "application/xml";
            if ((request.Headers.Accept != null)
                && (request.Headers.Accept.Where(a => (a.MediaType == "application/json")).Any()))
            {
                outputFormat = "application/json";
            }
            if (dataType != null)
            {
                switch (dataType.ToLower())
                {
                    case "xlsx":
                        outputFormat = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                    case "csv":
                        outputFormat = "text/csv";
                        break;
                    case "json":
                        outputFormat = "application/json";
                        break;
                    case "xml":
                        outputFormat = "application/xml";
                        break;
                    default:
                        break;
                }
            }
            // The name is taken from the current identity rather than from a database lookup, so
            // no ApplicationDbContext is opened in this action. A null id is labelled
            // "(Anonymous)".
            string userId = User.Identity.GetUserId();
            string userName = null;
            if (userId != null)
            {
                userName = User.Identity.GetUserName();
            }
            else
            {
                userName = "(Anonymous)";
            }
            // This table has no LastHeartbeat column, unlike the all-users checkout list, so the
            // two outputs differ in shape.
            DataTable holder = new DataTable("ArrayOfCheckout");
            holder.Columns.Add("CheckoutId", typeof(string));
            holder.Columns.Add("UserId", typeof(string));
            holder.Columns.Add("UserName", typeof(string));
            holder.Columns.Add("MachineId", typeof(string));
            holder.Columns.Add("Feature", typeof(string));
            holder.Columns.Add("DateTime", typeof(DateTime));
            holder.Columns.Add("IsRetainedCheckout", typeof(bool));
            holder.Columns.Add("RetainedCheckoutExpiry", typeof(DateTime));
            foreach (UserLicenseFeatureCheckout data in Global.FlexLicManager.CheckoutManager.ShowCheckedoutFeatures())
            {
                // The C# string comparison is ordinal and handles null: when userId is null, only
                // checkouts whose UserId is also null pass the filter.
                if (data.UserId != userId)
                {
                    continue;
                }
                DataRow row = holder.Rows.Add();
                row["CheckoutId"] = data.Id;
                // UserId and UserName come from the caller, and after the filter above they match
                // data.UserId.
                row["UserId"] = userId;
                row["UserName"] = userName;
                row["MachineId"] = data.MachineId;
                row["Feature"] = data.Feature;
                row["DateTime"] = data.DateTime;
                // The cast follows the same rule as in the all-users list. It depends on
                // IsRetainedCheckout being true only for the retained-checkout subtype.
                if (Global.FlexLicManager.CheckoutManager.IsRetainedCheckout(data))
                {
                    UserLicenseFeatureRetainedCheckout rdata = (UserLicenseFeatureRetainedCheckout)data;
                    row["IsRetainedCheckout"] = true;
                    row["RetainedCheckoutExpiry"] = rdata.Expiry;
                }
                else
                {
                    row["IsRetainedCheckout"] = false;
                }
            }
            // Serialization is the same as for the all-users checkout list, with XML as the
            // default.
            switch (outputFormat)
            {
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(holder, false);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(holder);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(holder);
                    break;
                case "application/xml":
                default:
                    response = WebApiHelper.DataTableToXmlResponse(holder, "Checkout", true, false);
                    break;
            }
            return response;
        }



        /// <summary>
        /// Lists every feature in CmlLicenseFeatures with its Id, Name and Description for holders
        /// of the LicenceCutter role. There is no per-user filtering, and the action does not touch
        /// the database.
        /// </summary>
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("AllUserFeatures")]
        public HttpResponseMessage GetFeatures(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // In this action the role gate runs before the startup check, unlike the AllCheckouts
            // action.
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null)
            {
                return response;
            }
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
            // The Accept header is the only input that picks the format here. Without an
            // application/json entry the result is XML.
            string outputFormat = "application/xml";
            if ((request.Headers.Accept != null)
                && (request.Headers.Accept.Where(a => (a.MediaType == "application/json")).Any()))
            {
                outputFormat = "application/json";
            }
            DataTable holder = new DataTable("ArrayOfFeature");
            holder.Columns.Add("Id", typeof(string));
            holder.Columns.Add("Name", typeof(string));
            holder.Columns.Add("Description", typeof(string));
            // Every feature is listed, including those whose Limit is 0, which the UserFeatures
            // action leaves out.
            foreach (LicensableFeatureInfo lfi in Global.FlexLicManager.CmlLicenseFeatures)
            {
                DataRow row = holder.Rows.Add();
                row["Id"] = lfi.Id;
                row["Name"] = lfi.Name;
                row["Description"] = lfi.Description;
            }
            switch (outputFormat)
            {
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(holder, false);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(holder);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(holder);
                    break;
                case "application/xml":
                default:
                    // The XML call passes "Feature" here, where the checkout actions pass
                    // "Checkout".
                    response = WebApiHelper.DataTableToXmlResponse(holder, "Feature", true, false);
                    break;
            }
            return response;
        }



        // /License/UserFeatures returns features that can be accessed by the current user
        // based on which features are available, and if there are user based limits on the features the users can get
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("UserFeatures")]
        public HttpResponseMessage GetFeaturesUserCanGet(HttpRequestMessage request)
        {
            // No role or sign-in check runs in this action, so userId can be null when it reaches
            // the limit lookup below.
            HttpResponseMessage response = null;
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
            string outputFormat = "application/xml";
            if ((request.Headers.Accept != null)
                && (request.Headers.Accept.Where(a => (a.MediaType == "application/json")).Any()))
            {
                outputFormat = "application/json";
            }
            // The caller's id is used only as the key for looking up per-user limits.
            string userId = User.Identity.GetUserId();
            if (userId != null)
            {
                User.Identity.GetUserName();
            }
            DataTable holder = new DataTable("ArrayOfFeature");
            holder.Columns.Add("Id", typeof(string));
            holder.Columns.Add("Name", typeof(string));
            holder.Columns.Add("Description", typeof(string));
            // A feature is returned when its overall Limit is non-zero and the caller has either
            // no limit row for it or a row whose MaxDevices is not zero. Example: Limit 5 with no
            // row is included; Limit 5 with MaxDevices 0 is skipped; Limit 5 with MaxDevices 3 is
            // included, and the 3 is not reported.
            foreach (LicensableFeatureInfo lfi in Global.FlexLicManager.CmlLicenseFeatures)
            {
                if (lfi.Limit == 0)
                {
                    // No Limit also means no checkouts, so we skip adding anything, this feature
                    continue;
                }
                bool hasLimit = false;
                int maxDevices = 0;
                // A new context is opened and disposed for each feature that passes the Limit
                // check, so the number of database queries grows with the number of features.
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    // FirstOrDefault takes one row if several match the same user and feature.
                    // Only whether a row exists and its MaxDevices value are used.
                    UserLicenseFeatureLimit uLimit = (from a in context.UserLicenseFeatureLimits where (a.UserId == userId) && (a.Feature == lfi.Id) select a).FirstOrDefault();
                    if (uLimit != null)
                    {
                        hasLimit = true;
                        maxDevices = uLimit.MaxDevices;
                    }
                }
                // A missing row means the caller has no per-user restriction. The hasLimit flag
                // separates that case from a stored MaxDevices of 0, which both leave maxDevices
                // at 0.
                if ((hasLimit) && (maxDevices == 0))
                {
                    // Found a limit, but limit is 0, so we skip this feature
                    continue;
                }
                DataRow row = holder.Rows.Add();
                row["Id"] = lfi.Id;
                row["Name"] = lfi.Name;
                row["Description"] = lfi.Description;
            }
            switch (outputFormat)
            {
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(holder, false);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(holder);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(holder);
                    break;
                case "application/xml":
                default:
                    response = WebApiHelper.DataTableToXmlResponse(holder, "Feature", true, false);
                    break;
            }
            return response;
        }



        /// <summary>
        /// Lists every UserLicenseFeatureLimit row for holders of the LicenceCutter role, with each
        /// user's name added from the Users table.
        /// </summary>
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("AllUserFeatureLimits")]
        public HttpResponseMessage GetAllFeatureLimits(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null)
            {
                return response;
            }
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
            string outputFormat = "application/xml";
            if ((request.Headers.Accept != null)
                && (request.Headers.Accept.Where(a => (a.MediaType == "application/json")).Any()))
            {
                outputFormat = "application/json";
            }
            DataTable holder = new DataTable("ArrayOfUserFeatureLimit");
            holder.Columns.Add("Id", typeof(string));
            holder.Columns.Add("UserId", typeof(string));
            holder.Columns.Add("UserName", typeof(string));
            holder.Columns.Add("Feature", typeof(string));
            holder.Columns.Add("MaxDevices", typeof(int));
            // Uses the same two-pass pattern as AllCheckouts: distinct non-null user ids are
            // collected while the rows are built, then each id is resolved once.
            Dictionary<string, string> UserIdTranslator = new Dictionary<string, string>();
            // The limit rows are read inside this context. The name lookups open a second context
            // only after this one has been disposed.
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                foreach (UserLicenseFeatureLimit limit in context.UserLicenseFeatureLimits)
                {
                    DataRow row = holder.Rows.Add();
                    row["Id"] = limit.Id;
                    row["UserId"] = limit.UserId;
                    row["Feature"] = limit.Feature;
                    row["MaxDevices"] = limit.MaxDevices;
                    // Null user ids are kept out because Dictionary rejects null keys, and
                    // ContainsKey prevents a duplicate Add for a user who has several limits.
                    if ((limit.UserId != null) && (!UserIdTranslator.ContainsKey(limit.UserId)))
                    {
                        UserIdTranslator.Add(limit.UserId, null);
                    }
                }
            }
            // Translate the UserIds to userNames
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // The loop iterates a copied key array so that the values can be written back into
                // the same dictionary during the loop.
                foreach (string userId in UserIdTranslator.Keys.ToArray())
                {
                    // FirstOrDefault gives null when no user has the id, so that id maps to null.
                    string userName = (from a in context.Users where a.Id == userId select a.UserName).FirstOrDefault();
                    UserIdTranslator[userId] = userName;
                }
            }
            // Now populate the UserName column
            foreach (DataRow row in holder.Rows)
            {
                string userId = (row["UserId"] as string);
                if (userId != null)
                {
                    // An unresolved id gets an explicit DBNull, which stores the same value as
                    // leaving the column unset. The object cast lets the ?? operator combine a
                    // string with DBNull.Value.
                    row["UserName"] = (object)UserIdTranslator[userId] ?? DBNull.Value;
                }
                else
                {
                    // A limit row with no user id is shown as "(Anonymous)".
                    row["UserName"] = "(Anonymous)";
                }
                // Marks the row Unchanged, so the table is returned with no pending edits.
                row.AcceptChanges();
            }

            // Write out the result
            switch (outputFormat)
            {
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(holder, false);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(holder);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(holder);
                    break;
                case "application/xml":
                default:
                    // XML is also the fallback for any format not matched above. Here
                    // "UserFeatureLimit" is passed to the XML writer.
                    response = WebApiHelper.DataTableToXmlResponse(holder, "UserFeatureLimit", true, false);
                    break;
            }
            return response;
        }



        // /License/UserFeatureLimits returns the feature limits that the current user has
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("UserFeatureLimits")]
        public HttpResponseMessage GetUserFeatureLimits(HttpRequestMessage request)
        {
            // Like UserFeatures, this action has no sign-in check, so an anonymous caller reaches
            // the query with a null userId and the name "(Anonymous)".
            HttpResponseMessage response = null;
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
            string outputFormat = "application/xml";
            if ((request.Headers.Accept != null)
                && (request.Headers.Accept.Where(a => (a.MediaType == "application/json")).Any()))
            {
                outputFormat = "application/json";
            }
            // The id and name come from the current identity and are used for filtering and for
            // filling every row.
            string userId = User.Identity.GetUserId();
            string userName = null;
            if (userId != null)
            {
                userName = User.Identity.GetUserName();
            }
            else
            {
                userName = "(Anonymous)";
            }
            DataTable holder = new DataTable("ArrayOfUserFeatureLimit");
            holder.Columns.Add("Id", typeof(string));
            holder.Columns.Add("UserId", typeof(string));
            holder.Columns.Add("UserName", typeof(string));
            holder.Columns.Add("Feature", typeof(string));
            holder.Columns.Add("MaxDevices", typeof(int));
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Entity Framework translates the Where filter into the query, so only the
                // caller's limit rows are read, rather than the whole table as in
                // AllUserFeatureLimits.
                foreach (UserLicenseFeatureLimit limit in context.UserLicenseFeatureLimits.Where(a => a.UserId == userId))
                {
                    DataRow row = holder.Rows.Add();
                    row["Id"] = limit.Id;
                    // UserId and UserName on every row come from the caller, not from
                    // limit.UserId.
                    row["UserId"] = userId;
                    row["UserName"] = userName;
                    row["Feature"] = limit.Feature;
                    row["MaxDevices"] = limit.MaxDevices;
                }
            }
            // Serialization follows the other actions: JSON when the Accept header asked for it,
            // otherwise XML.
            switch (outputFormat)
            {
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(holder, false);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(holder);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(holder);
                    break;
                case "application/xml":
                default:
                    response = WebApiHelper.DataTableToXmlResponse(holder, "UserFeatureLimit", true, false);
                    break;
            }
            return response;
        }

    }
}
