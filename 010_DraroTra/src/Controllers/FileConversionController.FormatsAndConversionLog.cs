/*
 * Serves HTTP endpoints for conversion format data and conversion logs. The format endpoints read
 * or change TheoremFormatRevisionNames rows through a new ApplicationDbContext per request. The
 * read endpoints build a DataTable and return it as XML unless the Accept header lists
 * application/json. The New, Edit and Delete endpoints share one parsing pattern that turns form,
 * multipart or JSON bodies into a NameValueCollection before reading named fields. The log
 * endpoint first looks for a saved log file under the configured data directory, and otherwise
 * asks the TPM server using the job id recorded for the model. Every endpoint checks the caller's
 * roles before doing any other work.
 */
namespace DraroTra.Controllers
{
    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Text;
    using System.Web;
    using System.Web.Http;
    using System.Web.Http.Cors;
    using System.Web.Security;
    using EFContext.Application;
    using EFModels.DbEntities;
    using EFModels.FileConversion;
    using EFModels.Logging;
    using EFModels.ScheduledReprocessing;
    using EFModels.TpmFileConversion;
    using Logic;
    using Microsoft.AspNet.Identity;
    using Newtonsoft.Json.Linq;

    public partial class FileConversionController : ApiController
    {
        // ------------------------------------------
        //    FILE CONVERSION JOBS RELATED ENDPOINTS
        // ------------------------------------------

        /// <summary>
        /// Returns every input/output pairing of the known format families.
        /// </summary>
        /// <param name="request">The HTTP request, whose Accept header selects JSON or XML output.</param>
        /// <returns>Returns an HttpResponseMsg containing a list of format pairings.</returns>
        [HttpGet]
        [EnableCors("*", "*", "*", "ETag")]
        [Route("TpmProcReqConv")]
        public HttpResponseMessage ReturnAllTpmProcessesRequiredConversionSelections(HttpRequestMessage request)
        {
            // The role check runs before any database work, so a caller without the Admin role
            // gets the helper's response unchanged and nothing is queried.
            HttpResponseMessage response = null;
            // Check user is in allowed role(s)
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin"); // User must be Admin to view database maintenance screen
            if (response != null) { return response; }

            // Determine content type
            string outputFormat = "application/xml"; // Default to xml
            if (request.Headers.Accept != null)
            {
                bool asJson = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
                if (asJson) { outputFormat = "application/json"; }
            }
            // Create the data
            DataTable dt = new DataTable("RequireableConversions");
            // All three columns are strings. Id identifies a pairing and is not a database key.
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Input", typeof(string));
            dt.Columns.Add("Output", typeof(string));
            using (ApplicationDbContext context = new ApplicationDbContext()) 
            {
                // Only distinct family internal names are kept, so several revisions of one family
                // collapse to a single entry and pairs are built per family, not per revision.
                string[] knownRevisionNames = context.TheoremFormatRevisionNames.OrderBy(a => a.FamilyInternalName).Select(a=>a.FamilyInternalName).Distinct().ToArray();
                int toProcessNamesCount = knownRevisionNames.Count();
                // Pairs every family with every other family in both directions and skips
                // self-pairs. This gives n*(n-1) rows: families A, B and C yield A_B, A_C, B_A,
                // B_C, C_A and C_B. With zero or one family the table is empty.
                for (int srcIndex = 0; srcIndex < toProcessNamesCount; srcIndex++)
                {
                    for (int dstIndex = 0; dstIndex < toProcessNamesCount; dstIndex++)
                    {
                        if (srcIndex != dstIndex)
                        {
                            string srcName = knownRevisionNames[srcIndex];
                            string dstName = knownRevisionNames[dstIndex];
                            DataRow row = dt.Rows.Add();
                            // Id is the input and output names joined by an underscore. For
                            // example, input A with output B gives A_B.
                            row["Id"] = string.Format("{0}_{1}", srcName, dstName);
                            row["Input"] = srcName;
                            row["Output"] = dstName;
                        }
                    }
                }
            }
            switch (outputFormat)
            {
                case "application/json":
                    // The JSON branch serializes the whole table through JsonHelper and sends it
                    // as UTF-8 with status 200.
                    string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                    break;
                default:
                    // The XML branch converts the table to an XmlDocument using the given element
                    // name, then writes that document to a UTF-8 string.
                    string xmlString = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(dt, "TpmProcess"), Encoding.UTF8);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(xmlString, Encoding.UTF8, "application/xml");
                    break;
            }
            return response;
        }

        /// <summary>
        /// Lists every stored format revision, ordered by family internal name and then internal
        /// name. It uses the same admin-only check and Accept-driven XML or JSON choice as the
        /// pairing endpoint.
        /// </summary>
        [HttpGet]
        [Route("CadFormats")]
        public HttpResponseMessage ReturnAllCadFormats(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // Check user is in allowed role(s)
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin"); // User must be Admin to view database maintenance screen
            if (response != null) { return response; }

            // Determine content type
            string outputFormat = "application/xml"; // Default to xml
            if (request.Headers.Accept != null)
            {
                bool asJson = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
                if (asJson) { outputFormat = "application/json"; }
            }
            // Create the data
            DataTable dt = new DataTable("ArrayOfCadFormats");
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("FamilyDisplayName", typeof(string));
            dt.Columns.Add("FamilyInternalName", typeof(string));
            dt.Columns.Add("DisplayName", typeof(string));
            dt.Columns.Add("TsInstName", typeof(string));
            dt.Columns.Add("InternalName", typeof(string));
            // Date is the only non-string column, so the revision date serializes as a DateTime
            // value rather than text.
            dt.Columns.Add("Date", typeof(DateTime));
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                foreach (TheoremFormatRevisionName revName in context.TheoremFormatRevisionNames.OrderBy(a => a.FamilyInternalName).ThenBy(a => a.InternalName))
                {
                    DataRow row = dt.Rows.Add();
                    row["Id"] = revName.Id;
                    row["FamilyDisplayName"] = revName.FamilyDisplayName;
                    row["FamilyInternalName"] = revName.FamilyInternalName;
                    row["DisplayName"] = revName.DisplayName;
                    row["TsInstName"] = revName.TsInstName;
                    row["InternalName"] = revName.InternalName;
                    row["Date"] = revName.Date;
                    // AcceptChanges marks each row, and then the whole table, as unchanged, so no
                    // pending Added state is carried into serialization.
                    row.AcceptChanges();
                }
                dt.AcceptChanges();
            }
            switch (outputFormat)
            {
                case "application/json":
                    string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                    break;
                default:
                    string xmlString = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(dt, "TpmProcess"), Encoding.UTF8);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(xmlString, Encoding.UTF8, "application/xml");
                    break;
            }
            return response;
        }

        /// <summary>
        /// Creates one format revision row from posted fields. The Id is always a fresh GUID and no
        /// posted Id is read, so posting the same data twice creates two separate rows.
        /// </summary>
        [HttpPost]
        [Route("CadFormats/New")]
        public HttpResponseMessage NewCadFormat(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin"); // User must be Admin to view database maintenance screen
            if (response != null) { return response; }
            // A non-null result from the content check ends the request before the body is parsed.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }
            // contentType falls back to an empty string, so the JSON comparison below works even
            // when the request has no Content-Type header.
            string contentType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ? request.Content.Headers.ContentType.MediaType : "";
            NameValueCollection postData = null;
            // Parse the request content
            if (request.Content.IsFormData())
            {
                // Form post
                postData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                // Form posted subobjects
                postData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                // Json function parameters
                postData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Each field takes the first value posted under its name, so a repeated key keeps only
            // its first value.
            string familyDisplayName = postData.GetValuesFromNvc("FamilyDisplayName").FirstOrDefault();
            string familyInternalName = postData.GetValuesFromNvc("FamilyInternalName").FirstOrDefault();
            string displayName = postData.GetValuesFromNvc("DisplayName").FirstOrDefault();
            string tsInstName = postData.GetValuesFromNvc("TsInstName").FirstOrDefault();
            string internalName = postData.GetValuesFromNvc("InternalName").FirstOrDefault();
            // DateTime.Parse uses the server's current culture. It throws when Date is absent or
            // cannot be parsed, which ends the request before any row is added.
            DateTime revDate = DateTime.Parse(postData.GetValuesFromNvc("Date").FirstOrDefault());
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                TheoremFormatRevisionName revName = new TheoremFormatRevisionName()
                {
                    Id = Guid.NewGuid().ToString(),
                    FamilyDisplayName = familyDisplayName,
                    FamilyInternalName = familyInternalName,
                    DisplayName = displayName,
                    TsInstName = tsInstName,
                    InternalName = internalName,
                    Date = revDate
                };
                // The new row is committed by SaveChanges inside the using block, before the OK
                // response is built.
                context.TheoremFormatRevisionNames.Add(revName);
                context.SaveChanges();
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("ok", Encoding.UTF8);
            }
            return response;
        }

        /// <summary>
        /// Overwrites every editable field of the row whose Id matches the posted Id. Fields are
        /// replaced rather than merged, so callers must post the full set of values.
        /// </summary>
        [HttpPost]
        [Route("CadFormats/Edit")]
        public HttpResponseMessage EditCadFormats(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin"); // User must be Admin to view database maintenance screen
            if (response != null) { return response; }
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }
            string contentType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ? request.Content.Headers.ContentType.MediaType : "";
            NameValueCollection postData = null;
            // Parse the request content
            if (request.Content.IsFormData())
            {
                // Form post
                postData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                // Form posted subobjects
                postData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                // Json function parameters
                postData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string id = postData.GetValuesFromNvc("Id").FirstOrDefault();
            string familyDisplayName = postData.GetValuesFromNvc("FamilyDisplayName").FirstOrDefault();
            string familyInternalName = postData.GetValuesFromNvc("FamilyInternalName").FirstOrDefault();
            string displayName = postData.GetValuesFromNvc("DisplayName").FirstOrDefault();
            string tsInstName = postData.GetValuesFromNvc("TsInstName").FirstOrDefault();
            string internalName = postData.GetValuesFromNvc("InternalName").FirstOrDefault();
            // The date is parsed before the row lookup, so an unparsable Date fails the request
            // even when the Id is unknown.
            DateTime revDate = DateTime.Parse(postData.GetValuesFromNvc("Date").FirstOrDefault());
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Id is compared exactly. When no row matches, revName is null and the request
                // takes the BadRequest branch.
                TheoremFormatRevisionName revName = context.TheoremFormatRevisionNames.Where(a => a.Id == id).FirstOrDefault();
                if (revName != null)
                {
                    revName.FamilyDisplayName = familyDisplayName;
                    revName.FamilyInternalName = familyInternalName;
                    revName.DisplayName = displayName;
                    revName.TsInstName = tsInstName;
                    revName.InternalName = internalName;
                    revName.Date = revDate;
                    // Only properties of a row tracked by this context are changed, so this single
                    // SaveChanges writes all six fields together.
                    context.SaveChanges();

                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent("ok", Encoding.UTF8);
                }
                else
                {
                    // An unknown Id returns status 400 with a short plain message, and nothing is
                    // saved.
                    response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response.Content = new StringContent("Invalid input");
                }
            }
            return response;
        }

        /// <summary>
        /// Removes every format row whose Id is among the posted Id values, then writes a usage log
        /// entry with the number of rows removed.
        /// </summary>
        [HttpPost]
        [Route("CadFormats/Delete")]
        public HttpResponseMessage DeleteCadFormats(HttpRequestMessage request)
        {
            // Verify authorization
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin"); // User must be Admin to view database maintenance screen
            if (response != null) { return response; }
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }
            string contentType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ? request.Content.Headers.ContentType.MediaType : "";
            NameValueCollection postData = null;
            // Parse the request content
            if (request.Content.IsFormData())
            {
                // Form post
                postData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                // Form posted subobjects
                postData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                // Json function parameters
                postData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Perform the delete operation
            string[] ids = postData.GetValuesFromNvc("Id");
            // All removals are queued on one context and committed together by the single
            // SaveChanges after the loop.
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                int count = 0;
                // ids holds every value posted under Id, so one request can delete several rows.
                foreach (string id in ids)
                { 
                    IQueryable<TheoremFormatRevisionName> revNameDels = context.TheoremFormatRevisionNames.Where(a => a.Id == id);
                    // The count is read from the database before SaveChanges. For example, posting
                    // two existing Ids and one unknown Id adds 2.
                    count += revNameDels.Count();
                    context.TheoremFormatRevisionNames.RemoveRange(revNameDels);
                }
                context.SaveChanges();

                // The audit text records the user's id, not a display name, along with the number
                // of rows removed.
                string auditMessage = string.Format("User {0} deleted {1} cad format definitions", User.Identity.GetUserId(), count);
                UsageLogHelper.AddUsageLogEntry("SettingsChange", "DeleteCadFormat", true, 3, 
                    User.Identity.GetUserId(), auditMessage);
            }
            // Deliver the response.
            response = new HttpResponseMessage(HttpStatusCode.OK);
            // This success response is sent whether or not any row matched. The number removed
            // appears only in the usage log.
            response.Content = new StringContent("Deletion successful", Encoding.UTF8);
            return response;
        }

        /// <summary>
        /// Returns one conversion log for a model as plain text, where type selects diag, screen or
        /// prog. A saved file under DataDir/Logs/FileConversion/modelId is used when one exists.
        /// Otherwise diag or screen output is fetched from the TPM server for the job recorded
        /// against the model.
        /// </summary>
        [HttpGet]
        [EnableCors("*", "*", "*", "ETag")]
        [Route("ViewConversionLog/{modelId}/{type}")]
        public HttpResponseMessage GetSavedFileConversionLogFile(string modelId, string type)
        {
            // Verify authorization
            HttpResponseMessage response = null;          
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin", "CadFileUploader" });
            if (response != null) { return response; }
            // Admin and SubAdmin users can view any model's log. A caller whose only listed role
            // is CadFileUploader must also hold write permission on modelId.
            if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin") && User.IsInRole("CadFileUploader") ) 
            {
                // Uploaders may only view logs of models they can write to
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    response = WebApiHelper.RedirectIfMissingWritePermissionOnModel(context, User.Identity.GetUserId(), modelId);
                    if (response != null) { return response; }
                }
            }

            // Obtain the conversion job logs
            string diagList = null;
            // Lower-casing makes the type match case-insensitive, so DIAG and Diag both select the
            // diagnostics log.
            type = type.ToLower();
            // Each model's logs are kept in a folder named by modelId under the DataDir setting's
            // Logs/FileConversion folder.
            string dir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Logs", "FileConversion", modelId);
            string filenameWithPath = null;
            if (Directory.Exists(dir))
            {
                switch (type)
                {
                    case "diag":
                        // diag uses a fixed file name. screen and prog take the first file whose
                        // full path ends with the given suffix, and EndsWith is case-sensitive, so
                        // a file ending .screen.prog would not match.
                        filenameWithPath = Path.Combine(dir, "tpmrun.txt");
                        break;
                    case "screen":
                        filenameWithPath = Directory.GetFiles(dir).Where(a => a.EndsWith(".SCREEN.prog")).FirstOrDefault();
                        break;
                    case "prog":
                        filenameWithPath = Directory.GetFiles(dir).Where(a => a.EndsWith("_p1.prog")).FirstOrDefault();
                        break;
                    default:
                        // An unknown type leaves no file name. Such a request goes on to the
                        // server lookup, which answers 404 for anything other than diag or screen.
                        filenameWithPath = null;
                        break;
                }
            }
            // A missing folder or a missing file is not an error here: control falls through to
            // the server lookup below.
            if (filenameWithPath != null && File.Exists(filenameWithPath))
            {
                // The whole file is read into memory and returned as UTF-8 text with status 200.
                diagList = File.ReadAllText(filenameWithPath);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(diagList, Encoding.UTF8);
                return response;
            }

            // Basic effort failed, try to obtain the log information from TPM server
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // FirstOrDefault on an int projection gives 0 when no ConversionLogs row has this
                // OutputFileId. The jobId > 0 test therefore covers both a missing record and a
                // non-positive job id.
                int jobId = context.ConversionLogs.Where(a => a.OutputFileId == modelId).Select(a => a.TpmJobId).FirstOrDefault();
                if (jobId > 0)
                {
                    // The socket connection is disposed when the using block ends, after the log
                    // text has been fetched.
                    using (Logic.TpmSocket.SocketConnectionToTpm tpmConn = new Logic.TpmSocket.SocketConnectionToTpm())
                    {
                        // tpmOk reports whether the connection can be used, and didUpdate is not
                        // read here. An unusable connection returns status 500 with no body.
                        Global.HealthAnalyser.EnsureTpmConnectionOk(tpmConn, out bool tpmOk, out bool didUpdate);
                        if (!tpmOk)
                        {
                            response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            return response;
                        }
                        // Only diag and screen can be fetched from the server, so prog and unknown
                        // types return 404 here. A null reply is replaced by a fixed error text,
                        // which is still sent with status 200.
                        switch (type)
                        {
                            case "diag":
                                // Diagnostics
                                diagList = tpmConn.GetJobDiagnostics(jobId) ?? "Error obtaining diagnostic info";
                                break;
                            case "screen":
                                // Screen file
                                string screenInfoUpdatedWithScreenFile = tpmConn.GetJobScreenOutput(jobId) ?? "Error obtaining screen file info";
                                diagList = screenInfoUpdatedWithScreenFile;
                                break;
                            default:
                                // No server-side source for this log type
                                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                                return response;
                        }
                    }
                    // Reached only for diag or screen, once diagList holds either the server's
                    // text or the fallback message.
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(diagList, Encoding.UTF8);
                    return response;
                } 
                else
                {
                    // No conversion job recorded for this model
                    response = new HttpResponseMessage(HttpStatusCode.NotFound);
                    return response;
                }
            }
        }

        /// <summary>
        /// Lists the names in Global.AvailableInputs as a one-column table. Any caller with the
        /// Admin, SubAdmin or CadFileUploader role may use it.
        /// </summary>
        [HttpGet]
        [EnableCors("*", "*", "*", "ETag")]
        [Route("InputFormats")]
        public HttpResponseMessage GetSupportedInputFormatList(HttpRequestMessage request)
        {
            // Check user is authorized
            HttpResponseMessage response = null;          
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin", "CadFileUploader" });
            // A failed role check is written to the usage log before the response is returned.
            // When no identity is present, the entry has a null user id and false instead of true
            // as its third argument.
            if (response != null) 
            {
                if (User.Identity != null)
                    UsageLogHelper.AddUsageLogEntry("UploadTdpToServer", "GetInputFormatsFail", true, 0,
                        User.Identity.GetUserId(), "User must be signed in with 'Admin', 'SubAdmin' or 'CadFileUploader' roles.");
                else
                    UsageLogHelper.AddUsageLogEntry("UploadTdpToServer", "GetInputFormatsFail", false, 0,
                        null, "User must be signed in with 'Admin', 'SubAdmin' or 'CadFileUploader' roles.");
                return response; 
            }

            // Infer the desired return content type
            string outputFormat = "application/xml"; // Default to XML
            // As in the other list endpoints, only an exact application/json entry in Accept
            // selects JSON, and anything else gives XML.
            if (request.Headers.Accept != null)
            {
                bool accept = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
                if (accept) { outputFormat = "application/json"; }
            }

            // Assemble the result
            DataTable dt = new DataTable("InputFormats");
            dt.Columns.Add("Name", typeof(string));
            // Rows follow the order in which Global.AvailableInputs yields them. An empty
            // collection gives a table with only the Name column.
            foreach (string format in Global.AvailableInputs)
            {
                dt.Rows.Add(new object[] { format });
            }
            // Deliver the response.
            switch (outputFormat)
            {
                case "application/json":
                    // JSON, Excel, CSV and XML rendering of the table is delegated to
                    // WebApiHelper, which builds the whole response.
                    response = WebApiHelper.DataTableToJsonResponse(dt);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(dt);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(dt);
                    break;
                default:
                    response = WebApiHelper.DataTableToXmlResponse(dt, "Format", true);
                    break;
            }
            return response;
        }


        /// <summary>
        /// Returns a list of supported output formats as JSON or XML
        /// </summary>
        /// <returns>The format list.</returns>
        [HttpGet]
        [EnableCors("*", "*", "*", "ETag")]
        [Route("OutputFormats")]
        public HttpResponseMessage GetSupportedOutputFormatList(HttpRequestMessage request)
        {
            // Check user is authorized
            HttpResponseMessage response = null;          
            // Works like the input list endpoint but reads Global.AvailableOutputs and logs a
            // failed role check under GetOutputFormatsFail.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin", "CadFileUploader" });
            if (response != null) 
            { 
                if (User.Identity != null)
                    UsageLogHelper.AddUsageLogEntry("UploadTdpToServer", "GetOutputFormatsFail", true, 0,
                        User.Identity.GetUserId(), "User must be signed in with 'Admin', 'SubAdmin' or 'CadFileUploader' roles.");
                else
                    UsageLogHelper.AddUsageLogEntry("UploadTdpToServer", "GetOutputFormatsFail", false, 0,
                        null, "User must be signed in with 'Admin', 'SubAdmin' or 'CadFileUploader' roles.");
                return response; 
            }

            // Infer the desired return content type
            string outputFormat = "application/xml"; // Default to XML
            if (request.Headers.Accept != null)
            {
                bool accept = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
                if (accept) { outputFormat = "application/json"; }
            }

            // Assemble the result
            DataTable dt = new DataTable("OutputFormats");
            dt.Columns.Add("Name", typeof(string));
            // One row per output format name, in the order the collection yields them.
            foreach (string format in Global.AvailableOutputs)
            {
                dt.Rows.Add(new object[] { format });
            }
            // Deliver the response.
            switch (outputFormat)
            {
                case "application/json":
                    // The response is built the same way as for input formats, so both lists
                    // serialize with the same column name and row element.
                    response = WebApiHelper.DataTableToJsonResponse(dt);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(dt);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(dt);
                    break;
                default:
                    response = WebApiHelper.DataTableToXmlResponse(dt, "Format", true);
                    break;
            }
            return response;
        }
    }
}
