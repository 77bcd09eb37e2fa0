/*
 * Serves the HTTP endpoints for template files and their instances: deleting template files
 * (database row plus the folder on disk), listing instances with bootstrap-table paging, sorting
 * and filtering, creating an instance from a template, and editing an instance. Every handler
 * except the listing reads its body as form data, multipart data or JSON into one
 * NameValueCollection, then pulls named fields from it. The listing, create and update handlers
 * first require the Checklists license, then a signed-in user. Each write opens its own
 * ApplicationDbContext, saves, and records the outcome through UsageLogHelper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.Logic;
using System.Data.Entity;

namespace DraroTra.Controllers
{
    /// <summary>
    /// For handling Multi-User Session data, including Template Files.
    /// </summary>
    public partial class MultiUserSessionController : ApiController
    {
        /// <summary>
        /// Deletes the provided Template Files.
        /// </summary>
        /// <param name="request"></param>
        /// <remarks>
        /// DELETE /MultiUserSessions/Templates
        /// DELETE /MultiUserSession/Templates
        /// </remarks>
        /// <returns>Zero length success message, or fail message</returns>
        [HttpDelete]
        [Route("Templates")]
        [Route("~/MultiUserSession/Templates")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage DeleteTemplate(HttpRequestMessage request)
        {
            // The sign-in check runs before the content check, so an anonymous caller gets the
            // anonymous-user response even when the body is also empty.
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectAnonymousUsers(base.User);
            if (response != null) return response;

            // Check whether null content was sent
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            string uid = User.Identity.GetUserId();

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            // A request without a Content-Type header yields an empty media type, so only the form
            // and multipart checks can match it.
            string mediaType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";
            // Stays null when the body is neither form data, multipart nor exactly
            // "application/json"; GetValuesFromNvc then gets null.
            NameValueCollection qval = null;
            if (request.Content.IsFormData())
            {
                qval = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                qval = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                qval = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Several "Id" fields may be sent, and each one is handled on its own in the loop
            // below.
            var Ids = WebApiHelper.GetValuesFromNvc(qval, "Id");
            string serverDataDir = ConfigurationManager.AppSettings["DataDir"];
            string serverInstDir = Path.Combine(serverDataDir, "MultiUserSessionData");
            string templateDir = Path.Combine(serverInstDir, "Templates");

            // Counts removed database records, whether or not a folder existed or its deletion
            // succeeded.
            int numDelete = 0;
            using (var dbc = new ApplicationDbContext())
            {
                foreach (var id in Ids)
                {
                    // Ids with no matching record are skipped without error and are not counted.
                    var f = dbc.TemplateFiles.Where(a => a.Id == id).FirstOrDefault();
                    if (f != null)
                    {
                        // Admin and ProgramManager may delete any template, and other users only
                        // their own, with the author id compared case-insensitively. Ids the
                        // caller may not delete are skipped silently, with no Forbidden response.
                        if (User.IsInRole("Admin") || User.IsInRole("ProgramManager") || String.Compare(f.AuthorUserId, uid, true) == 0)
                        {
                            dbc.TemplateFiles.Remove(f);
                            // Saved per template and before the folder is touched, so a failed
                            // folder deletion leaves the record already gone while its files
                            // remain.
                            dbc.SaveChanges();

                            // The template is kept in a folder named by its id, under
                            // DataDir\MultiUserSessionData\Templates.
                            string fn = Path.Combine(templateDir, id);
                            if (Directory.Exists(fn))
                            {
                                try
                                {
                                    // Recursive delete; any exception is swallowed and only logged
                                    // as "DeleteFail", so the loop continues with the next id.
                                    Directory.Delete(fn, true);
                                }
                                catch
                                {
                                    UsageLogHelper.AddUsageLogEntry("TemplateFile", "DeleteFail", true, 1, uid, string.Format("Couldn't delete file {0}.", fn));
                                }
                            }
                            // Example: ids A, B and C, where B is unknown and C belongs to someone
                            // else, sent by a non-admin: only A is removed, numDelete ends at 1
                            // and the log reads "deleted 1".
                            ++numDelete;
                        }
                    }
                }
            }
            string message = string.Format("User {0} deleted {1} TemplateFile.", uid, numDelete);
            // Logged once per request, even when numDelete is 0.
            UsageLogHelper.AddUsageLogEntry("TemplateFile", "Delete", true, 1, uid, message);

            // Return some response
            string jsondata = "Ok";
            // Always 200 with "Ok", even when nothing was deleted, so callers cannot learn from
            // the response which ids were removed.
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(jsondata, Encoding.UTF8);
            return response;
        }

        /// <summary>
        /// Retrieves a list of template instances.
        /// </summary>
        /// <param name="request">The request containing the type of metadata to return (e.g., XML or JSON).</param>
        /// <remarks>
        /// GET /MultiUserSession/TemplateInstances
        /// GET /MultiUserSession/TemplateInstances?DataType=[Checklist|Vertex]
        /// </remarks>
        /// <returns>The web services response containing the XML-formatted or JSON-formatted template instance data.</returns>
        [HttpGet]
        [Route("TemplateInstances")]
        [Route("~/MultiUserSession/TemplateInstances")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetTemplateInstanceListing(HttpRequestMessage request)
        {
            // Make sure the Checklists license feature is supported
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                // The license check runs before authentication, so without the feature even
                // anonymous callers get 501 Not Implemented.
                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string jsondata = "Checklists are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(jsondata, Encoding.UTF8);
                return response;
            }

            HttpResponseMessage errmsg = null;
            errmsg = WebApiHelper.RedirectAnonymousUsers(base.User);
            if (errmsg != null) return errmsg;

            // XML vs JSON content negotiation
            var contentType = "application/xml";
            // XML is the default; JSON is chosen only when an Accept entry is exactly
            // "application/json", regardless of its quality value or position.
            var accept = request.Headers.Accept;
            if (accept != null)
            {
                var jsonAccept = accept.Where(a => a.MediaType == "application/json").Any();
                if (jsonAccept) contentType = "application/json";
            }

            string uid = User.Identity.GetUserId();
            string user = User.Identity.GetUserName();


            // parse request query values

            // parse bootstrap-table query values
            int offset = -1;            // List(offset)
            int limit = -1;             // List(offset+limit-1)
            string sort = "ModifiedDate"; // defaults to modifieddate // bootstrap-table requires camel-case column names, but the filters require correct casing
            string order = "desc";      // descending order
            string search = null;
            Dictionary<string, object> filter = null;

            // The parser may overwrite any of these by ref, including with blank values, which the
            // two lines below turn back into the defaults.
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sort, ref order, ref search, ref filter);

            if (string.IsNullOrWhiteSpace(sort)) sort = "ModifiedDate"; // defaults to modifieddate // bootstrap-table requires camel-case column names, but the filters require correct casing
            if (string.IsNullOrWhiteSpace(order)) order = "desc";      // descending order

            // parse additional filter query values
            //   DataType=Checklist|Vertex (defaults to both)
            //   HasFile=True|False (defaults to False)
            //   SessionName=l5ng8m8p.tvz (defaults to null)
            //   TemplateName (defaults to null)

            var q = request.GetQueryNameValuePairs().ToArray();
            // Query keys are matched case-insensitively, and only the first occurrence of a
            // repeated key is used.
            var type = q.Where(a => String.Compare(a.Key, "DataType", true) == 0).Select(a => a.Value).FirstOrDefault();

            var hasFileOnly = false;
            // Absent or unparseable values give false: "HasFile=true" gives true, "HasFile=yes"
            // gives false, and no HasFile key gives the default false from FirstOrDefault. The out
            // write inside the lambda is replaced by the outer assignment.
            hasFileOnly = q.Where(a => String.Compare(a.Key, "HasFile", true) == 0).Select(a => Boolean.TryParse(a.Value, out hasFileOnly) ? hasFileOnly : false).FirstOrDefault();
            var sessionName = q.Where(a => String.Compare(a.Key, "SessionName", true) == 0).Select(a => a.Value).FirstOrDefault();
            var templateName = q.Where(a => String.Compare(a.Key, "TemplateName", true) == 0).Select(a => a.Value).FirstOrDefault();

            // Blank DataType or SessionName become null, which the query treats as no filter (both
            // types, any session).
            if (String.IsNullOrWhiteSpace(type))
                type = null;
            if (String.IsNullOrWhiteSpace(sessionName))
                sessionName = null;

            // Create default datatable

            var dr = new VRData(Encoding.UTF8);
            // Filled by reference during the query and later passed to the JSON and XML writers as
            // the total row count.
            int totalRows = 0;
            DataTable dt =
                dr.GetTemplateInstanceListDataTable(offset, limit, sort, order, search, filter,
                                                    type, hasFileOnly, sessionName, templateName, ref totalRows);

            // check the 'crc_only' parameter, to see if we should return a CRC-string of the results instead of the regular result
            string crc_only = q.Where(a => String.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();

            var isCrcOnly = false;
            // A missing parameter is treated as "false", so the normal listing is returned.
            if (crc_only == null) crc_only = "false";

            // Only a value that bool.TryParse reads as true, such as "true" or "True", selects the
            // hash; "1" does not.
            if (Boolean.TryParse(crc_only, out isCrcOnly) && isCrcOnly)
            {
                // instead, return a SHA1 hex string of the dataset
                return WebApiHelper.DataTableToSha1StringResponse(dt);
            }

            // contentType is always one of two exact strings set above, so Contains acts as an
            // equality test here.
            if (contentType.Contains("application/json"))
            {
                // Paging metadata is written only when both offset and limit were supplied; a
                // limit without an offset gives an unpaged response.
                bool usePaging = offset != -1 && limit != -1;
                return WebApiHelper.DataTableToJsonResponse(dt,
                                                            usePaging,
                                                            totalRows, true);
            }

            {
                bool usePaging = offset != -1 && limit != -1;
                // Fallback for every non-JSON request; each row is written as a "TemplateInstance"
                // element.
                return WebApiHelper.DataTableToXmlResponse(dt,
                                                           "TemplateInstance", true,
                                                           usePaging,
                                                           totalRows);
            }
        }

        /// <summary>
        /// Creates a new template instance.
        /// </summary>
        /// <param name="request">The request containing the parameters to create the instance with.</param>
        /// <param name="templateId">Template ID.</param>
        /// <remarks>
        /// POST /MultiUserSession/NewTemplateInstance/{templateId}
        /// </remarks>
        /// <returns>The web services response containing the new template instance ID.</returns>
        [HttpPost]
        [Route("NewTemplateInstance/{templateId}")]
        [Route("~/MultiUserSession/NewTemplateInstance/{templateId}")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage CreateTemplateInstance(HttpRequestMessage request, string templateId)
        {
            // Make sure the Checklists license feature is supported
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                // Same license gate as the listing: 501 is returned before any authentication or
                // content check.
                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string jsondata = "Checklists are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(jsondata, Encoding.UTF8);
                return response;
            }

            HttpResponseMessage responseval = null;
            responseval = WebApiHelper.RedirectAnonymousUsers(base.User);
            if (responseval != null) return responseval;

            // Check whether null content was sent
            responseval = WebApiHelper.RedirectNullContent(request);
            if (responseval != null) return responseval;

            string uid = User.Identity.GetUserId();

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";
            NameValueCollection qval = null;
            if (request.Content.IsFormData())
            {
                qval = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                qval = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                qval = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Only the first value of each field is used; a missing Name or Description stays null
            // and is stored as null.
            string instanceName = WebApiHelper.GetValuesFromNvc(qval, "Name").FirstOrDefault();
            string instanceDesc = WebApiHelper.GetValuesFromNvc(qval, "Description").FirstOrDefault();
            string sessionName = WebApiHelper.GetValuesFromNvc(qval, "SessionName").FirstOrDefault();
            // A blank SessionName is stored as null rather than as an empty string.
            if (String.IsNullOrWhiteSpace(sessionName))
                sessionName = null;

            using (var dbc = new ApplicationDbContext())
            {
                // check the templateId
                TemplateFile tf = dbc.TemplateFiles.Where(a => a.Id == templateId).FirstOrDefault();
                // Any signed-in user may create an instance of any existing template; only the
                // template's existence is checked, with 404 when the id is unknown.
                if (tf == null)
                {
                    responseval = new HttpResponseMessage(HttpStatusCode.NotFound);
                    responseval.Content = new StringContent("Template not found");
                    return responseval;
                }

                // generate the new TemplateInstance ID
                string instanceId = Guid.NewGuid().ToString();
                string userId = User.Identity.GetUserId();
                string userName = User.Identity.GetUserName();
                // Local server time, used for both CreatedDate and ModifiedDate, so a new instance
                // has equal timestamps.
                DateTime now = DateTime.Now;
                // Type is copied from the template file, so it follows the template's type, not a
                // value sent by the client.
                TemplateInstance ti = new TemplateInstance()
                {
                    Id = instanceId,
                    TemplateId = templateId,
                    Name = instanceName,
                    Description = instanceDesc,
                    Type = tf.Type,
                    AuthorName = userName,
                    AuthorUserId = userId,
                    CreatedDate = now,
                    ModifiedDate = now,
                    SessionName = sessionName
                };

                dbc.TemplateInstances.Add(ti);
                // The instance is saved before the usage log entry is written; a save failure
                // throws before anything is logged.
                dbc.SaveChanges();

                string message = string.Format("Created instance of '{0}' template '{1}' ({2})", tf.Type, tf.Name, tf.Id);
                UsageLogHelper.AddUsageLogEntry("Templates", "NewInstance", true, 1, uid, message);

                // Respond status OK
                responseval = new HttpResponseMessage(HttpStatusCode.OK);
                // The body is only the new GUID as plain text, which the client needs for later
                // updates via the PUT route.
                responseval.Content = new StringContent(instanceId);
                return responseval;
            }
        }

        /// <summary>
        /// Updates an existing template instance.
        /// </summary>
        /// <param name="request">The request containing the parameters to update the instance with.</param>
        /// <param name="templateInstanceId">Template instance ID.</param>
        /// <remarks>
        /// PUT /MultiUserSession/TemplateInstances/{templateInstanceId}
        /// </remarks>
        /// <returns>The web services response containing the updated template instance ID.</returns>
        [HttpPut]
        [Route("TemplateInstances/{templateInstanceId}")]
        [Route("~/MultiUserSession/TemplateInstances/{templateInstanceId}")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage UpdateTemplateInstance(HttpRequestMessage request, string templateInstanceId)
        {
            // Make sure the Checklists license feature is supported
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                // Same license gate as the listing and create handlers.
                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string jsondata = "Checklists are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(jsondata, Encoding.UTF8);
                return response;
            }

            HttpResponseMessage responseval = null;
            responseval = WebApiHelper.RedirectAnonymousUsers(base.User);
            if (responseval != null) return responseval;

            // Check whether null content was sent
            responseval = WebApiHelper.RedirectNullContent(request);
            if (responseval != null) return responseval;

            string uid = User.Identity.GetUserId();

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";
            NameValueCollection qval = null;
            if (request.Content.IsFormData())
            {
                qval = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                qval = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                qval = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string instanceName = WebApiHelper.GetValuesFromNvc(qval, "Name").FirstOrDefault();
            string instanceDesc = WebApiHelper.GetValuesFromNvc(qval, "Description").FirstOrDefault();
            // A blank SessionName becomes null, and null means "leave unchanged" below, so this
            // endpoint cannot clear an instance's session.
            string sessionName = WebApiHelper.GetValuesFromNvc(qval, "SessionName").FirstOrDefault();
            if (String.IsNullOrWhiteSpace(sessionName))
                sessionName = null;

            // The template to switch to comes from the body field "TemplateId", not from the
            // route, which carries the instance id.
            string templateId = WebApiHelper.GetValuesFromNvc(qval, "TemplateId").FirstOrDefault();

            using (var dbc = new ApplicationDbContext())
            {
                // check the templateInstanceId
                TemplateInstance ti = dbc.TemplateInstances.Where(a => a.Id == templateInstanceId).FirstOrDefault();
                // Unknown instance ids give 404 before any permission check.
                if (ti == null)
                {
                    responseval = new HttpResponseMessage(HttpStatusCode.NotFound);
                    responseval.Content = new StringContent("Template Instance not found");
                    return responseval;
                }

                // Only administrators and template instance authors can update the template.
                if (!(User.IsInRole("Admin") || User.IsInRole("SubAdmin")) && ti.AuthorUserId != uid)
                {
                    // Only Admin, SubAdmin or the author may edit. The author id is compared
                    // case-sensitively here, unlike the case-insensitive compare in
                    // DeleteTemplate, and the role list also differs from that handler's.
                    string message = string.Format("User is not admin nor author of the template instance");
                    UsageLogHelper.AddUsageLogEntry("Templates", "EditInstanceFail", true, 1, uid, message);

                    // Denied edits are logged as "EditInstanceFail" and answered with 403
                    // Forbidden and the same message.
                    responseval = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    responseval.Content = new StringContent(message);
                    return responseval;
                }

                // Update TemplateInstance in database
                if (instanceName != null && instanceName != ti.Name)
                {
                    // Each field changes only when it was sent; null keeps the old value, while an
                    // empty Name or Description does overwrite it.
                    ti.Name = instanceName;
                }
                if (instanceDesc != null && instanceDesc != ti.Description)
                {
                    ti.Description = instanceDesc;
                }
                if (sessionName != null && sessionName != ti.SessionName)
                {
                    ti.SessionName = sessionName;
                }
                // A TemplateId that matches no template file is ignored silently, and the request
                // still returns 200.
                if (templateId != null && ti.TemplateId != templateId)
                {
                    // check that the new templateId exists
                    if (dbc.TemplateFiles.Where(a => a.Id == templateId).Any())
                    {
                        ti.TemplateId = templateId;
                    }
                }

                // ModifiedDate is bumped on every accepted request, even when no field actually
                // changed.
                ti.ModifiedDate = DateTime.Now;
                dbc.SaveChanges();

                // Logs the values after the update, so unchanged fields show their stored values,
                // not what was sent.
                string logMessage = string.Format("Id='{0}' Name='{1}' Description='{2}' SessionName='{3}'", ti.Id, ti.Name, ti.Description, ti.SessionName);
                UsageLogHelper.AddUsageLogEntry("Templates", "EditInstance", true, 1, uid, logMessage);

                // Respond status OK
                responseval = new HttpResponseMessage(HttpStatusCode.OK);
                // Echoes the instance id as plain text, the same id as in the route.
                responseval.Content = new StringContent(ti.Id);
                return responseval;
            }
        }
    }
}
