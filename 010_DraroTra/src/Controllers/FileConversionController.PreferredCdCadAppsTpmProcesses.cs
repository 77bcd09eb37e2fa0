using System;
using System.Collections.Generic;
using System.Data;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;

namespace DraroTra.Controllers {

    // This API controller handles requests from the TPM desktop app. 
    // In this specific case,
    // A CAD file uploader/downloader is configuring TPM 
    // to set up the seed file system, CAD File dir,
    // and to configure file conversion processes. 

    public partial class FileConversionController : ApiController {

        // POST FileConversion/Conversions/SetPrefCd - this api endpoint 
        // is called from either the web site or TPM to set the
        // user's preferred CD to perform a conversion task.
        // Parameter: request body - the client expects the request to have a TheoremConversion Id + TheoremCd Id
        // or gives you a TheoremConversion Id alone
        [HttpPost]
        [Route("Conversions/SetPrefCd")]
        [EnableCors("*", "*", "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage SetPrefCdForConversion(HttpRequestMessage request) {
            // if the user isn't an admin, redirect the request.
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }
            // if there's no content in the request, redirect.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }
            // A missing Content-Type becomes an empty string, so none of the three branches below
            // matches and inputData stays null.
            string mediaType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ?
                request.Content.Headers.ContentType.MediaType : "";
            // The order of the checks decides which parser wins. Form data is tried first, then
            // multipart, then JSON.
            NameValueCollection inputData = null; // Input form data.
            // Extract posted content form data into a NameValueCollection
            if (request.Content.IsFormData()) {
                inputData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent()) {
                inputData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json") {
                inputData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Parse data from the NameValueCollection
            string convId = WebApiHelper.GetValuesFromNvc(inputData, "Id").FirstOrDefault();
            // "PreferedCD" is the field name clients send, spelled exactly as written here. When
            // it is absent, cdId is null and the request becomes a removal.
            string cdId = WebApiHelper.GetValuesFromNvc(inputData, "PreferedCD").FirstOrDefault();
            using (var db = new ApplicationDbContext()) {
                // Only the conversion Id decides what gets cleared here. Every preference row for
                // that conversion is removed, whichever CD it names. The request still succeeds
                // when there were no rows to remove.
                if (cdId == null && convId != null) {
                    // when just a convId is given, remove the user's preferred CD
                    var toRemove = db.TheoremConversionCdPreferences.Where(a => a.TheoremConversionId == convId);
                    foreach (var conv in toRemove) {
                        db.TheoremConversionCdPreferences.Remove(conv);
                    }
                    db.SaveChanges();
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent("CD preferences successfully removed",
                        Encoding.UTF8);
                }
                // Check that this cd has this conversion.
                else if (db.TheoremCdConversions.Where(a => a.TheoremCdId == cdId &&
                    a.TheoremConversionId == convId).Any()) {

                    // get all conversionCDPreferences for this TheoremConversion. 
                    // Clear them all except for the one matching the given CD.
                    var cdConvs = db.TheoremConversionCdPreferences.Where(a => a.TheoremConversionId == convId &&
                        a.TheoremCdId != cdId);
                    // The rows for other CDs are only marked for removal here, and the single
                    // SaveChanges below commits them. After that save, each conversion has at most
                    // one preferred CD.
                    foreach (var conv in cdConvs) {
                        db.TheoremConversionCdPreferences.Remove(conv);
                    }
                    // This query runs against the database, so it does not see the pending
                    // removals. That does not matter, because it only looks for the row matching
                    // the given CD, which is never marked for removal.
                    TheoremConversionCdPreference userPrefConv = db.TheoremConversionCdPreferences
                        .Where(a => a.TheoremConversionId == convId && a.TheoremCdId == cdId)
                        .FirstOrDefault();
                    
                    // If the preference record does not exist, create it now.
                    if (userPrefConv == null) {
                        // Creating the row only when it is missing means posting the same pair
                        // again adds no duplicate. The repeat call still returns OK and still
                        // writes a log entry.
                        userPrefConv = new TheoremConversionCdPreference() {
                            TheoremCdId = cdId,
                            TheoremConversionId = convId
                        };
                        db.TheoremConversionCdPreferences.Add(userPrefConv);
                    }
                    // The pending removals and the possible insert are committed together. The
                    // usage log is only written after this save succeeds.
                    db.SaveChanges();
                    // log usageLog
                    string cdName = db.TheoremCds.Where(a => a.Id == cdId).FirstOrDefault().Name;
                    string convName = db.TheoremConversions.Where(a => a.Id == convId).FirstOrDefault().Name;
                    string details = 
                        string.Format("User {0} set the prefered CD to perform conversion '{1}' as '{2}'",
                        User.Identity.GetUserId(), convName, cdName);
                    // The category and action strings, the success flag and the level 3 are what
                    // this entry is stored under in the usage log.
                    UsageLogHelper.AddUsageLogEntry("SettingsChange", "SetPreferedCd",
                        true, 3, User.Identity.GetUserId(), details);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent("CD preference successfully updated",
                        Encoding.UTF8);
                }
                // Given cd doesn't support this conversion.
                else {
                    response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response.Content = new StringContent("Invalid Cd and Conversion pair");
                }
            }
            return response;
        }

        // POST FileConversion/Conversions/Delete - this api endpoint is called by both
        // the web site and TPM to delete TheoremConversions from the database.
        // Parameter: The request.Body() to be one or more Id fields of a message with the
        // structure of a NameValueCollection string, that has the TheoremConversion ids of
        // conversions to delete.
        [HttpPost]
        [Route("Conversions/Delete")]
        [EnableCors("*", "*", "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteTheoremConversionData(HttpRequestMessage request) {
            // if the user isn't an admin, redirect the request.
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }
            // if there's no content in the request, redirect.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }
            string mediaType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ?
                request.Content.Headers.ContentType.MediaType : "";
            NameValueCollection inputData = null; // Input form data.
            // Extract posted content form data into a NameValueCollection
            if (request.Content.IsFormData()) {
                inputData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent()) {
                inputData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json") {
                inputData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Parse data from the NameValueCollection
            string[] conv_ids = WebApiHelper.GetValuesFromNvc(inputData, "Id");
            using (var db = new ApplicationDbContext()) {
                int deletedConversions = 0;
                // Each Id is handled on its own. An Id that matches no conversion adds zero to the
                // count and changes nothing.
                foreach (string convId in conv_ids) {
                    // Delete the TheoremConversions
                    IQueryable<TheoremConversion> deletedConvs = db.TheoremConversions.Where(a => a.Id == convId);
                    // Each Id is counted separately, so an Id repeated in the request is counted
                    // once for every time it appears.
                    deletedConversions += deletedConvs.Count();
                    // The CD links for the conversion are removed alongside it. That way no
                    // TheoremCdConversions row is left pointing at a deleted conversion.
                    db.TheoremConversions.RemoveRange(deletedConvs);
                    // Delete the TheoremCdConversions involving this conversion.
                    db.TheoremCdConversions.RemoveRange(
                        db.TheoremCdConversions.Where(a => a.TheoremConversionId == convId));
                }
                // Save changes
                db.SaveChanges();
                // log to usage log
                string details = string.Format("User {0} deleted {1} conversions",
                    User.Identity.GetUserId(), deletedConversions);
                // The log entry and the OK response are produced even when nothing matched. In
                // that case the detail text reads "deleted 0 conversions".
                UsageLogHelper.AddUsageLogEntry("SettingsChange", "DeleteConversion", true,
                    3, User.Identity.GetUserId(), details);
            }
            // Build response
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("Conversions successfully deleted", Encoding.UTF8);
            return response;
        }

        // GET FileConversion/CadApps - this api endpoint is requested by both the TPM desktop app and the
        // web site to retrieve the list of all CAD software in the database
        [HttpGet]
        [Route("CadApps")]
        [EnableCors("*", "*", "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAllCadApps(HttpRequestMessage request) {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }
            // The response is XML unless the Accept header lists application/json exactly. Quality
            // values and wildcards are not weighed.
            string mediaType = "application/xml"; // used to send either an Xml or Json response
            if (request.Headers.Accept != null) {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) {
                    mediaType = "application/json";
                }
            }
            // The table name "ArrayOfCadApplication" is the root element of the XML output, and
            // each row becomes a CadApplication element.
            DataTable cadoutput = new DataTable("ArrayOfCadApplication");
            cadoutput.Columns.Add("Id", typeof(string));
            cadoutput.Columns.Add("Name", typeof(string));
            cadoutput.Columns.Add("DisplayName", typeof(string));
            cadoutput.Columns.Add("VendorName", typeof(string));
            cadoutput.Columns.Add("ApplicationFamilyName", typeof(string));
            cadoutput.Columns.Add("InstallationPath", typeof(string));
            cadoutput.Columns.Add("ReleaseDate", typeof(DateTime));

            using (var db = new ApplicationDbContext()) {
                // Sorting by Name keeps the list in the same order on every call.
                var allCAds = db.CadApplications.OrderBy(ca => ca.Name);
                foreach (var cad in allCAds) {
                    DataRow cadrow = cadoutput.Rows.Add();
                    cadrow["Id"] = cad.Id;
                    cadrow["Name"] = cad.Name;
                    cadrow["DisplayName"] = cad.DisplayName;
                    cadrow["VendorName"] = cad.VendorName;
                    cadrow["ApplicationFamilyName"] = cad.ApplicationFamilyName;
                    cadrow["InstallationPath"] = cad.InstallationPath;
                    cadrow["ReleaseDate"] = cad.ReleaseDate;
                    // AcceptChanges marks each row as unchanged once it is filled.
                    cadrow.AcceptChanges();
                }
            }
            // Build response in desired request.accept"s media type
            if (mediaType.Contains("application/json")) {
                string jsonoutput = JsonHelper.SerializeDataTableAsJsonString(cadoutput, false, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(jsonoutput, Encoding.UTF8, "application/json");
            }
            else {
                string xmloutput = XmlHelper.WriteXmlToString(
                    XmlHelper.SerializeDataTableAsXmlDocument(cadoutput, "CadApplication", false),
                    Encoding.UTF8);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(xmloutput, Encoding.UTF8, "application/xml");
            }
            return response;
        }
        // GET /FileConversion/TpmProcesses - this API endpoint returns all TPM Processes
        [HttpGet]
        [Route("TpmProcesses")]
        [EnableCors("*", "*", "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAllTpmProcesses(HttpRequestMessage request) {
            HttpResponseMessage response = null;
            // This read endpoint also accepts the SubAdmin and CadFileUploader roles. The
            // endpoints that change data require Admin.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, "Admin", "SubAdmin", "CadFileUploader");
            if (response != null) { return response; }
            string mediaType = "application/xml";
            if (request.Headers.Accept != null) {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) {
                    mediaType = "application/json";
                }
            }
            // build the datatable to return to the end user
            DataTable procOutput = new DataTable("ArrayOfTpmProcess");
            procOutput.Columns.Add("Id", typeof(string));
            procOutput.Columns.Add("Name", typeof(string));
            procOutput.Columns.Add("Description", typeof(string));
            procOutput.Columns.Add("RequiresConversions", typeof(DataTable));
            using (var db = new ApplicationDbContext()) {
                // The Ids are loaded into a list first, so the open query is finished before the
                // loop starts running its own queries.
                var allTpmProcessIds = db.TpmProcesses.Select(a => a.Id).ToList();
                foreach (string tpmProcId in allTpmProcessIds) {
                    TpmProcess proc = db.TpmProcesses.Where(a => a.Id == tpmProcId).FirstOrDefault();
                    // A process removed between the Id query and this lookup comes back null and
                    // is left out of the output.
                    if (proc != null) {
                        DataRow procdata = procOutput.Rows.Add();
                        procdata["Id"] = tpmProcId;
                        procdata["Name"] = proc.Name;
                        procdata["Description"] = proc.Description;

                        // Each process carries a nested table of its required conversions. A
                        // process with none still gets an empty nested table.
                        DataTable supportedTable = new DataTable("RequiresConversions");
                        supportedTable.Columns.Add("Id", typeof(string));
                        supportedTable.Columns.Add("Input", typeof(string));
                        supportedTable.Columns.Add("Output", typeof(string));

                        // Sorting by Input and then Output gives a stable order inside each
                        // process.
                        IQueryable<TpmProcessRequiredConversion> supported = db.TpmProcessRequiredConversions
                                .Where(trc => trc.TpmProcessId == proc.Id)
                                .OrderBy(trc => trc.Input).ThenBy(trc => trc.Output)
                                .Select(trc => trc);

                        foreach (EFModels.TpmFileConversion.TpmProcessRequiredConversion su in supported) {
                            DataRow trc = supportedTable.Rows.Add();
                            // The composite Id joins Input and Output with an underscore. For
                            // example, Input "step" and Output "jt" give "step_jt". This is the
                            // same format that the POST handler splits.
                            trc["Id"] = string.Format("{0}_{1}", su.Input, su.Output);
                            trc["Input"] = su.Input;
                            trc["Output"] = su.Output;
                            trc.AcceptChanges();
                        }
                        procdata["RequiresConversions"] = supportedTable;
                        procdata.AcceptChanges();
                    }
                }
            }
            // Build response in correct media type
            if (mediaType.Contains("application/json")) {
                string jsonOutput = JsonHelper.SerializeDataTableAsJsonString(procOutput, false, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(jsonOutput, Encoding.UTF8, "application/json");
            }
            else {
                string xmlOutput = XmlHelper.WriteXmlToString(
                    XmlHelper.SerializeDataTableAsXmlDocument(procOutput, "TpmProcess", false),
                    Encoding.UTF8);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(xmlOutput, Encoding.UTF8, "application/xml");
            }
            return response;
        }
        // POST /FileConversion/TpmProcesses - this API endpoint is used to make a new TPM process or edit an existing one
        [HttpPost]
        [Route("TpmProcesses")]
        [EnableCors("*", "*", "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage NewEditTpmProcess(HttpRequestMessage request) {
            // if the user isn't an admin, redirect the request.
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }
            // if there's no content in the request, redirect.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }
            // A missing Content-Type becomes an empty string. This endpoint reads only form data
            // and JSON.
            string mediaType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ?
                request.Content.Headers.ContentType.MediaType : "";
            NameValueCollection inputData = null; // Input form data.
            // Extract posted content form data into a NameValueCollection
            if (request.Content.IsFormData()) {
                inputData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json") {
                inputData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Parse data from the NameValueCollection
            string tpmProcessId = WebApiHelper.GetValuesFromNvc(inputData, "Id").FirstOrDefault();
            string name = WebApiHelper.GetValuesFromNvc(inputData, "Name").FirstOrDefault();
            string description = WebApiHelper.GetValuesFromNvc(inputData, "Description").FirstOrDefault();
            string[] requiresConversions = WebApiHelper.GetValuesFromNvc(inputData, "RequiresConversions");
            // A blank or whitespace-only Name is rejected with BadRequest before any database work
            // is done.
            if (!String.IsNullOrWhiteSpace(name)) {
                // Perform a TPM process upsert.
                using (var db = new ApplicationDbContext()) {
                    TpmProcess process = db.TpmProcesses.Where(a => a.Id == tpmProcessId).FirstOrDefault();
                    if (process != null) {
                        process.Name = name;
                        process.Description = description;
                    }
                    else {
                        // The server generates a new process's Id as a GUID string, so any Id the
                        // client sent is not used for it.
                        process = new TpmProcess() {
                            Id = Guid.NewGuid().ToString(),
                            Name = name,
                            Description = description
                        };
                        db.TpmProcesses.Add(process);
                    }
                    // The process is saved first so that process.Id is settled before any
                    // required-conversion rows refer to it.
                    db.SaveChanges();
                    // Perform upserts on tpmProcessId
                    foreach (string requiredConversion in requiresConversions) {
                        // Empty entries in RequiresConversions are skipped.
                        if (!string.IsNullOrEmpty(requiredConversion)) {
                            // Each entry is expected in the "Input_Output" form produced by the
                            // GET endpoint, for example "step_jt". Only the first two parts of the
                            // split are used.
                            string[] pair = requiredConversion.Split('_');
                            string input = pair[0];
                            string output = pair[1];

                            TpmProcessRequiredConversion upsert = db.TpmProcessRequiredConversions
                                .Where(a => a.TpmProcessId == process.Id && a.Input == input && a.Output == output)
                                .Select(a => a).FirstOrDefault();
                            // A new row is added only when this process has no row with the same Input and Output
                            // exists, so an existing pair is not inserted again.
                            if (upsert == null) {
                                upsert = new TpmProcessRequiredConversion() {
                                    TpmProcessId = process.Id,
                                    Input = input,
                                    Output = output
                                };
                                db.TpmProcessRequiredConversions.Add(upsert);
                                db.SaveChanges();
                            }
                        }
                    }
                    foreach (var required in db.TpmProcessRequiredConversions.Where(a => a.TpmProcessId == process.Id).ToList()) {
                        string thisPair = string.Format("{0}_{1}", required.Input, required.Output);
                        // Existing rows are compared with the posted list by their "Input_Output"
                        // text, using an exact, case-sensitive match.
                        if (!requiresConversions.Contains(thisPair)) {
                            db.TpmProcessRequiredConversions.Remove(required);
                            db.SaveChanges();
                        }
                    }
                    // log to usage log
                    string details = string.Format("TpmProcess Id: {0} Name: {1} ReqConv:{2}", process.Id, process.Name,
                        string.Join(",", requiresConversions));
                    // Settings for TPM processes are logged under "TPMSettings"/"Edit" at level 1.
                    // The log records the raw list of posted conversions.
                    UsageLogHelper.AddUsageLogEntry("TPMSettings", "Edit", true, 1, User.Identity.GetUserId(), details);
                }
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("ok", Encoding.UTF8);
            }
            else {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            return response;
        }
    }
}
