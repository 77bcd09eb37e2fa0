/*
 * Serves the Experiences web API: listing experience records, downloading their stored files,
 * uploading new or replacement files, editing metadata and model links, deleting, managing
 * renderer recommendations, creating layout and design-review experiences, and starting JT
 * conversion jobs and receiving their results. Each action builds its own VRData or
 * ApplicationDbContext, so requests share only the database, the files under the DataDir setting's
 * ExperienceData folder and static Global values. A file lives in ExperienceData/<experience id>/,
 * next to the ExperienceFiles record with that id. ModelExperiences rows link experiences to
 * models, and FolderContents rows place models in folders that decide read access. Write actions
 * run the WebApiHelper redirect checks first, then parse form, multipart or JSON bodies into a
 * NameValueCollection read through GetValuesFromNvc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.Identity;
using System.Web;
using System.Net.Http.Headers;
using System.Configuration;
using System.Web.Http.Cors;
using System.Xml;
using Exp.ProductionLayout;
using DraroTra.Logic;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Security;
using System.Text;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Routes below are relative to the Experiences prefix. The empty route is shared by the list
    /// (GET), upload (POST) and delete (DELETE) actions, which are told apart only by verb. Every
    /// action allows cross-origin calls from any origin and exposes the ETag header.
    /// </summary>
    [RoutePrefix("Experiences")]
    public class ExperienceController : ApiController
    {
        // [GET ] ../Experiences - Returns a list of Experiences
        //    ?HideCommon=true&Type=Animation&ProjectId=<GUID>&FolderId=<GUID>
        [Route("")]
        [EnableCors("*", "*", "*", "ETag" )]
        [HttpGet]
        public HttpResponseMessage ReturnExpFileList(HttpRequestMessage request)
        {
            string preferMimeType = "application/xml";
            if(request.Headers.Accept != null && request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
            { 
                preferMimeType = "application/json"; 
            }

            string userId = User.Identity.GetUserId();
            string username = User.Identity.GetUserName();
            // Holders of Admin, SubAdmin or ProgramManager get the admin query below, which takes
            // no user id. Everyone else gets the user-scoped query keyed by userId.
            bool isPM = User.IsInRole( "Admin" ) || User.IsInRole( "SubAdmin" ) || User.IsInRole( "ProgramManager" );

            // These defaults are passed by ref, and the parser may replace any of them. A page
            // value of -1 is what later counts as no paging.
            int pageIndex = -1;
            int pageSize = -1;
            string sortProp = "ModifiedDate";
            string sortDir = "desc";
            string search = null;
            Dictionary<string,object> searchDict = null;
            WebApiHelper.ParseBootstrapTableQueryValues( request, ref pageIndex, ref pageSize, ref sortProp, ref sortDir, ref search, ref searchDict );
            // The parser can return blank sort values, so both are reset to the
            // newest-modified-first default before they reach the data layer.
            if ( string.IsNullOrWhiteSpace( sortProp ) )
            {
                sortProp = "ModifiedDate";
            }

            if ( string.IsNullOrWhiteSpace( sortDir ) )
            {
                sortDir = "desc";
            }

            // Query keys are matched case-insensitively and the first match wins. ProjectId and
            // FolderId are treated as one filter, so for ?folderid=A&ProjectId=B, fldrId is A.
            KeyValuePair<string, string>[] parms = request.GetQueryNameValuePairs().ToArray();
            string type = parms.Where( a => string.Compare( a.Key, "Type", true ) == 0 ).Select( a => a.Value ).FirstOrDefault();
            string fldrId = parms.Where( a => string.Compare( a.Key, "ProjectId", true ) == 0 || string.Compare( a.Key, "FolderId", true ) == 0 ).Select( a => a.Value ).FirstOrDefault();
            string hideCommonString = parms.Where(a => string.Compare( a.Key, "HideCommon", true) == 0 ).Select(a=>a.Value).FirstOrDefault();

            // HideCommon is true only for a value that bool.TryParse accepts as true, such as
            // True. A value such as 1 or yes makes TryParse fail, which leaves false.
            bool hideCommon = false;
            bool.TryParse(hideCommonString, out hideCommon );

            VRData vrData = new VRData( UTF8Encoding.UTF8 );
            // The chosen query fills total by ref; it is later passed to the response builders
            // together with the paging flag.
            int total = 0;
            DataTable dt = null;
            if ( isPM )
            {
                dt = vrData.GetExpFileListDataTable2Admin( true, pageIndex, pageSize, sortProp, sortDir, search, searchDict, type, fldrId, hideCommon, ref total );
            }
            else
            {
                dt = vrData.GetExpFileListDataTable2( userId, true, pageIndex, pageSize, sortProp, sortDir, search, searchDict, type, fldrId, hideCommon, ref total );
            }

            if (preferMimeType.Contains("application/json"))
            {
                // Paging is reported only when both page index and page size were set. With
                // pageIndex 2 and pageSize -1, the result is treated as unpaginated.
                bool paginated = ((pageIndex != -1) && (pageSize != -1));
                // ; charset=utf-8 removed from application/json
                return WebApiHelper.DataTableToJsonResponse(dt, paginated, total, true);
            }
            else
            {
                bool paginated = ((pageIndex != -1) && (pageSize != -1));

                // The table name and the "Experience" argument are what DataTableToXmlResponse
                // receives to name the document and its rows.
                dt.TableName = "ArrayOfExperience";
                return WebApiHelper.DataTableToXmlResponse(dt, "Experience", true, paginated, total);
            }
        }

        // [GET ] ../Experiences/model/<GUID> - Returns the Experiences linked to a model
        [Route("model/{id}")]
        [EnableCors("*", "*", "*", "ETag" )]
        [HttpGet]
        public HttpResponseMessage ReturnExperienceListForModel(string id, System.Net.Http.HttpRequestMessage request)
        {
            // Lists the experiences linked to one model. The id is passed to the data layer as
            // given, with no GUID normalisation and no role check, and the same Accept rule as the
            // list action picks JSON or XML.
            string preferMimeType = "application/xml";
            if (request.Headers.Accept != null && request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
            {
                preferMimeType = "application/json";
            }

            string userId = User.Identity.GetUserId();
            string username = User.Identity.GetUserName();
            bool isPM = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("ProgramManager");
            
            VRData vrData = new VRData(UTF8Encoding.UTF8);
            DataTable dt = vrData.GetExperienceFilesForModelDataTable( id );
            dt.TableName = "ArrayOfExperienceFile";

            if (preferMimeType.Contains("application/json"))
            {
                // The JSON path always answers 200, even when the table has no rows.
                string resStr = JsonHelper.SerializeDataTableAsJsonString( dt, false, true, false, true );
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent(resStr, UTF8Encoding.UTF8, "application/json")
                };
            }
            else
            {
                XmlDocument doc = XmlHelper.SerializeDataTableAsXmlDocument( dt, "ExperienceFile", false );
                // Only the XML path can answer 404, and only when the serializer returns no
                // document.
                if(doc == null)
                {
                    return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
                }

                string resStr = XmlHelper.WriteXmlToString( doc, UTF8Encoding.UTF8 );
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent(resStr, UTF8Encoding.UTF8, "application/xml")
                };
            }
        }

        // [HEAD|GET ] ../Experiences/<GUID> - Downloads the actual Experience file
        [Route("{id}")]
        [EnableCors("*", "*", "*", "ETag" )]
        [AcceptVerbs("GET", "HEAD")]
        public HttpResponseMessage ReturnExperienceFile(string id)
        {
            // The id is passed through Guid, so any accepted form, such as upper case or braces,
            // becomes the lower-case hyphenated string that uploads store as ids. A value that
            // does not parse gets a plain 404.
            Guid g;
            if (!Guid.TryParse(id, out g))
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }
            id = g.ToString();
            VRData vrData = new VRData( UTF8Encoding.UTF8 );
            // A missing record and a record whose file is gone from disk both give 404, before any
            // licence or access check runs.
            FileInfo experienceFile = vrData.GetExperienceFile( id );
            if (experienceFile == null || !experienceFile.Exists)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }
            string fileName = experienceFile.Name;

            // The stored type is compared case-insensitively. An Animation experience is refused
            // with 501 and a text message when CanUseAnimation is false, and this happens before
            // the folder access check.
            bool isAnimation = false;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                string type = context.ExperienceFiles.Where(a => a.Id == id).Select(a => a.Type).FirstOrDefault();
                if (string.Compare(type, "Animation", true) == 0)
                {
                    isAnimation = true;
                }
            }

            if(isAnimation && !Global.FlexLicManager.CanUseAnimation)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented)
                {
                    Content = new StringContent("Missing FlexLm license feature", UTF8Encoding.UTF8)
                };
            }

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Folders are found in two steps: from the experience id to its linked model ids
                // through ModelExperiences, then from each model to the folders that hold it
                // through FolderContents, with duplicates removed. For example, if M1 sits in F1
                // and F2 and M2 sits in F2, an experience linked to both yields {F1, F2}.
                string[] folderIds = (context.ModelExperiences.Where(a => a.ExperienceId == id).Select(a => a.ModelId)
                        .SelectMany(m => context.FolderContents.Where(a=>a.ContentId == m), (m,f) => f.FolderId)).Distinct().ToArray();

                // There is no check when the linked models sit in no folder, and the three manager
                // roles skip it as well. Any other caller needs read access to at least one
                // collected folder, or gets 403.
                if (!(folderIds == null || folderIds.Length == 0))
                {
                    if (!(User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("ProgramManager")))
                    {
                        string[] userFolders = FolderHelper.GetFolderIdsUserCanReadFrom(context, User.Identity.GetUserId());

                        if (! folderIds.Any(a => userFolders.Contains(a)) )
                        {
                            return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden)
                            {
                                Content = new StringContent("Please log in with an account with sufficient privileges", UTF8Encoding.UTF8)
                            };
                        }
                    }
                }
            }

            // No ETag is supplied and caching is limited to private caches. The file goes out as
            // octet-stream with no extra headers, and ReturnFileAsHttpResponse gets the current
            // request, which may be GET or HEAD because both verbs route here.
            string eTag = null;

            var cacheControl = new CacheControlHeaderValue() { Private = true };
            var mime = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            var headers = new Dictionary<string, string>(); // lead with nothing
            var ret = WebApiHelper.ReturnFileAsHttpResponse(this.Request, experienceFile, eTag, cacheControl, mime, headers);

            // Access is logged only when the file response has a success status. The entry uses
            // the normalised experience id and the file's name on disk.
            if (ret.IsSuccessStatusCode)
            {
                UsageLogHelper.RecordModelAccessEvent(this.User.Identity.GetUserId(), id, experienceFile.Name);
            }

            return ret;
        }

        // MODEL ID AND FILENAME
        [Route("{modelId}/{expFile}")]
        [EnableCors("*", "*", "*", "ETag")]
        [AcceptVerbs("GET", "HEAD")]
        public HttpResponseMessage ReturnExperienceFileAlso(string modelId, string expFile)
        {
            // Looks up an experience by model id and file name. The model id must parse as a GUID;
            // on failure the raw id is logged as an access failure before the 404.
            Guid g;
            if (!Guid.TryParse(modelId, out g))
            {
                UsageLogHelper.RecordExperienceAccessFailEvent(this.User.Identity.GetUserId(), modelId, null, "Id is not a valid GUID");
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }
            modelId = g.ToString();
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Access is checked against the folders that hold the model itself; the download
                // by experience id reaches folders through the model links instead. A model in no
                // folder needs no folder check, and the manager roles skip it.
                string[] folderIds = context.FolderContents.Where(a => a.ContentId == modelId).Select(a => a.FolderId).Distinct().ToArray();
                if (folderIds.Length > 0 && !(User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("ProgramManager")))
                {
                    string[] userFolders = FolderHelper.GetFolderIdsUserCanReadFrom(context, User.Identity.GetUserId());
                    if (!folderIds.Any(a => userFolders.Contains(a)))
                    {
                        return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden)
                        {
                            Content = new StringContent("Please log in with an account with sufficient privileges", UTF8Encoding.UTF8)
                        };
                    }
                }
            }
            VRData vrData = new VRData(UTF8Encoding.UTF8);
            FileInfo expFileInfo = null;

            string expFileId = null;
            // The first pass adds .exp to each linked record's name and compares it, lower-cased,
            // with the requested file name. For example, expFile Line1.EXP matches a record named
            // line1. If several linked experiences share the name, the query does not say which
            // one comes first.
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Get first exp file for the model with this name
                expFileId = context.ModelExperiences.Where(me => me.ModelId == modelId)
                    .SelectMany(me => context.ExperienceFiles.Where(ef =>
                        ef.Id == me.ExperienceId && ef.Name.ToLower() + ".exp" == expFile.ToLower()), (me,ef) => ef.Id)
                    .FirstOrDefault();

                if (expFileId == null)
                {
                    // When no record name matches, every experience linked to the model is
                    // searched on disk under ExperienceData/<id from ShowGuidInDFormat>, and ids
                    // with no folder are skipped. The first .exp file whose name matches
                    // case-insensitively selects that experience, and both loops stop at that
                    // first hit.
                    var remoteExperiences = context.ModelExperiences.Where(me => me.ModelId == modelId)
                        .SelectMany(me => context.ExperienceFiles.Where(ef => ef.Id == me.ExperienceId), (me,ef) => ef).ToArray();
                    string dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ExperienceData");
                    foreach (var remoteExperience in remoteExperiences)
                    {
                        string fGuid = vrData.ShowGuidInDFormat(remoteExperience.Id);
                        string expDir = Path.Combine(dataDir, fGuid);
                        if (!Directory.Exists(expDir))
                        {
                            continue;
                        }
                        foreach (string path in Directory.GetFiles(expDir, "*.exp"))
                        {
                            if (Path.GetFileName(path).ToLower() == expFile.ToLower())
                            {
                                // The directory-form id, not the record's raw Id, becomes the id
                                // used for the type lookup and the file fetch below.
                                expFileId = fGuid;
                                break;
                            }
                        }
                        if (expFileId != null) break;
                    }
                }
                
            }

            // The licence check runs only once an experience was found. An unresolved name goes on
            // to the 404 below.
            if (expFileId != null)
            {
                bool isAnimation = false;
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    string type = context.ExperienceFiles.Where(a => a.Id == expFileId).Select(a => a.Type).FirstOrDefault();
                    if (string.Compare(type, "Animation", true) == 0)
                    {
                        isAnimation = true;
                    }
                }

                if (isAnimation && !Global.FlexLicManager.CanUseAnimation)
                {
                    return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented)
                    {
                        Content = new StringContent("Missing FlexLm license feature", UTF8Encoding.UTF8)
                    };
                }
            }

            if (expFileId != null)
            {
                expFileInfo = vrData.GetExperienceFile(expFileId);
            }
            // An unresolved name and a resolved id whose file is missing both end here, with a
            // logged failure and a 404.
            if (expFileInfo == null || !expFileInfo.Exists)
            {
                UsageLogHelper.RecordExperienceAccessFailEvent(this.User.Identity.GetUserId(), modelId, null, "Experience file could not be found");
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }


            string eTag = null;
            var cacheControl = new CacheControlHeaderValue() { Private = true };
            var mime = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            var headers = new Dictionary<string, string>(); // lead with nothing
            var ret = WebApiHelper.ReturnFileAsHttpResponse(this.Request, expFileInfo, eTag, cacheControl, mime, headers);
            
            if (ret.IsSuccessStatusCode)
            {
                // A successful download is logged under the model id, not the experience id, with
                // the file's name on disk.
                UsageLogHelper.RecordModelAccessEvent(this.User.Identity.GetUserId(), modelId, expFileInfo.Name);
            }
            return ret;
        }

        // [POST ] ../Experiences - Uploads an Experience file as multipart/form-data, for which at a minimum the Name must be given.

        [Route("")]
        [EnableCors("*", "*", "*", "ETag" )]
        [HttpPost]
        public async Task<HttpResponseMessage> ReceiveExperienceData(HttpRequestMessage request)
        {
            // The checks run in a fixed order: anonymous callers, an empty body, role membership,
            // then the multipart content type. Each one returns the helper's response, or 415,
            // before anything touches disk.
            var response = WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, 
                    "Admin",
                    "CadFileUploader",
                    "MetadataUploader",
                    "SubAdmin", 
                    "ProgramManager");
            if(response != null)
            {
                return response;
            }

            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.UnsupportedMediaType)
                {
                    Content = new StringContent("MimeType must be multipart/form-data")
                };
                return response;
            }

            // lets get base data directory
            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            // The ExperienceData root is created on first use. A fresh GUID is then drawn until it
            // names a directory that does not exist yet, so the upload lands in its own empty
            // folder, whose name is also the new experience's id.
            string expDataDir = Path.Combine(dataDir, "ExperienceData");
            if (!Directory.Exists(expDataDir))
            {
                Directory.CreateDirectory(expDataDir);
            }

            // and gen a GUID for this new file.
            string fileGuid;
            string outputDir;
            bool outputDirExists = false;
            do
            {
                fileGuid = Guid.NewGuid().ToString();
                outputDir = Path.Combine(expDataDir, fileGuid);
                outputDirExists = Directory.Exists(outputDir);
            }
            while (outputDirExists);
            Directory.CreateDirectory(outputDir);

            // This table becomes the JSON body. It holds one row per stored upload, with id, name,
            // size and the optional info and error columns.
            DataTable dt = new DataTable("files");
            dt.Columns.Add("id");
            dt.Columns.Add("name");
            dt.Columns.Add("size", typeof( int ));
            dt.Columns.Add("info");
            dt.Columns.Add("error");

            // The provider writes incoming file parts into outputDir and collects the other fields
            // as FormData. The continuation runs after reading has ended and builds the whole
            // response, so all later steps, database work included, happen inside it.
            var streamProvider = new CustomMultipartFormDataStreamProvider(outputDir);
            return await request.Content.ReadAsMultipartAsync( streamProvider ).ContinueWith<HttpResponseMessage>(t =>
                {
                    // A faulted or cancelled read logs the exception and returns 500 with both
                    // flags in the text, e.g. "Upload failed.Faulted = True, Canceled = False".
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        string faultReason = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
                        ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                        {
                            Content = new StringContent("Upload failed." + faultReason, UTF8Encoding.UTF8)
                        };
                        return response;
                    }

                    NameValueCollection nvc = streamProvider.FormData;

                    // Only the first value of each field is used. Models wins over Model, which is
                    // read only when Models is absent or blank, so an upload links at most one
                    // model, while the edit action accepts several.
                    string name = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
                    string type = WebApiHelper.GetValuesFromNvc(nvc, "Type").FirstOrDefault();
                    string description = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
                    string modelId = WebApiHelper.GetValuesFromNvc(nvc, "Models").FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(modelId))
                    {
                        modelId = WebApiHelper.GetValuesFromNvc(nvc, "Model").FirstOrDefault();
                    }
                    string expId = WebApiHelper.GetValuesFromNvc(nvc, "Id").FirstOrDefault();
                    string overwriteString = WebApiHelper.GetValuesFromNvc(nvc, "Overwrite").FirstOrDefault();
                    bool overwrite = false;
                    // Overwrite is true only for a value that TryParse reads as true, such as
                    // "true" or "True". A value of "1" leaves it false.
                    bool.TryParse( overwriteString, out overwrite );

                    // At least one file part is required. Only FileData[0] is used from here on.
                    if (streamProvider.FileData.Count <= 0)
                    {
                        response = new HttpResponseMessage(HttpStatusCode.BadRequest)
                        {
                            Content = new StringContent("No files received", UTF8Encoding.UTF8)
                        };
                        return response;
                    }

                    List<string> requiredFieldsMissing = new List<string>();
                    bool requiredFieldsFilled = true;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        requiredFieldsMissing.Add("Name is required");
                        requiredFieldsFilled = false;
                    }

                    // When the RejectExperienceIfNameIsInvalidFilename setting parses as true, the
                    // name is checked with a fresh 36-character GUID string in front of it. A
                    // missing or unparseable setting turns the check off.
                    bool rejectInvalidNames = false;
                    bool.TryParse(ConfigurationManager.AppSettings["RejectExperienceIfNameIsInvalidFilename"], out rejectInvalidNames);
                    if (rejectInvalidNames)
                    {
                        string[] errs = new string[0];
                        if (!WebApiHelper.IsValidWindowsFilename(Guid.NewGuid().ToString() + name, out errs))
                        {
                            requiredFieldsMissing.Add("Name must be usable as a valid Windows filename");
                            requiredFieldsFilled = false;
                        }
                    }

                    // A blank type is stored as null rather than as whitespace.
                    if (string.IsNullOrWhiteSpace(type))
                    {
                        type = null;
                    }

                    // All gathered messages are joined with ". " into one 400 body. Unlike the
                    // edit action, only Name is required here.
                    if (!requiredFieldsFilled)
                    {
                        response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        string missingMsg = string.Join(". ", requiredFieldsMissing );
                        response.Content = new StringContent(missingMsg, UTF8Encoding.UTF8);
                        return response;
                    }


                    // An Animation type, in any case, is refused with 501 when CanUseAnimation is
                    // false, and the first received file is deleted before the response.
                    if (string.Compare(type, "Animation", true) == 0 && !Global.FlexLicManager.CanUseAnimation)
                    {
                        response = new HttpResponseMessage(HttpStatusCode.NotImplemented)
                        {
                            Content = new StringContent("Missing FlexLm license feature", UTF8Encoding.UTF8)
                        };
                        File.Delete(streamProvider.FileData[0].LocalFileName);
                        return response;
                    }

                    // Get the file we just put out there
                    string inputFile = streamProvider.FileData[0].LocalFileName;
                    string error = "";

                    // All metadata work below shares one context. The received file stays where
                    // the provider wrote it, in the new GUID folder, unless the overwrite step
                    // copies it elsewhere.
                    using (ApplicationDbContext context = new ApplicationDbContext())
                    {
                        // Lets generate some info about this experience
                        FileInfo fileInfo = new FileInfo(inputFile);

                        // lets see if we already have an experience with the provided Id
                        ExperienceFile experienceFile = null;
                        // An explicit Id picks the record to overwrite. Without an Id, the newest
                        // experience by ModifiedDate that has exactly this name and is linked to
                        // the given model is reused. If neither lookup finds a record, overwrite
                        // is switched off and a new record is made. If overwrite is on but neither
                        // Id nor model was sent, no lookup runs, overwrite stays true, and the new
                        // record's Id equals fileGuid, so the copy step below is skipped.
                        if (overwrite)
                        {
                            if (expId != null)
                            {
                                experienceFile = context.ExperienceFiles.Where(a => a.Id == expId).FirstOrDefault();
                                if (experienceFile != null)
                                {
                                    UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "Overwrite", true, 1, this.User.Identity.GetUserId(), "Found existing experience with given id");
                                }
                                else
                                {
                                    UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "Overwrite", true, 1, this.User.Identity.GetUserId(), "Existing experience not found with given Id, will save as anew experience");
                                    overwrite = false;
                                }
                            }
                            else if( modelId != null && name != null )
                            {
                                // lets see if we already have an experience with the same name and modelId
                                experienceFile = context.ModelExperiences.Where(a => a.ModelId == modelId)
                                    .SelectMany(a => context.ExperienceFiles.Where(e => e.Id == a.ExperienceId && e.Name == name), (a,e) => e)
                                    .OrderByDescending(e => e.ModifiedDate).Select(e=>e).FirstOrDefault();
                                if (experienceFile != null)
                                {
                                    UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "Overwrite", true, 1, this.User.Identity.GetUserId(), "Found existing experience with given name/modelId combo");
                                }
                                else
                                {
                                    UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "Overwrite", true, 1, this.User.Identity.GetUserId(), "Existing experience not found with given Id or name/modelId combo, will save as a new experience");
                                    overwrite = false;
                                }
                            }
                        }

                        // A new record takes the fresh folder's GUID as its Id and gets its dates
                        // and size from the received file. A reused record keeps its Id and
                        // CreatedDate and has its other fields replaced, so a missing Description
                        // or Type in the form clears the stored value.
                        if (experienceFile == null)
                        {
                            // this will be a new experience, save metadata about it to database
                            experienceFile = new ExperienceFile()
                            {
                                Id = fileGuid,
                                Name = name,
                                Type = type,
                                Description = description,
                                CreatedDate = fileInfo.CreationTime,
                                ModifiedDate = fileInfo.LastWriteTime,
                                FileSize = fileInfo.Length,
                            };
                            context.ExperienceFiles.Add(experienceFile);
                            context.SaveChanges();
                        }
                        else
                        {
                            experienceFile.Name = name;
                            experienceFile.Type = type;
                            experienceFile.Description = description;
                            experienceFile.ModifiedDate = fileInfo.LastWriteTime;
                            experienceFile.FileSize = fileInfo.Length;
                            context.SaveChanges();
                        }

                        // if we are overwriting a existing file
                        if(overwrite && experienceFile != null && experienceFile.Id != fileGuid)
                        {
                            // Move file into designated experience folder
                            // DELETE THE CONTENT DIRECTORY AND CREATE A NEW ONE
                            string existingExpFileStructDir = Path.Combine(expDataDir, experienceFile.Id);
                            // Replacing an existing experience deletes its folder and everything
                            // in it, recreates it, and copies the received file in under the
                            // provider's file name. Any exception retries the whole sequence, up
                            // to 10 attempts with a 500 ms pause between them: at most 9 pauses,
                            // or 4.5 s of waiting.
                            string destFilePath = Path.Combine(existingExpFileStructDir, Path.GetFileName(inputFile));
                            int tryCt = 0;
                            int tryMax = 10;
                            bool success = false;
                            Exception exp = null;
                            while (!success && tryCt < tryMax)
                            {
                                try
                                {
                                    if (Directory.Exists(existingExpFileStructDir))
                                    {
                                        Directory.Delete(existingExpFileStructDir, true);
                                    }
                                    Directory.CreateDirectory(existingExpFileStructDir);

                                    // check if the file already exists
                                    if (Directory.GetFiles(existingExpFileStructDir, "*.exp").Where(a => string.Compare(a, destFilePath) == 0).Any())
                                    {
                                        File.Copy(inputFile, destFilePath, true);
                                    }
                                    else
                                    {
                                        File.Copy(inputFile, destFilePath );
                                    }
                                    success = true;
                                }
                                catch (Exception ex)
                                {
                                    exp = ex;
                                    tryCt++;
                                    if (tryCt < tryMax)
                                    {
                                        Thread.Sleep(500);
                                    }
                                }
                            }

                            

                            // On success, fileGuid switches to the existing experience's id, so
                            // the layout counts, the JT submission, the upload log and the
                            // response row all refer to the replaced experience. After the last
                            // failed attempt, the final exception's type and message are logged
                            // and returned with a 500.
                            if (success)
                            {
                                fileGuid = experienceFile.Id;
                            }
                            else
                            {
                                string errMess = string.Format("Failed to replace experience {0}. [{1}]: {2}", experienceFile.Id, exp.GetType().Name, exp.Message);
                                UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "OverwriteError", true, 1, this.User.Identity.GetUserId(), errMess);
                                response = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
                                {
                                    Content = new StringContent(errMess, UTF8Encoding.UTF8)
                                };
                                return response;
                            }
                        }

                        // Add this experience to our model experience link table
                        if (modelId != null)
                        {
                            // A model link is added only when this exact model and experience pair
                            // is missing, so repeated uploads to the same model add no duplicate
                            // rows. modelId is used as sent, with no GUID normalisation.
                            ModelExperience me = context.ModelExperiences.Where(a => a.ModelId == modelId && a.ExperienceId == experienceFile.Id).FirstOrDefault();
                            if (me == null)
                            {
                                me = new ModelExperience()
                                {
                                    ExperienceId = experienceFile.Id,
                                    ModelId = modelId
                                };
                                context.ModelExperiences.Add(me);
                                context.SaveChanges();
                            }
                        }

                        // save the renderer recommendations for this experience
                        List<KeyValuePair<string,string>> rends = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc( nvc );
                        string userName = this.User.Identity.GetUserName();
                        rends.Add(new KeyValuePair<string, string>("Uploaded By", userName));
                        RendererRecommendationHelper.UpdateExperienceRendererRecommendations( context, experienceFile.Id, rends, true );
                    }

                    // ok now lets see what pieces this experience contains (e.g. if is layout)
                    string additionalInfo = string.Empty;
                    // These type comparisons are exact and case-sensitive, unlike the Animation
                    // test, so a type of "productionlayout" skips the analysis. The layout is read
                    // from the provider's copy of the file, which is still at inputFile even after
                    // an overwrite.
                    if (type == "ProductionLayout" || type == "FactoryLayout")
                    {
                        Layout layout = null;
                        if (ExperienceDataHelper.ReadLayoutXmlFromExperienceFile( inputFile,
                            ref layout ))
                        {
                            if (layout.Components != null)
                            {
                                using (ApplicationDbContext expcontext = new ApplicationDbContext())
                                {
                                    // update our layout file <-> database link table
                                    ExperienceDataHelper.UpdateLayoutComponentCounts(expcontext, fileGuid, layout);

                                    // Each component is checked against the database. A slice-file
                                    // component needs its own id among OutputFiles and its base
                                    // model among ModelFiles; any other component needs its id
                                    // among ModelFiles. Each failure adds one line naming the
                                    // component and the id that was not found.
                                    List<string> unknownParts = new List<string>();
                                    foreach (LayoutComponent comp in layout.Components)
                                    {
                                        string comp_guid = comp.GUID.ToString();
                                        if (comp is LayoutComponentSliceFile)
                                        {
                                            string baseModelGuid = ((LayoutComponentSliceFile)comp).BaseModelGUID.ToString();
                                            if (!expcontext.OutputFiles.Where(a => a.Id == comp_guid).Any())
                                            {
                                                unknownParts.Add(string.Format("Sliced model output '{0}' (Id={1})", comp.Name, comp_guid));
                                            }
                                            else if (!expcontext.ModelFiles.Where(a => a.Id == baseModelGuid).Any())
                                            {
                                                unknownParts.Add(string.Format("Sliced model output base model '{0}' (Id={1})", comp.Name, baseModelGuid));
                                            }
                                        }
                                        else
                                        {
                                            if (!expcontext.ModelFiles.Where(a => a.Id == comp_guid).Any())
                                            {
                                                unknownParts.Add(string.Format("Model '{0}' (Id={1})", comp.Name, comp_guid));
                                            }
                                        }
                                    }
                                    // Worked example: 5 components with 2 missing give "Of the 5
                                    // components referenced in this experience 3 were found on
                                    // this server.", then a newline, "Missing components:" and one
                                    // line per missing entry. Exactly one found component changes
                                    // "were" to "was".
                                    int allPartsCt = layout.Components.Count();
                                    int unknownPartsCt = unknownParts.Count;
                                    additionalInfo = string.Format("Of the {0} components referenced in this experience {1} {2} found on this server.",
                                        allPartsCt, allPartsCt - unknownPartsCt, allPartsCt - unknownPartsCt == 1 ? "was" : "were");
                                    if (unknownPartsCt > 0)
                                    {
                                        additionalInfo += string.Format("\nMissing components:\n{0}", string.Join("\n", unknownParts));
                                    }
                                }
                            }
                            else
                            {
                                // A layout that parses but has a null component list gets this
                                // note. A file that cannot be read as a layout leaves
                                // additionalInfo empty, and the usage entry below is still
                                // written.
                                additionalInfo += string.Format("Experience has no components.");
                            }
                            
                        }
                        UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "ProductionLayout", true, 1, this.User.Identity.GetUserId(), additionalInfo);

                        string autoConvertProdLayoutConfigVal = ConfigurationManager.AppSettings["AutomaticallyCreateJtFilesFromUploadedProductionLayoutExperiences"];
                        bool autoConvertProdLayout = false;
                        bool.TryParse(autoConvertProdLayoutConfigVal, out autoConvertProdLayout);
                        if (autoConvertProdLayout)
                        {
                            string tpBaseUrl = ((Global.ServerUrlForTpm != null) ? Global.ServerUrlForTpm : request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~"));
                            int tpmJobId = ExperienceDataHelper.SubmitProdOrDesRevExpForJtConversion(fileGuid, tpBaseUrl);
                            UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "ProductionLayoutToJT", true, 1, this.User.Identity.GetUserId(), tpmJobId.ToString());
                        }
                    }
                    else if (type == "DesignReview")
                    {
                        // A design review file is reduced to a list of referenced model names, and
                        // each name is looked up by exact Name among ModelFiles. A name that
                        // appears twice in the list is checked and counted twice.
                        List<string> models;
                        ExperienceDataHelper.ReadComponentNamesCountsFromDesignReviewFile(inputFile, out models);
                        List<string> unfoundModelNames = new List<string>();

                        using (ApplicationDbContext expcontext = new ApplicationDbContext())
                        {
                            foreach (string refModelName in models)
                            {
                                bool modelNameFound = expcontext.ModelFiles.Where(a => a.Name == refModelName).Any();
                                if (!modelNameFound)
                                {
                                    unfoundModelNames.Add(refModelName);
                                }
                            }
                        }
                        // The summary format matches the layout one, counted in models. For
                        // example, 4 names with 1 unknown give "... 3 were found on this server."
                        // followed by the missing name.
                        int allPartsCt = models.Count;
                        int unknownPartsCt = unfoundModelNames.Count;
                        additionalInfo = string.Format("Of the {0} models referenced in this experience {1} {2} found on this server.",
                            allPartsCt, allPartsCt - unknownPartsCt, allPartsCt - unknownPartsCt == 1 ? "was" : "were");
                        if (unknownPartsCt > 0)
                        {
                            additionalInfo += string.Format("\nMissing models:\n{0}", string.Join("\n", unfoundModelNames));
                        }
                        UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "DesignReview", true, 1, this.User.Identity.GetUserId(), additionalInfo);
                        
                        string autoConvertDesRevConfigVal = ConfigurationManager.AppSettings["AutomaticallyCreateJtFilesFromUploadedDesignReviewExperiences"];
                        bool autoConvertDesRev = false;
                        bool.TryParse(autoConvertDesRevConfigVal, out autoConvertDesRev);
                        if (autoConvertDesRev)
                        {
                            string tpBaseUrl = ((Global.ServerUrlForTpm != null) ? Global.ServerUrlForTpm : request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~"));
                            int tpmJobId = ExperienceDataHelper.SubmitProdOrDesRevExpForJtConversion(fileGuid, tpBaseUrl);
                            UsageLogHelper.AddUsageLogEntry("ExperienceUpload", "DesignReviewToJT", true, 1, this.User.Identity.GetUserId(), tpmJobId.ToString());
                        }
                    }

                    // The upload event is logged under fileGuid, which after a successful
                    // overwrite is the existing experience's id, together with the provider's file
                    // name.
                    UsageLogHelper.RecordFileUploadEvent( User.Identity.GetUserId(), fileGuid, Path.GetFileName(inputFile), null );

                    // A response row is added only if the received file still exists; otherwise
                    // the 200 response carries an empty list. The size is the file length in
                    // bytes.
                    FileInfo finalUploadSrcInfo = new FileInfo(inputFile);
                    if(finalUploadSrcInfo.Exists)
                    {
                        DataRow row = dt.NewRow();
                        row["id"] = fileGuid;
                        row["name"] = finalUploadSrcInfo.Name;
                        row["size"] = finalUploadSrcInfo.Length;
                        if(!string.IsNullOrWhiteSpace(additionalInfo))
                        {
                            row["info"] = additionalInfo;
                        }
                        if(! string.IsNullOrWhiteSpace(error))
                        {
                            row["error"] = error;
                        }
                        dt.Rows.Add(row);
                    }

                    // StringContent with no media type defaults to text/plain, so the JSON body
                    // goes out under that content type.
                    string json = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);

                    response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                                    {
                                        Content = new StringContent(json, UTF8Encoding.UTF8)
                                    };
                    return response;
                }
                );
        }

        // [PUT  ] ../Experiences/<GUID> - Edits an Experience, for which at a minimum the Name and Type must be given.

        [Route("{id}")]
        [EnableCors("*", "*", "*", "ETag" )]
        [HttpPut]
        public HttpResponseMessage EditExperienceData(string id, HttpRequestMessage request)
        {
            // Edits metadata and model links. Unlike the upload, there is no separate
            // anonymous-user redirect; the role helper runs first, then the null-content check.
            HttpResponseMessage response = null;

            string[] allowedRoles = new string[] { "Admin", "CadFileUploader", "MetadataUploader", "SubAdmin", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole( this.User, allowedRoles );
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            // The body may be url-encoded form data, multipart, or JSON with exactly the media
            // type application/json. Any other type leaves nvc null, and it is passed to
            // GetValuesFromNvc as it is.
            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string name = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            string type = WebApiHelper.GetValuesFromNvc(nvc, "Type").FirstOrDefault();
            string description = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
            // All values of Models are kept, and Model is read only when Models gives none, so one
            // edit can link several models.
            string[] modelIds = WebApiHelper.GetValuesFromNvc(nvc, "Models");
            if (modelIds.Length == 0)
            {
                modelIds = WebApiHelper.GetValuesFromNvc(nvc, "Model");
            }

            // clean/reformat input ids
            for (int i = 0; i < modelIds.Length; i++)
            {
                // Each model id is normalised to the lower-case hyphenated form. An unparseable
                // entry becomes null in its slot instead of being removed, so the array keeps its
                // length.
                Guid g;
                if (Guid.TryParse(modelIds[i], out g))
                {
                    modelIds[i] = g.ToString();
                }
                else
                {
                    modelIds[i] = null;
                }
            }
            {
                // The route id gets the same normalisation. An invalid id becomes null and is then
                // reported as a missing Id.
                Guid g;
                if (Guid.TryParse(id, out g))
                {
                    id = g.ToString();
                }
                else
                {
                    id = null;
                }
            }

            List<string> requiredFieldsMissing = new List<string>();
            bool requiredFieldsFilled = true;
            if (string.IsNullOrWhiteSpace(id))
            {
                requiredFieldsMissing.Add("(Experience) Id is required");
                requiredFieldsFilled = false;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                requiredFieldsMissing.Add("Name is required");
                requiredFieldsFilled = false;
            }

            bool rejectInvalidNames = false;
            bool.TryParse(ConfigurationManager.AppSettings["RejectExperienceIfNameIsInvalidFilename"], out rejectInvalidNames);
            if (rejectInvalidNames)
            {
                string[] errs = new string[0];
                if (!WebApiHelper.IsValidWindowsFilename(Guid.NewGuid().ToString() + name, out errs))
                {
                    requiredFieldsMissing.Add("Name must be usable as a valid Windows filename");
                    requiredFieldsFilled = false;
                }
            }

            // Unlike the upload, Type is required here. All missing-field messages are gathered
            // before the single 400 answer.
            if (string.IsNullOrWhiteSpace(type))
            {
                requiredFieldsMissing.Add("(Experience) Type is required");
                requiredFieldsFilled = false;
            }

            if (!requiredFieldsFilled)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                string missingMsg = string.Join(". ", requiredFieldsMissing);
                response.Content = new StringContent(missingMsg, UTF8Encoding.UTF8);
                return response;
            }

            if (string.Compare(type, "Animation", true) == 0 && !Global.FlexLicManager.CanUseAnimation)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented)
                {
                    Content = new StringContent("Missing FlexLm license feature", UTF8Encoding.UTF8)
                };
                return response;
            }

            using (ApplicationDbContext context = new ApplicationDbContext())
            {

                // An id with no record creates a new record without size or dates, so an edit can
                // register metadata for an experience id not yet stored. An existing record gets
                // Name, Type and Description replaced and keeps its size and dates.
                ExperienceFile ef = context.ExperienceFiles.Where(a => a.Id == id).FirstOrDefault();
                if (ef != null)
                {
                    ef.Name = name;
                    ef.Type = type;
                    ef.Description = description;
                }
                else
                {
                    ef = new ExperienceFile()
                    {
                        Id = id,
                        Name = name,
                        Type = type,
                        Description = description,
                    };
                    context.ExperienceFiles.Add(ef);
                }

                // insert all models passed in
                foreach (string modelId in modelIds)
                {
                    // Each listed model is linked if it is not already, and then links to models
                    // outside the list are removed. Because the removal sits inside the loop, an
                    // empty model list leaves all existing links untouched, while a list of [M1]
                    // leaves M1 as the only linked model.
                    if (context.ModelExperiences.Where(a => a.ExperienceId == id && a.ModelId == modelId).FirstOrDefault() == null)
                    {
                        ModelExperience me_new = new ModelExperience()
                        {
                            ExperienceId = id,
                            ModelId = modelId
                        };
                        context.ModelExperiences.Add(me_new);
                    }
                    ModelExperience[] oldMes = context.ModelExperiences.Where(a => a.ExperienceId == id && !modelIds.Contains(a.ModelId)).ToArray();
                    context.ModelExperiences.RemoveRange(oldMes);
                }

                // All record and link changes are saved in one call. The recommendations are
                // updated afterwards, and the true argument replaces any existing ones.
                context.SaveChanges();

                List<KeyValuePair<string, string>> rends = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);
                RendererRecommendationHelper.UpdateExperienceRendererRecommendations(context, id, rends, true);

            }

            response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("Experience edit successful", UTF8Encoding.UTF8)
            };
            return response;
        }

        // [DELETE ] ../Experiences - Deletes the Experiences whose Ids are given in the content.
        [Route("")]
        [EnableCors("*", "*", "*", "ETag" )]
        [AcceptVerbs("DELETE")]
        public HttpResponseMessage DeleteExperienceFiles( HttpRequestMessage request )
        {
            HttpResponseMessage response = null;

            string[] allowedRoles = new string[] { "Admin", "CadFileUploader", "MetadataUploader", "SubAdmin", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, allowedRoles);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection parameters = null;
            if (request.Content.IsFormData())
            {
                parameters = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                parameters = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                parameters = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Id may appear several times. Each value is normalised to GUID form, and invalid ones
            // become null and are skipped in the delete loop.
            string[] ids = WebApiHelper.GetValuesFromNvc(parameters, "Id");
            string deleteOutputString = WebApiHelper.GetValuesFromNvc(parameters, "DeleteOutput").FirstOrDefault();
            // DeleteOutput is true whenever a value is present and is not a boolean false. Absent
            // gives false, "false" gives false, "true" gives true, and "yes" gives true, because
            // only a successful parse to false turns it off.
            bool deleteExternalExpFiles = deleteOutputString != null && !(bool.TryParse(deleteOutputString, out bool deleteOutputParsed) && !deleteOutputParsed);

            int idct = ids.Count();
            for (int i = 0; i < idct; i++)
            {
                Guid g;
                if (Guid.TryParse(ids[i], out g))
                {
                    ids[i] = g.ToString();
                }
                else
                {
                    ids[i] = null;
                }
            }

            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            string expDataDir = Path.Combine(dataDir, "ExperienceData");

            // idct counts every Id, malformed ones included, so a body whose only Id is malformed
            // reaches the 200 answer with nothing deleted. Only a body with no Id field gets the
            // 400.
            if (idct > 0)
            {
                string userId = User.Identity.GetUserId();

                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    for (int i = 0; i < idct; i++)
                    {
                        string id = ids[i];
                        if (id == null) continue;

                        // Each valid id is passed to FolderHelper.DeleteExperience with the
                        // caller's user id and the DeleteOutput flag. A single SaveChanges follows
                        // the loop.
                        FolderHelper.DeleteExperience(context, userId, id, deleteExternalExpFiles);
                    }
                    context.SaveChanges();
                }

                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent("Experience deletion successful", UTF8Encoding.UTF8)
                };
            }
            else
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest)
                {
                    Content = new StringContent("Invalid input")
                };
            }

            return response;
        }

        /// <summary>
        /// Any signed-in caller may read the recommendations for an id, which is passed as given.
        /// JSON or XML is chosen by the same Accept rule as the list action.
        /// </summary>
        [Route("{id}/RendererRecommendations")]
        [EnableCors("*", "*", "*", "ETag" )]
        [AcceptVerbs( "GET" )]
        public HttpResponseMessage GetRendererRecommendations(string id, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectAnonymousUsers( this.User );
            if ( response != null )
            {
                return response;
            }

            string preferMimeType = "application/xml";
            if ( request.Headers.Accept != null && request.Headers.Accept.Where( a => a.MediaType == "application/json" ).Any() )
            {
                preferMimeType = "application/json";
            }
            
            DataTable dt = null;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                dt = RendererRecommendationHelper.GetExperienceRendererRecommendationsDataTable( context, id, true );
            }
            // The Id column is dropped from the table before serializing, so both formats carry
            // only the remaining columns.
            dt.Columns.Remove("Id");
            dt.TableName = "ArrayOfRendererRecommendation";
            if ( preferMimeType.Contains( "application/json" ) )
            {
                response = WebApiHelper.DataTableToJsonResponse(dt, false, 0, true); // ; charset=utf-8 removed from application/json
            }
            else
            {
                dt.TableName = "ArrayOfRendererRecommendation";
                response = WebApiHelper.DataTableToXmlResponse(dt, "RendererRecommendation", true, false, 0);
            }
            return response;
        }

        [Route("{id}/RendererRecommendations")]
        [EnableCors("*", "*", "*", "ETag" )]
        [HttpPost]
        public HttpResponseMessage UpdateRendererRecommendations(string id, HttpRequestMessage request )
        {
            HttpResponseMessage response = null;

            // ContentPropertyEditor is accepted here in addition to the roles that the other write
            // actions allow.
            string[] allowedRoles = new string[] { "Admin", "CadFileUploader", "MetadataUploader", "ContentPropertyEditor", "SubAdmin", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, allowedRoles);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // RemoveExisting defaults to false, and only a value TryParse reads as true turns it
            // on. The usage log records how many entries were parsed and the flag's value.
            bool removeExisting = false;
            bool.TryParse(WebApiHelper.GetValuesFromNvc(nvc, "RemoveExisting").FirstOrDefault(), out removeExisting);

            List<KeyValuePair<string, string>> rends = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                RendererRecommendationHelper.UpdateExperienceRendererRecommendations(context, id, rends, removeExisting );
            }

            UsageLogHelper.AddUsageLogEntry( "RendererRecommendations", "UpdateForExperience", true, 2, this.User.Identity.GetUserId(),
                string.Format( "Saved {0} entries (remove existing = {1})", rends.Count, removeExisting ) );

            response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("RendererRecommendations update successful", UTF8Encoding.UTF8)
            };

            return response;
        }

        /// <summary>
        /// Creates a layout experience from form fields, with no file upload: a required name, plus
        /// optional description, models and renderer recommendations. Like the FactoryLayout route,
        /// it calls CreateFactoryLayoutExperience with false as the fourth argument and answers
        /// with plain "Ok".
        /// </summary>
        [Route("ProductionLayout")]
        [EnableCors("*", "*", "*", "ETag" )]
        [HttpPost]
        public HttpResponseMessage NewProductionLayoutExperience(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            string[] allowedRoles = new string[] { "Admin", "CadFileUploader", "MetadataUploader", "SubAdmin", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, allowedRoles);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            string expDataDir = Path.Combine(dataDir, "ExperienceData");
            if (!Directory.Exists(expDataDir))
            {
                Directory.CreateDirectory(expDataDir);
            }

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string name = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            string description = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
            // Model ids are passed on as received, with none of the GUID normalisation that the
            // edit action applies.
            string[] modelIds = WebApiHelper.GetValuesFromNvc(nvc, "Models");
            if (modelIds.Length == 0)
            {
                modelIds = WebApiHelper.GetValuesFromNvc(nvc, "Model");
            }
            List<KeyValuePair<string,string>> rends = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

            List<string> requiredFieldsMissing = new List<string>();
            bool requiredFieldsFilled = true;
            if (string.IsNullOrWhiteSpace(name))
            {
                requiredFieldsMissing.Add("Name is required");
                requiredFieldsFilled = false;
            }

            bool rejectInvalidNames = false;
            bool.TryParse( ConfigurationManager.AppSettings["RejectExperienceIfNameIsInvalidFilename"], out rejectInvalidNames );
            if(rejectInvalidNames)
            {
                string[] errs = new string[0];
                if(!WebApiHelper.IsValidWindowsFilename( Guid.NewGuid().ToString() + name, out errs ))
                {
                    requiredFieldsMissing.Add( "Name must be usable as a valid Windows filename" );
                    requiredFieldsFilled = false;
                }
            }

            if (!requiredFieldsFilled)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                string missingMsg = string.Join(". ", requiredFieldsMissing);
                response.Content = new StringContent(missingMsg, UTF8Encoding.UTF8);
                return response;
            }

            string eeId = null;

            ExperienceDataHelper.CreateFactoryLayoutExperience(name, description, modelIds, false, rends, ref eeId);

            response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("Ok")
            };

            return response;
        }

        /// <summary>
        /// Creates a factory layout experience. Its body parsing, validation and helper call are
        /// the same as in the ProductionLayout action.
        /// </summary>
        [Route("FactoryLayout")]
        [EnableCors("*", "*", "*", "ETag" )]
        [HttpPost]
        public HttpResponseMessage NewFactoryLayoutExperience(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            string[] allowedRoles = new string[] { "Admin", "CadFileUploader", "MetadataUploader", "SubAdmin", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, allowedRoles);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            string expDataDir = Path.Combine(dataDir, "ExperienceData");
            if (!Directory.Exists(expDataDir))
            {
                Directory.CreateDirectory(expDataDir);
            }

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string name = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            string description = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
            string[] modelIds = WebApiHelper.GetValuesFromNvc(nvc, "Models");
            if (modelIds.Length == 0)
            {
                modelIds = WebApiHelper.GetValuesFromNvc(nvc, "Model");
            }
            List<KeyValuePair<string, string>> rends = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

            List<string> requiredFieldsMissing = new List<string>();
            bool requiredFieldsFilled = true;
            if (string.IsNullOrWhiteSpace(name))
            {
                requiredFieldsMissing.Add("Name is required");
                requiredFieldsFilled = false;
            }

            bool rejectInvalidNames = false;
            bool.TryParse(ConfigurationManager.AppSettings["RejectExperienceIfNameIsInvalidFilename"], out rejectInvalidNames);
            if (rejectInvalidNames)
            {
                string[] errs = new string[0];
                if (!WebApiHelper.IsValidWindowsFilename(Guid.NewGuid().ToString() + name, out errs))
                {
                    requiredFieldsMissing.Add("Name must be usable as a valid Windows filename");
                    requiredFieldsFilled = false;
                }
            }

            if (!requiredFieldsFilled)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                string missingMsg = string.Join(". ", requiredFieldsMissing);
                response.Content = new StringContent(missingMsg, UTF8Encoding.UTF8);
                return response;
            }

            string eeId = null;

            ExperienceDataHelper.CreateFactoryLayoutExperience(name, description, modelIds, false, rends, ref eeId);

            response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("Ok")
            };

            return response;
        }

        /// <summary>
        /// Design review version of the layout creators: same inputs and checks, but the experience
        /// is built by CreateDesignReviewExperience.
        /// </summary>
        [Route( "DesignReview" )]
        [EnableCors( "*", "*", "*", "ETag" )]
        [HttpPost]
        public HttpResponseMessage NewDesignReviewExperience( HttpRequestMessage request )
        {
            HttpResponseMessage response = null;

            string[] allowedRoles = new string[] { "Admin", "CadFileUploader", "MetadataUploader", "SubAdmin", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole( this.User, allowedRoles );
            if ( response != null )
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent( request );
            if ( response != null )
            {
                return response;
            }

            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            string expDataDir = Path.Combine( dataDir, "ExperienceData" );
            if ( !Directory.Exists( expDataDir ) )
            {
                Directory.CreateDirectory( expDataDir );
            }

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection nvc = null;
            if ( request.Content.IsFormData() )
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData( request.Content );
            }
            else if ( request.Content.IsMimeMultipartContent() )
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData( request.Content );
            }
            else if ( contentType == "application/json" )
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData( request.Content );
            }

            string name = WebApiHelper.GetValuesFromNvc( nvc, "Name" ).FirstOrDefault();
            string description = WebApiHelper.GetValuesFromNvc( nvc, "Description" ).FirstOrDefault();
            string[] modelIds = WebApiHelper.GetValuesFromNvc( nvc, "Models" );
            if ( modelIds.Length == 0 )
            {
                modelIds = WebApiHelper.GetValuesFromNvc( nvc, "Model" );
            }
            List<KeyValuePair<string, string>> rends = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc( nvc );

            List<string> requiredFieldsMissing = new List<string>();
            bool requiredFieldsFilled = true;
            if ( string.IsNullOrWhiteSpace( name ) )
            {
                requiredFieldsMissing.Add( "Name is required" );
                requiredFieldsFilled = false;
            }

            bool rejectInvalidNames = false;
            bool.TryParse( ConfigurationManager.AppSettings["RejectExperienceIfNameIsInvalidFilename"], out rejectInvalidNames );
            if ( rejectInvalidNames )
            {
                string[] errs = new string[0];
                if ( !WebApiHelper.IsValidWindowsFilename( Guid.NewGuid().ToString() + name, out errs ) )
                {
                    requiredFieldsMissing.Add( "Name must be usable as a valid Windows filename" );
                    requiredFieldsFilled = false;
                }
            }

            if ( !requiredFieldsFilled )
            {
                response = new HttpResponseMessage( HttpStatusCode.BadRequest );
                string missingMsg = string.Join( ". ", requiredFieldsMissing );
                response.Content = new StringContent( missingMsg, UTF8Encoding.UTF8 );
                return response;
            }

            string eeId = null;

            ExperienceDataHelper.CreateDesignReviewExperience( name, description, modelIds, false, rends, ref eeId );

            response = new HttpResponseMessage( System.Net.HttpStatusCode.OK )
            {
                Content = new StringContent( "Ok" )
            };

            return response;
        }

        /// <summary>
        /// One action serves three routes, one per experience kind. The kind in the URL is not
        /// read, and expId is passed on without GUID normalisation. The body must be non-null even
        /// though it is not parsed.
        /// </summary>
        [Route("{expId}/ProductionLayout/NewJt")]
        [Route("{expId}/FactoryLayout/NewJt")]
        [Route("{expId}/DesignReview/NewJt")]
        [EnableCors("*", "*", "*", "ETag" )]
        [HttpPost]
        public HttpResponseMessage CreateJTfromProductionLayoutOrDesignReviewExperience(string expId, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            string[] allowedRoles = new string[] { "Admin", "CadFileUploader", "MetadataUploader", "SubAdmin", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, allowedRoles);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            // The base URL follows the same rule as the upload's automatic conversion. The answer
            // is 202 Accepted with "TPM Job <id>", using the job id that
            // SubmitProdOrDesRevExpForJtConversion returns.
            string tpBaseUrl = ((Global.ServerUrlForTpm != null) ? Global.ServerUrlForTpm : request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~"));
            int tpmJobId = ExperienceDataHelper.SubmitProdOrDesRevExpForJtConversion(expId, tpBaseUrl);

            response = new HttpResponseMessage(HttpStatusCode.Accepted)
            {
                Content = new StringContent(string.Format("TPM Job {0}", tpmJobId), UTF8Encoding.UTF8)
            };

            return response;
        }

        /// <summary>
        /// Receives notice that a conversion job has finished, on the two layout routes. This
        /// action runs no role or null-content check and reads fields only from url-encoded form
        /// data, so any other body type leaves nvc null.
        /// </summary>
        [Route("{expId}/ProductionLayout/JtResult")]
        [Route("{expId}/FactoryLayout/JtResult")]
        [EnableCors( "*", "*", "*", "ETag" )]
        [HttpPost]
        public HttpResponseMessage BeInformedOnLayoutExpToJtJobComplete(HttpRequestMessage request, string expId)
        {
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }

            string jobIdStr = WebApiHelper.GetValuesFromNvc(nvc, "JobId").FirstOrDefault();
            string outId = WebApiHelper.GetValuesFromNvc(nvc, "OutputId").FirstOrDefault();
            string status = WebApiHelper.GetValuesFromNvc(nvc, "Status").FirstOrDefault();
            string error = WebApiHelper.GetValuesFromNvc(nvc, "Error").FirstOrDefault();

            int jobId = -1;
            // JobId must parse as an int, or the answer is 400 and nothing is recorded.
            if(!int.TryParse( jobIdStr, out jobId ))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent( "Invalid JobId", UTF8Encoding.UTF8 )
                };
            }

            string logMsg = "";
            using(ApplicationDbContext context = new ApplicationDbContext())
            {
                // For each index reported for fields named AdditionalOutputFile_Path_<n>, the
                // matching fields with the same suffix are read; for index 2 these are
                // AdditionalOutputFile_Name_2, _Type_2 and _Path_2. An entry without a type or
                // path is skipped.
                foreach(int idx in WebApiHelper.GetIndicesFromNvc( nvc, "AdditionalOutputFile_Path_" ))
                {
                    string nameFld = string.Format( "AdditionalOutputFile_Name_{0}", idx );
                    string typeFld = string.Format( "AdditionalOutputFile_Type_{0}", idx );
                    string pathFld = string.Format( "AdditionalOutputFile_Path_{0}", idx );
                    string nameVal = WebApiHelper.GetValuesFromNvc( nvc, nameFld ).FirstOrDefault();
                    string typeVal = WebApiHelper.GetValuesFromNvc( nvc, typeFld ).FirstOrDefault();
                    // The containment test compares full paths case-insensitively against DataDir
                    // with one trailing separator added. With DataDir D:\Data, D:\Data\out\a.jt
                    // passes, while D:\Data2\a.jt fails because the prefix is D:\Data\ with the
                    // separator.
                    string pathVal = WebApiHelper.GetValuesFromNvc( nvc, pathFld ).FirstOrDefault();
                    // Only files inside the data folder are recorded, as for a conversion's outputs.
                    if(!string.IsNullOrWhiteSpace(typeVal) && !string.IsNullOrWhiteSpace(pathVal) &&
                        Path.GetFullPath(pathVal).StartsWith(Path.GetFullPath(ConfigurationManager.AppSettings["DataDir"]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) )
                    {
                        FileConversionHelper.SaveExperienceOutputFileInfo( expId, outId, nameVal, pathVal, typeVal );
                    }
                }                        
            
                // The job's conversion log entry is updated after any extra files are recorded,
                // and logMsg is filled by ref for the usage entry below.
                FileConversionHelper.UpdateFileConversionLog( context, jobId, outId, status, error, ref logMsg );
            }

            string logMsgDetail = string.Format("{0} MsgDetails = JobId: {1}, OutputFileId: {2}, status: {3}, Error: {4}", logMsg, jobId, outId, status, error);
            // The usage entry has a null user id, and the caller always gets 200 once JobId has
            // parsed.
            UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobCompleted", false, 1, null, logMsgDetail);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
