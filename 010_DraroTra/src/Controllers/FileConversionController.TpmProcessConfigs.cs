/*
 * Serves the admin web API for TPM processes and their configurations. It can delete processes,
 * and it can list, create, edit and delete configurations, all through ApplicationDbContext. Every
 * action first runs a WebApiHelper role check and returns that helper's response early if it is
 * non-null. The write actions also require a body, which they parse from form or JSON data into a
 * NameValueCollection before reading named fields. The read actions copy rows into a DataTable
 * with fixed columns and serialize it as JSON or XML according to the Accept header. Each action
 * opens its own context, and each committed change writes one usage log entry.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class FileConversionController : ApiController
    {
        #region TpmProcess

        /// <summary>
        /// Deletes every TPM process whose Id is posted, together with the rows that reference it,
        /// and is limited to Admin users. The body may repeat "Id" to delete several processes in
        /// one call.
        /// </summary>
        [HttpDelete]
        [Route("TpmProcesses")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteTpmProcess(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // A non-null response from the role check is returned unchanged, so the request ends
            // before the body is read.
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
            {
                return response;
            }

            // An empty body is handled the same way: if the helper returns a response, the action
            // stops there.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            MediaTypeHeaderValue contentTypeHeader = request.Content.Headers.ContentType;
            // MediaType holds only the type and excludes parameters, so "application/json;
            // charset=utf-8" still equals "application/json" in the test below.
            string contentType = contentTypeHeader != null && contentTypeHeader.MediaType != null ? contentTypeHeader.MediaType : "";

            NameValueCollection inputParams = null;

            // Form data is tested first, and JSON second. Any other content type leaves
            // inputParams null.
            if (request.Content.IsFormData())
            {
                inputParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                inputParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Every "Id" value is collected, not just the first.
            string[] tpmProcessIds = WebApiHelper.GetValuesFromNvc(inputParams, "Id");

            using (var context = new ApplicationDbContext())
            {
                // Each id is looked up on its own. An id that matches no process is skipped
                // without any error.
                foreach (string tpmProcessId in tpmProcessIds)
                {
                    var tp = context.TpmProcesses.Where(a => a.Id == tpmProcessId).FirstOrDefault();
                    if (tp != null)
                    {
                        // The required conversions and configurations that reference the process
                        // are removed before the process. All three removals are committed by the
                        // same SaveChanges call, so no child row is left pointing at a deleted Id.
                        TpmProcessRequiredConversion[] requiredConversions = context.TpmProcessRequiredConversions.Where(a => a.TpmProcessId == tp.Id).ToArray();
                        context.TpmProcessRequiredConversions.RemoveRange(requiredConversions);


                        TpmProcessConfiguration[] configurations = context.TpmProcessConfigurations.Where(a => a.TpmProcessId == tp.Id).ToArray();
                        context.TpmProcessConfigurations.RemoveRange(configurations);

                        // Finally remove the indicated TpmProcess
                        context.TpmProcesses.Remove(tp);

                        // SaveChanges runs once per process. If a later id fails, the processes
                        // deleted for earlier ids stay deleted.
                        context.SaveChanges();

                        // tp is still held in memory after deletion, so its Id and Name can still
                        // be read for the log text.
                        string msg = string.Format("TpmProcess Id: {0} Name: {1}", tp.Id, tp.Name);
                        // The log entry is written only after SaveChanges returns, once for each
                        // deleted process.
                        UsageLogHelper.AddUsageLogEntry("TPMSettings", "Delete", true, 1, User.Identity.GetUserId(), msg);
                    }
                }
            }

            // The action returns 200 "ok" whatever number of ids matched, including none.
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("ok", Encoding.UTF8);

            return response;
        }
        #endregion


        #region TpmProcessConfiguration
        /// <summary>
        /// Returns every configuration with the name of its owning process, as JSON or XML. Admin,
        /// SubAdmin and CadFileUploader users may call it.
        /// </summary>
        [HttpGet]
        [Route("TpmProcessConfigs")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnConfigurations(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, "Admin", "SubAdmin", "CadFileUploader");

            // A failed role check is logged before the redirect is returned. The user id, and the
            // flag passed before it, depend on whether an identity is present.
            if (response != null)
            {
                if (User.Identity != null)
                    UsageLogHelper.AddUsageLogEntry("UploadTdpToServer", "GetConfigsFail", true, 0, User.Identity.GetUserId(), "User must be signed in with 'Admin', 'SubAdmin' or 'CadFileUploader' roles.");
                else
                    UsageLogHelper.AddUsageLogEntry("UploadTdpToServer", "GetConfigsFail", false, 0, null, "User must be signed in with 'Admin', 'SubAdmin' or 'CadFileUploader' roles.");


                return response;
            }

            string mediaType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    mediaType = "application/json";

                }
            }


            // Process holds the owning process's name, and ProcessId holds the raw key stored on
            // the configuration.
            DataTable dtConfigs = new DataTable("ArrayOfTpmProcessConfiguration");
            dtConfigs.Columns.Add("Id", typeof(string));
            dtConfigs.Columns.Add("Name", typeof(string));
            dtConfigs.Columns.Add("Description", typeof(string));
            dtConfigs.Columns.Add("OptionsString", typeof(string));
            dtConfigs.Columns.Add("Process", typeof(string));
            dtConfigs.Columns.Add("ProcessId", typeof(string));


            using (var context = new ApplicationDbContext())
            {
                // SelectMany combined with DefaultIfEmpty works as a left outer join. Each
                // configuration appears even when no process has its TpmProcessId, and in that
                // case p is null.
                foreach (var a in context.TpmProcessConfigurations.SelectMany((TpmProcessConfiguration c) => from p in context.TpmProcesses.Where((TpmProcess a) => a.Id == c.TpmProcessId).DefaultIfEmpty()
                                                                                                           select new
                                                                                                           {
                                                                                                               c = c,
                                                                                                               p = p
                                                                                                           }))
                {

                    DataRow newRow = dtConfigs.Rows.Add();
                    newRow["Id"] = a.c.Id;
                    newRow["Name"] = a.c.Name;
                    newRow["Description"] = a.c.Description;
                    newRow["OptionsString"] = a.c.OptionsString;
                    // When no process matched, the Process column stays DBNull rather than
                    // becoming an empty string.
                    if (a.p != null)
                    {
                        newRow["Process"] = a.p.Name;
                    }
                    // ProcessId is copied from the configuration itself, so it is filled even when
                    // the process lookup found nothing.
                    newRow["ProcessId"] = a.c.TpmProcessId;
                    // AcceptChanges moves the new row from the Added state to Unchanged before the
                    // table is serialized.
                    newRow.AcceptChanges();

                }
            }

            // mediaType can only hold one of the two literals set above, so the Contains test is
            // in practice an equality test.
            if (mediaType.Contains("application/json"))
            {
                // Both GET actions call the JSON helper with the same four flags, so the columns
                // they share are formatted the same way.
                string jsonString = JsonHelper.SerializeDataTableAsJsonString(dtConfigs, false, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            }
            else
            {


                // The table is first turned into an XmlDocument and then written out as a UTF-8
                // string. ReturnConfigurationsForTpmProcess makes the same calls with the same
                // arguments.
                string xmlSchemaString = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(dtConfigs, "TpmProcess", false), Encoding.UTF8);

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(xmlSchemaString, Encoding.UTF8, "application/xml");
            }
            return response;
        }

        /// <summary>
        /// Creates or updates one configuration from single Id, Name, Description, OptionsString
        /// and ProcessId values, and is limited to Admin users.
        /// </summary>
        [HttpPost]
        [Route("TpmProcessConfigs")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage NewEditTpmProcesConfiguration(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            MediaTypeHeaderValue contentTypeHeader = request.Content.Headers.ContentType;
            string contentType = contentTypeHeader != null && contentTypeHeader.MediaType != null ? contentTypeHeader.MediaType : "";

            NameValueCollection inputParams = null;

            if (request.Content.IsFormData())
            {
                inputParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                inputParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Only the first value of each field is used. FirstOrDefault yields null when a field
            // is absent.
            string tpmProcConfigId = WebApiHelper.GetValuesFromNvc(inputParams, "Id").FirstOrDefault();
            string tpmProcConfigName = WebApiHelper.GetValuesFromNvc(inputParams, "Name").FirstOrDefault();
            string tpmProcConfigDescription = WebApiHelper.GetValuesFromNvc(inputParams, "Description").FirstOrDefault();
            string tpmProcConfigOptions = WebApiHelper.GetValuesFromNvc(inputParams, "OptionsString").FirstOrDefault();
            string tpmProcessId = WebApiHelper.GetValuesFromNvc(inputParams, "ProcessId").FirstOrDefault();

            // Name is the only field that is validated. A blank or whitespace-only name returns
            // 400 "Invalid input" and leaves the database untouched.
            if (!string.IsNullOrWhiteSpace(tpmProcConfigName))
            {
                using (var context = new ApplicationDbContext())
                {
                    // If the Id matches an existing row, that row is edited. Any other Id,
                    // including a missing one, falls through to the else branch, which creates a
                    // new record.
                    var configRecord = context.TpmProcessConfigurations.Where(a => a.Id == tpmProcConfigId).FirstOrDefault();
                    if (configRecord != null)
                    {
                        // All four fields are overwritten on edit, so an omitted Description,
                        // OptionsString or ProcessId becomes null.
                        configRecord.Name = tpmProcConfigName;
                        configRecord.Description = tpmProcConfigDescription;
                        configRecord.OptionsString = tpmProcConfigOptions;
                        configRecord.TpmProcessId = tpmProcessId;
                        context.SaveChanges();

                        string msg = string.Format("TpmProcessConfig Id: {0} Name: {1} opts:{2}", configRecord.Id, configRecord.Name, configRecord.OptionsString);
                        UsageLogHelper.AddUsageLogEntry("TPMSettings", "Edit", true, 1, User.Identity.GetUserId(), msg);

                    }
                    else
                    {
                        // The new record always gets a fresh GUID string and never the Id the
                        // client sent. For example, posting Id "abc" with no matching row creates
                        // a record whose Id is a new GUID, not "abc".
                        TpmProcessConfiguration newConfigRecord = new TpmProcessConfiguration() { Id = Guid.NewGuid().ToString(), Name = tpmProcConfigName, Description = tpmProcConfigDescription, OptionsString = tpmProcConfigOptions, TpmProcessId = tpmProcessId };
                        context.TpmProcessConfigurations.Add(newConfigRecord);
                        context.SaveChanges();
                        string msg = string.Format("TpmProcessConfig Id: {0} Name: {1} opts:{2}", newConfigRecord.Id, newConfigRecord.Name, newConfigRecord.OptionsString);
                        UsageLogHelper.AddUsageLogEntry("TPMSettings", "new", true, 1, User.Identity.GetUserId(), msg);
                    }
                }

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("ok", Encoding.UTF8);
            }
            else
            {
                // The rejection message is sent without a media type, so StringContent labels it
                // text/plain.
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }

            return response;
        }

        /// <summary>
        /// Deletes configurations by one or more posted "Id" values and is limited to Admin users.
        /// Unlike DeleteTpmProcess, it removes no other rows.
        /// </summary>
        [HttpDelete]
        [Route("TpmProcessConfigs")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteProcesConfiguration(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            MediaTypeHeaderValue contentTypeHeader = request.Content.Headers.ContentType;
            string contentType = contentTypeHeader != null && contentTypeHeader.MediaType != null ? contentTypeHeader.MediaType : "";

            NameValueCollection inputParams = null;

            if (request.Content.IsFormData())
            {
                inputParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                inputParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            string[] tpmProcConfigIds = WebApiHelper.GetValuesFromNvc(inputParams, "Id");

            using (var context = new ApplicationDbContext())
            {
                // Each id is handled separately, with its own SaveChanges call and log entry. Ids
                // that match nothing are ignored, and the response is still "ok".
                foreach (string tpmProcConfigId in tpmProcConfigIds)
                {
                    var configRecord = context.TpmProcessConfigurations.Where(a => a.Id == tpmProcConfigId).FirstOrDefault();
                    if (configRecord != null)
                    {
                        context.TpmProcessConfigurations.Remove(configRecord);
                        context.SaveChanges();
                        string msg = string.Format("TpmProcessConfig Id: {0} Name: {1}", configRecord.Id, configRecord.Name);
                        UsageLogHelper.AddUsageLogEntry("TPMSettings", "Delete", true, 1, User.Identity.GetUserId(), msg);

                    }
                }
            }

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("ok", Encoding.UTF8);

            return response;
        }


        /// <summary>
        /// Lists only the configurations whose TpmProcessId equals the route segment. The Process
        /// and ProcessId columns are left out here, so the output has four columns instead of six.
        /// </summary>
        [HttpGet]
        [Route("TpmProcess/{tpmProcId}/Configs")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnConfigurationsForTpmProcess(string tpmProcId, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, "Admin", "SubAdmin", "CadFileUploader");

            // Unlike ReturnConfigurations, a failed role check here writes no usage log entry.
            if (response != null)
            {
                return response;
            }

            string mediaType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    mediaType = "application/json";

                }
            }


            DataTable dtConfigs = new DataTable("ArrayOfTpmProcessConfiguration");
            dtConfigs.Columns.Add("Id", typeof(string));
            dtConfigs.Columns.Add("Name", typeof(string));
            dtConfigs.Columns.Add("Description", typeof(string));
            dtConfigs.Columns.Add("OptionsString", typeof(string));

            using (var context = new ApplicationDbContext())
            {
                // A tpmProcId that matches nothing yields an empty table, and the action still
                // returns 200 rather than 404.
                foreach (var a in context.TpmProcessConfigurations.Where(a => a.TpmProcessId == tpmProcId).Select(c => c))
                {

                    DataRow newRow = dtConfigs.Rows.Add();
                    newRow["Id"] = a.Id;
                    newRow["Name"] = a.Name;
                    newRow["Description"] = a.Description;
                    newRow["OptionsString"] = a.OptionsString;
                    newRow.AcceptChanges();

                }
            }

            // The format is chosen by the same Accept rule as in ReturnConfigurations, so the same
            // client headers produce the same format from both actions.
            if (mediaType.Contains("application/json"))
            {
                string jsonString = JsonHelper.SerializeDataTableAsJsonString(dtConfigs, false, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            }
            else
            {
                string xmlSchemaString = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(dtConfigs, "TpmProcess", false), Encoding.UTF8);

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(xmlSchemaString, Encoding.UTF8, "application/xml");
            }
            return response;
        }
        #endregion
    }
}
