/*
 * Handles model requests: deleting models in bulk, reading a model's stored conversion options and
 * its part metadata, and uploading a CSV or Excel sheet of metadata for a model. Each handler
 * opens its own ApplicationDbContext. Access depends on the caller's roles and, for anyone outside
 * Admin and SubAdmin, on FolderHelper's permission level for the folder that holds the item.
 * Metadata reads turn ModelMetadataHelper's DataTable into category/item XML. Uploads go the other
 * way: the file is parsed into a DataTable that ModelMetadataHelper.UpdateModelData merges into
 * stored data. Outcomes are written through UsageLogHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;

using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity;

using CsvHelper;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.Entities;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;


namespace DraroTra.Controllers
{

  public partial class VRDataController : ApiController
  {

    [HttpDelete]
    [Route("")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage DeleteVrFile(HttpRequestMessage request)
    {
      HttpResponseMessage response = null;

      // Are we allowed to delete files. Defaults to yes
      bool AllowUserToDeleteOwnFiles = true;
      // A missing setting leaves the default true. A value that is present but does not parse,
      // such as "yes", turns it false, because bool.TryParse writes false to its out argument on
      // failure.
      string AllowUserToDeleteOwnFilesStrValue = ConfigurationManager.AppSettings["AllowUserToDeleteOwnFiles"];
      if (AllowUserToDeleteOwnFilesStrValue != null)
      {
        bool.TryParse(AllowUserToDeleteOwnFilesStrValue, out AllowUserToDeleteOwnFiles);
      }

      bool DeniedDeletionDueToSessions = false;
      bool PreventModelRenameDeleteDuringSessions = false;
      // A missing or unparseable setting gives false, so the session check below is skipped unless
      // the setting explicitly reads "true".
      bool.TryParse(ConfigurationManager.AppSettings["PreventModelRenameDeleteDuringSessions"], out PreventModelRenameDeleteDuringSessions);
      if (PreventModelRenameDeleteDuringSessions)
      {
        // Any active multi-user session blocks every deletion, for every caller including admins,
        // and this is checked before the caller's sign-in state.
        DeniedDeletionDueToSessions = (Global.MultiUserSessionManager.GetSessionList().Rows.Count > 0);
      }

      if (DeniedDeletionDueToSessions)
      {
        response = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        response.Content = new StringContent("Cannot delete models whilst sessions are active");
        return response;
      }

      response = WebApiHelper.RedirectAnonymousUsers(this.User);
      if (response != null) return response;

      response = WebApiHelper.RedirectNullContent(request);
      if (response != null) return response;

      // Determine whether the content is form data or json.
      System.Net.Http.Headers.MediaTypeHeaderValue ContentType = request.Content.Headers.ContentType;
      // A missing Content-Type header or media type becomes an empty string, so neither parse
      // branch runs and formdata stays null.
      string CType = (ContentType != null && ContentType.MediaType != null) ? ContentType.MediaType : "";
      NameValueCollection formdata = null;
      if (request.Content.IsFormData())
      {
        formdata = WebApiHelper.ParseHttpContentAsFormData(request.Content);
      }
      else if (CType == "application/json")
      {
        formdata = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
      }

      // Id may repeat, so several models can be deleted in one request.
      string[] ids = WebApiHelper.GetValuesFromNvc(formdata, "Id");
      string deleteExpString = WebApiHelper.GetValuesFromNvc(formdata, "DeleteExp").FirstOrDefault();
      // DeleteExp counts as true when it is present and not a parseable "false". For example
      // "true" or a checkbox's "on" gives true, "False" gives false, and a missing field gives
      // false.
      bool deleteExp = deleteExpString != null && !(bool.TryParse(deleteExpString, out bool deleteExpParsed) && !deleteExpParsed);
      string deleteOutputString = WebApiHelper.GetValuesFromNvc(formdata, "DeleteOutput").FirstOrDefault();
      // Same rule as DeleteExp: present and not parseable as false means delete the outputs too.
      bool deleteOutput = deleteOutputString != null && !(bool.TryParse(deleteOutputString, out bool deleteOutputParsed) && !deleteOutputParsed);

      int count = ids.Count();
      // Each id is normalised to the lowercase hyphenated Guid form so that braced or uppercase
      // ids match stored keys. Ids that do not parse become null and are skipped in the delete
      // loop.
      for (int n = 0; n < count; n++)
      {
        Guid parsedGuid;
        if (Guid.TryParse(ids[n], out parsedGuid))
        {
          ids[n] = parsedGuid.ToString();
        }
        else
        {
          ids[n] = null;
        }
      }

      // Removed CAD file names are collected per model in the delete loop below, not in this list.
      List<string> cadFileFullNames = new List<string>();

      int numModelsRemoved = 0;
      int numExpRemoved = 0;
      int numOutputsRemoved = 0;
      int numMetadataRemoved = 0;

      string userId = User.Identity.GetUserId();

      string dataDir = ConfigurationManager.AppSettings["DataDir"];
      string outfolderEx = Path.Combine(dataDir, "ExperienceData");
      string outfolderVr = Path.Combine(dataDir, "VRData");

      // count includes ids that failed to parse, so a request holding only bad ids still returns
      // OK with a summary of zero models.
      if (count > 0)
      {
        using (ApplicationDbContext context = new ApplicationDbContext())
        {
          for (int n = 0; n < count; n++)
          {
            string id = ids[n];
            if (id != null)
            {
              bool OkToDelete = true;
              // Admin and SubAdmin skip the folder check. Other users need at least ReadWrite on
              // the model's parent folder, and the enum values are compared as ints, so this
              // relies on their numeric order.
              if ((!this.User.IsInRole("Admin")) && (!this.User.IsInRole("SubAdmin")))
              {
                // Enforce permission for folder here.
                string parentFolderId = FolderHelper.GetItemFolderId(context, id);
                FolderHelper.FolderPermissionLevel permission = FolderHelper.GetFolderUserPermission(context, parentFolderId, userId, false);
                if ((int)permission < (int)FolderHelper.FolderPermissionLevel.ReadWrite)
                {
                  OkToDelete = false;
                }
              }

              if (OkToDelete)
              {
                List<string> removedCadFileFullNames = new List<string>();
                // Only models that FolderHelper.DeleteModel reports as removed are counted, so a
                // missing id or a failed delete leaves the count unchanged.
                if (FolderHelper.DeleteModel(context, userId, id, deleteExp, deleteOutput, out removedCadFileFullNames)) numModelsRemoved++;
              }
            }
          }
        }
        string summarytext = string.Format("Deleted {0} Models, {1} experiences, {2} outputs and {3} metadata instances", numModelsRemoved, numExpRemoved, numOutputsRemoved, numMetadataRemoved);
        // One summary entry is logged per request, not one per model.
        UsageLogHelper.AddUsageLogEntry("ModelDelete", "Summary", true, 1, User.Identity.GetUserId(), summarytext);

        // Deleted OK - return the summary.
        response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
        response.Content = new StringContent(summarytext, System.Text.Encoding.UTF8);
      }
      else // Bad request.
      {
        // Reached only when no Id field was supplied, or the form could not be parsed.
        string text = "No model ids provided";
        UsageLogHelper.AddUsageLogEntry("ModelDelete", "Bad request", true, 1, User.Identity.GetUserId(), text);
        response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
        response.Content = new StringContent("Invalid input");
      }

      return response;
    }

    [HttpGet]
    [Route("{id}/UserSuppliedOptions")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage ReturnVrFileUserSuppliedOptions(string id, HttpRequestMessage request)
    {
      // No anonymous redirect runs here, so access rests on the role and folder checks that
      // follow.
      string userId = User.Identity.GetUserId();
      string username = User.Identity.GetUserName();

      // Admins and SubAdmins start with access. Anyone else gains it only with at least Read
      // permission on the item's parent folder.
      bool OkToProceed = (this.User.IsInRole("Admin") || this.User.IsInRole("SubAdmin"));

      string userSuppliedOptions = null;
      using (ApplicationDbContext context = new ApplicationDbContext())
      {
        // Enforce permission for folder here.
        string parentFolderId = FolderHelper.GetItemFolderId(context, id);
        FolderHelper.FolderPermissionLevel folderPermission = FolderHelper.GetFolderUserPermission(context, parentFolderId, userId, false);
        if ((int)folderPermission >= (int)FolderHelper.FolderPermissionLevel.Read)
        {
          OkToProceed = true;
        }

        if (OkToProceed)
        {
          // Takes the options from the most recent conversion log for this output file, ordered by
          // TpmSubmitDateTime. The result is null when there is no log or the latest log has no
          // options.
          userSuppliedOptions = context.ConversionLogs.Where(a => a.OutputFileId == id).OrderByDescending(a => a.TpmSubmitDateTime).Select(a => a.UserSuppliedOptions).FirstOrDefault();
        }
        else
        {
          return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        }
      }

      // A missing log and a log with null options both give 404.
      if (userSuppliedOptions == null)
      {
        return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
      }
      else
      {
        return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(userSuppliedOptions, System.Text.Encoding.UTF8, "text/plain") };
      }
    }

    /// <summary>
    /// Web API attribute routing ranks literal segments above parameters, so
    /// "{id}/UserSuppliedOptions" is matched before this two-parameter route.
    /// </summary>
    [HttpGet]
    [Route("{modelId}/{name}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage ReturnVRFileData(string modelId, string name, HttpRequestMessage request)
    {
      HttpResponseMessage response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
      if (request.Headers.Accept != null)
      {
        bool returnJSON = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
      }

      XmlDocument xmlDoc = null;
      int numRows = 0;
      using (ApplicationDbContext context = new ApplicationDbContext())
      {
        // The same Read check as the options endpoint, folded into one condition. Admins and
        // SubAdmins skip the folder lookup.
        if (!(this.User.IsInRole("Admin") || this.User.IsInRole("SubAdmin")) &&
            FolderHelper.GetFolderUserPermission(context, FolderHelper.GetItemFolderId(context, modelId), User.Identity.GetUserId(), false) < FolderHelper.FolderPermissionLevel.Read)
        {
          return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        }
        // Part rows and part-instance rows for the same name are merged into one table, so the XML
        // covers both levels.
        DataTable dt = ModelMetadataHelper.ReadMetadataForModelPart(context, modelId, name, false);
        DataTable dtInst = ModelMetadataHelper.ReadMetadataForModelPartInstance(context, modelId, name);
        foreach (DataRow row in dtInst.Rows)
        {
          // ImportRow copies each instance row into dt's existing schema, so dt's columns decide
          // what is kept.
          dt.ImportRow(row);
        }

        // Clearing dtInst frees its rows once they have been copied into dt.
        dtInst.Clear();
        numRows = dt.Rows.Count;
        xmlDoc = ModelMetadataHelper.MetadataTableToCategoryItemXml(dt);
      }
      
      // An empty result from both queries can be replaced by sample metadata when the
      // ReturnExampleMetadataIfNone setting parses as true. A missing setting gives false.
      if (numRows == 0)
      {
        // No rows found - provide an example set if appSetting set to allow.
        bool ReturnExampleMetadataIfNone = false;
        bool.TryParse(ConfigurationManager.AppSettings["ReturnExampleMetadataIfNone"], out ReturnExampleMetadataIfNone);
        if (ReturnExampleMetadataIfNone)
        {
          using (ApplicationDbContext context = new ApplicationDbContext())
          {
            // A fresh context is opened because the first one was disposed at the end of its using
            // block.
            xmlDoc = ModelMetadataHelper.MetadataTableToCategoryItemXml(ModelMetadataHelper.GetMetadataForRandomPartOrInstance(context));
          }
        }
      }

      // 404 is returned only when the conversion yields no document. An empty table with no
      // example fallback reaches this point only if MetadataTableToCategoryItemXml returns null
      // for it.
      if (xmlDoc == null)
      {
        response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
        string Text = string.Format("Metadata data not found for ModelId={0}, Part/PartInstance={1}", modelId, name);
        // Logged with a null user id and the success flag false.
        UsageLogHelper.AddUsageLogEntry("VRDATA", "getpartdata", false, 1, null, Text);
        return response;
      }

      // Write out xml
      string responseData = XmlHelper.WriteXmlToString(xmlDoc, System.Text.Encoding.UTF8);
      response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
      response.Content = new StringContent(responseData, System.Text.Encoding.UTF8, "application/xml");

      return response;
    }

    [HttpGet]
    [Route("{modelId}/part/{name}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage ReturnVRFileDataForPart(string modelId, string name, HttpRequestMessage request)
    {
      // Works like the combined route but reads part metadata only.
      HttpResponseMessage response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
      if (request.Headers.Accept != null)
      {
        bool returnJSON = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
      }

      XmlDocument xmlDoc = null;
      using (ApplicationDbContext context = new ApplicationDbContext())
      {
        if (!(this.User.IsInRole("Admin") || this.User.IsInRole("SubAdmin")) &&
            FolderHelper.GetFolderUserPermission(context, FolderHelper.GetItemFolderId(context, modelId), User.Identity.GetUserId(), false) < FolderHelper.FolderPermissionLevel.Read)
        {
          return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        }
        // The false argument matches the combined route's call for parts.
        DataTable dt = ModelMetadataHelper.ReadMetadataForModelPart(context, modelId, name, false);
        xmlDoc = ModelMetadataHelper.MetadataTableToCategoryItemXml(dt);
      }

      if (xmlDoc == null)
      {
        response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
        string Text = string.Format("Metadata data not found for ModelId={0}, Part={1}", modelId, name);
        UsageLogHelper.AddUsageLogEntry("VRDATA", "getpartdata", false, 1, null, Text);
        return response;
      }

      // Write out xml
      string responseData = XmlHelper.WriteXmlToString(xmlDoc, System.Text.Encoding.UTF8);
      response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
      response.Content = new StringContent(responseData, System.Text.Encoding.UTF8, "application/xml");

      return response;
    }

    [HttpGet]
    [Route("{modelId}/partinstance/{name}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage ReturnVRFileDataForPartInstance(string modelId, string name, HttpRequestMessage request)
    {
      // Works like the combined route but reads part-instance metadata only, with no example
      // fallback.
      HttpResponseMessage response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
      if (request.Headers.Accept != null)
      {
        bool returnJSON = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
      }

      XmlDocument xmlDoc = null;
      using (ApplicationDbContext context = new ApplicationDbContext())
      {
        if (!(this.User.IsInRole("Admin") || this.User.IsInRole("SubAdmin")) &&
            FolderHelper.GetFolderUserPermission(context, FolderHelper.GetItemFolderId(context, modelId), User.Identity.GetUserId(), false) < FolderHelper.FolderPermissionLevel.Read)
        {
          return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        }
        DataTable dt = ModelMetadataHelper.ReadMetadataForModelPartInstance(context, modelId, name);
        xmlDoc = ModelMetadataHelper.MetadataTableToCategoryItemXml(dt);
      }

      if (xmlDoc == null)
      {
        response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
        string Text = string.Format("Metadata data not found for ModelId={0}, PartInstance={1}", modelId, name);
        UsageLogHelper.AddUsageLogEntry("VRDATA", "getpartinstdata", false, 1, null, Text);
        return response;
      }

      // Write out xml
      string responseData = XmlHelper.WriteXmlToString(xmlDoc, System.Text.Encoding.UTF8);
      response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
      response.Content = new StringContent(responseData, System.Text.Encoding.UTF8, "application/xml");

      return response;
    }

    [HttpPost]
    [Route("UploadData/{modelId}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public async Task<HttpResponseMessage> ReceiveWebDataForModel(string modelId, HttpRequestMessage request)
    {
      // Upload handler: validates the caller, saves the multipart body into a fresh folder, parses
      // the first file, and merges its rows into the model's metadata.
      HttpResponseMessage response = null;

      List<HttpResponseMessage> result = new List<HttpResponseMessage>();

      #region Check for redirects and validity
      response = WebApiHelper.RedirectAnonymousUsers(this.User);
      if (response != null) return response;

      response = WebApiHelper.RedirectNullContent(request);
      if (response != null) return response;

      // Check that the request contains multipart/form-data.
      if (!request.Content.IsMimeMultipartContent())
      {
        response = new HttpResponseMessage(System.Net.HttpStatusCode.UnsupportedMediaType);
        response.Content = new StringContent("MimeType must be multipart/form-data");
        return response;
      }

      // Check perms.
      if ((!(this.User.IsInRole("Admin") || this.User.IsInRole("SubAdmin"))))
      {
        // Outside Admin and SubAdmin, the caller must hold both CadFileUploader and
        // MetadataUploader. Either role alone is refused.
        if (!(this.User.IsInRole("CadFileUploader") && this.User.IsInRole("MetadataUploader")))
        {
          response = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
          response.Content = new StringContent("Please log in with an account with sufficient privileges", System.Text.Encoding.UTF8);
          return response;
        }
      }
      #endregion

      try
      {
        #region Setup and prepare
        string dataDir = ConfigurationManager.AppSettings["DataDir"];
        string rootPath = Path.Combine(dataDir, "ExcelData");
        // rootPath comes from Path.Combine with a fixed second part, so it is never empty here and
        // the folder is created on first use.
        if ((!string.IsNullOrEmpty(rootPath)) && (!Directory.Exists(rootPath)))
        {
          Directory.CreateDirectory(rootPath);
        }

        // Each upload gets its own subfolder named by a new Guid. The loop draws another Guid
        // while a folder of that name already exists.
        string fileGuid = Guid.NewGuid().ToString();
        string newFolderPath = Path.Combine(rootPath, fileGuid);
        bool ExistingGuidFolder = Directory.Exists(newFolderPath);
        while (ExistingGuidFolder)
        {
          fileGuid = Guid.NewGuid().ToString();
          newFolderPath = Path.Combine(rootPath, fileGuid);
          ExistingGuidFolder = Directory.Exists(newFolderPath);
        }
        Directory.CreateDirectory(newFolderPath);

        // The response table holds one row per saved file with its size, row count, messages and
        // merge counts, and it is serialised to JSON on success.
        DataTable dt = new DataTable("files");
        dt.Columns.Add("name", typeof(string));
        dt.Columns.Add("size", typeof(int));
        dt.Columns.Add("rows", typeof(int));
        dt.Columns.Add("message", typeof(string));
        dt.Columns.Add("errorMsg", typeof(string));
        dt.Columns.Add("Added");
        dt.Columns.Add("Updated");
        dt.Columns.Add("Removed");
        dt.Columns.Add("Ignored");

        List<string> filePathNames = new List<string>();
        int Added = 0;
        int Updated = 0;
        int Removed = 0;
        int Ignored = 0;
        string message = null;

        // Create a stream provider that saves the uploaded files in the new sub-directory of the ExcelData folder
        var streamProvider = new CustomMultipartFormDataStreamProvider(newFolderPath);
        #endregion

        // The continuation runs once the whole body has been written to newFolderPath. Exceptions
        // thrown inside it surface through await and reach the catch below.
        return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>(t =>
        {
          if (!t.IsFaulted && !t.IsCanceled)
          {
            // ExistingDataRadio is read from the non-file form fields and passed to
            // UpdateModelData. If it is missing, the merge is not attempted and the save-error
            // reply is sent.
            string ExistingDataRadio = WebApiHelper.GetValuesFromNvc(streamProvider.FormData, "ExistingDataRadio").FirstOrDefault();

            // No files
            if (streamProvider.FileData.Count <= 0)
            {
              string text = "No files received";
              UsageLogHelper.AddUsageLogEntry("FileUpload", "Bad request", true, 1, User.Identity.GetUserId(), text);
              response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
              response.Content = new StringContent("No files received", System.Text.Encoding.UTF8);
              return response;
            }

            // Only the first uploaded file is processed.
            var filepath = streamProvider.FileData[0].LocalFileName;

            string parseerrors = "";
            DataTable uploadedData = null;
            // The extension is lowercased, so ".CSV" and ".XLSX" are accepted. It is taken from
            // the saved local file name.
            string fileExtension = Path.GetExtension(filepath).ToLower();
            if (fileExtension == ".csv")
            {
              filePathNames.Add(filepath);
              uploadedData = new DataTable();
              // FileShare.ReadWrite lets the file open even if another handle on it is still held.
              // CsvDataReader takes the first row as column names, and DataTable.Load builds the
              // columns from it.
              using (FileStream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
              using (StreamReader reader = new StreamReader(stream))
              using (CsvReader csvReader = new CsvReader(reader, System.Globalization.CultureInfo.CurrentCulture, false))
              using (CsvDataReader dataReader = new CsvDataReader(csvReader))
              {
                uploadedData.Load(dataReader);
              }
            }
            else if (fileExtension == ".xlsx")
            {
              filePathNames.Add(filepath);
              string dumpOutputText = null;
              // The helper returns null on failure and writes diagnostic text into dumpOutputText,
              // which is included in the reply.
              uploadedData = MsExcelHelper.ReadExcelFileToDataTable(filepath, ref dumpOutputText);
              if (uploadedData == null)
              {
                parseerrors = string.Format("Failed to parse the Excel document. {0}", dumpOutputText);
                string logText3 = string.Format("User {0} uploaded an Excel file of metadata for model {1} opting to {2} data. {3}. {4}",
                    User.Identity.GetUserId(),
                    modelId,
                    ExistingDataRadio,
                    message,
                    parseerrors);
                UsageLogHelper.AddUsageLogEntry("WebDataFileUpload", "UploadedExcelFileParseError", true, 3, User.Identity.GetUserId(), logText3);
                // Parse failures return 200 with the error text as a plain body instead of the
                // JSON table, so a client must tell the two apart by content.
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent(parseerrors, System.Text.Encoding.UTF8);
                return response;
              }
            }
            else
            {
              // Any extension other than .csv or .xlsx is rejected here, after the file has
              // already been saved to disk.
              parseerrors = string.Format("Unsupported file format.");
              string logText2 = string.Format("User {0} uploaded a {5} file of metadata for model {1} opting to {2} data. {3}. {4}",
                  User.Identity.GetUserId(),
                  modelId,
                  ExistingDataRadio,
                  message,
                  parseerrors,
                  fileExtension);
              UsageLogHelper.AddUsageLogEntry("WebDataFileUpload", "UploadedFileParseError", true, 3, User.Identity.GetUserId(), logText2);
              response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
              response.Content = new StringContent(parseerrors, System.Text.Encoding.UTF8);
              return response;
            }

            // File parses ok
            if (uploadedData != null)
            {
              // Each required column must appear, compared case-insensitively, so "partid" matches
              // "PartId". The search stops at the first missing column.
              string[] reqdFields = { "PartId", "PartInstanceId", "CategoryName", "ItemName", "ItemValue" };
              bool allPresent = true;
              foreach (string reqdField in reqdFields)
              {
                bool colExists = false;
                foreach (DataColumn col in uploadedData.Columns)
                {
                  colExists = (string.Compare(col.ColumnName, reqdField, true) == 0);
                  if (colExists) break;
                }
                if (!colExists)
                {
                  allPresent = false;
                  break;
                }
              }

              // The reply lists every required column, not just the first one found missing.
              if (!allPresent)
              {
                parseerrors = string.Format("All of the following columns are required: {0}. The column names should be on the first row of the document.", string.Join(",", reqdFields));
                string summaryText2 = string.Format("User {0} uploaded a '{5}' file of metadata for model {1} opting to {2} data. {3}. {4}",
                    User.Identity.GetUserId(),
                    modelId,
                    ExistingDataRadio,
                    message,
                    parseerrors,
                    fileExtension);
                UsageLogHelper.AddUsageLogEntry("WebDataFileUpload", "UploadedExcelFileParseError", true, 3, User.Identity.GetUserId(), summaryText2);
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent(parseerrors, System.Text.Encoding.UTF8);
                return response;
              }

              int NumRows = uploadedData.Rows.Count;
              using (ApplicationDbContext context = new ApplicationDbContext())
              {
                bool Ok = false;
                if (ExistingDataRadio != null)
                {
                  // UpdateModelData fills the four counts and the message through ref, and its
                  // result decides between the save-error reply and the success table.
                  Ok = ModelMetadataHelper.UpdateModelData(context, uploadedData, modelId, ExistingDataRadio, ref Added, ref Updated, ref Removed, ref Ignored, ref message);
                }

                // Ok is also false when ExistingDataRadio was missing, so that case reports a save
                // error.
                if (!Ok)
                {
                  parseerrors = "An error occured saving the data.";
                  string summaryText1 = string.Format("User {0} uploaded a '{1}' file of metadata for model {2} opting to {3} data. {4}. {5}",
                    User.Identity.GetUserId(),
                    fileExtension,
                    modelId,
                    ExistingDataRadio,
                    message,
                    parseerrors);
                  UsageLogHelper.AddUsageLogEntry("WebDataFileUpload", "UploadedExcelFileParseError", true, 3, User.Identity.GetUserId(), summaryText1);
                  response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                  response.Content = new StringContent(parseerrors, System.Text.Encoding.UTF8);
                  return response;
                }
              }
            }

            // filePathNames holds at most the one processed file, so the table gets at most one
            // row, and only if the file still exists on disk.
            foreach (string fpn in filePathNames)
            {
              FileInfo fi = new FileInfo(fpn);
              if (fi.Exists)
              {
                DataRow dr = dt.NewRow();
                dr["name"] = fi.Name;
                dr["size"] = fi.Length;
                // The row count is the number of parsed data rows, excluding the header row.
                dr["rows"] = uploadedData.Rows.Count;
                if (!string.IsNullOrWhiteSpace(message))
                {
                  dr["message"] = message;
                }
                if (!string.IsNullOrWhiteSpace(parseerrors))
                {
                  dr["errorMsg"] = parseerrors;
                }
                dr["Added"] = Added;
                dr["Updated"] = Updated;
                dr["Removed"] = Removed;
                dr["Ignored"] = Ignored;
                dt.Rows.Add(dr);
              }
            }
            // The table is serialised with JsonHelper's flags, and this JSON forms the success
            // body.
            string dataJson = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);

            string summaryText = string.Format("User {0} uploaded a '{1}' file of metadata for model {2} opting to {3} data. {4}. {5}",
                User.Identity.GetUserId(),
                fileExtension,
                modelId,
                ExistingDataRadio,
                message,
                parseerrors);
            UsageLogHelper.AddUsageLogEntry("WebDataFileUpload", "FileUpload", true, 3, User.Identity.GetUserId(), summaryText);

            response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            response.Content = new StringContent(dataJson, System.Text.Encoding.UTF8);
            return response;
          }

          // Reached when reading the multipart body faulted or was cancelled. t.Exception holds
          // the cause when the task faulted.
          string faultInfo = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
          ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");

          string logText = string.Format("id={0} name={1}",
              fileGuid,
              fileGuid,
              (streamProvider.FileData.Count > 0) ? streamProvider.FileData[0].LocalFileName : ""
              );
          UsageLogHelper.AddUsageLogEntry("WebDataFileUpload", "FileUploadFailed", true, 3, User.Identity.GetUserId(), logText);

          response = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
          response.Content = new StringContent("Upload failed." + faultInfo, System.Text.Encoding.UTF8);
          return response;
        });
      }
      catch (Exception ex)
      {
        // Catches failures in setup and, through await, any exception thrown inside the
        // continuation, and replies with a generic 500.
        string excString = ExceptionUtility.WriteExceptionToString(ex, true);
        UsageLogHelper.AddUsageLogEntry("WebDataFileUploadError", "Error", true, 2, User.Identity.GetUserId(),
          string.Format("Exception raised during upload handling. {0}", excString));

        response = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
        response.Content = new StringContent("Server side error", System.Text.Encoding.UTF8);
        return response;
      }
    }
  }

}
