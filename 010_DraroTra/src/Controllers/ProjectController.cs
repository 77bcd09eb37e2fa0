/*
 * Serves the Projects Web API. It lists project folders, reports on a single folder, creates and
 * deletes projects, and hides or unhides projects for the signed-in user. Read endpoints pick JSON
 * or XML from the Accept header and open their own ApplicationDbContext. They build a DataTable
 * that WebApiHelper serializes. The per-folder endpoints first resolve the folder's root through
 * FolderHelper.GetFolderAntecedents and check the caller's permission on that root. Write
 * endpoints turn the body (urlencoded form, multipart or JSON) into a NameValueCollection, act
 * through FolderHelper or the FolderVisibilityPermissions set, and answer with plain-text
 * messages. Project creation and deletion also record a usage log entry.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;
using DraroTra.EFContext.Application;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Every action takes the raw HttpRequestMessage and reads query values itself. Most keys are
    /// matched case-insensitively, and only the first value is taken when a key repeats. The
    /// identity comes from the authenticated User principal.
    /// </summary>
    [RoutePrefix("Projects")]
    public class ProjectController : ApiController
    {

        /// <summary>
        /// GET Projects starts from the folders FolderHelper grants the user at the requested
        /// permission. It can append the Common folder, the caller's own folders and, for admins,
        /// every other user-owned folder, plus an admin-only Orphaned pseudo-row. IncludeCommon,
        /// IncludeUser, IncludeAllUsers and IncludeOrphaned default to false, and Permission
        /// defaults to Read.
        /// </summary>
        [HttpGet]
        [Route("")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnProjectList(HttpRequestMessage request)
        {
            // XML is the default. Only an Accept entry whose media type is exactly
            // application/json switches to JSON, so a wildcard or missing Accept header still
            // yields XML; the other read endpoints repeat this rule.
            string outputType = "application/xml";            
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    outputType = "application/json";
                }                
            }
            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            var isAdmin = User.IsInRole("Admin");
            // The query pairs are materialized once so that each key lookup below scans the same
            // array.
            var queryParams = request.GetQueryNameValuePairs().ToArray();
            bool includeCommonFolder = false;
            bool includeUserFolders = false;            
            bool includeAllUsers = false;
            bool includeOrphaned = false;
            // bool.TryParse sets the out value to false when the key is missing or the value isn't
            // true/false. Each flag therefore stays off unless the client sends a parseable true,
            // in any case, e.g. IncludeCommon=True.
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "IncludeCommon", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeCommonFolder);
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "IncludeUser", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeUserFolders);
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "IncludeAllUsers", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeAllUsers);
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "IncludeOrphaned", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeOrphaned);
            FolderHelper.FolderPermissionLevel permission = FolderHelper.FolderPermissionLevel.Read;
            // Enum.TryParse ignores case here, so Permission=readwrite works. On failure the out
            // value is the enum's default, not the initializer, which is why Read is assigned
            // again in the branch.
            if (!Enum.TryParse<FolderHelper.FolderPermissionLevel>(queryParams.Where(a => String.Compare(a.Key, "Permission", true) == 0).Select(a => a.Value).FirstOrDefault(), true,out permission))
            {
                permission = FolderHelper.FolderPermissionLevel.Read;
            }
            
            
            // The table name becomes the XML root element and each row one Project element.
            // ArrayOfFolderUserPermissions holds a nested DataTable that is filled only for
            // folders the caller can manage.
            DataTable dt = new DataTable("ArrayOfProject");
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Description", typeof(string));
            dt.Columns.Add("ModelCount", typeof(int));
            dt.Columns.Add("Permission", typeof(string));
            dt.Columns.Add("ArrayOfFolderUserPermissions", typeof(DataTable));
            dt.Columns.Add("FolderType", typeof(string));

            bool disableCommonFolders = false;
            // The DisableUseOfCommonFolder app setting overrides the client: when it parses as
            // true, Common is not appended even if IncludeCommon=true. A missing or unparsable
            // setting leaves the client's choice in place.
            if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out disableCommonFolders))
            {
                if (disableCommonFolders)
                    includeCommonFolder = false;
            }
                                    
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // This is the base list. The optional sources below are appended without removing
                // duplicates, so a folder present in two sources would produce two rows.
                List<EFModels.FolderStructure.Folder> fullList = FolderHelper.GetProjectFoldersForUser(context, userId, permission).ToList();
                
                if( includeCommonFolder )
                {
                    // This relies on the enum's numeric order. Non-admins receive Common only when
                    // they asked for a level below ReadWrite (e.g. Read), while admins receive it
                    // at any requested level. Every folder named exactly Common is added.
                    if (isAdmin || permission < FolderHelper.FolderPermissionLevel.ReadWrite)
                    {                        
                        List<EFModels.FolderStructure.Folder> commonFolder = context.Folders.Where(f => f.Name == "Common").ToList();
                        fullList.AddRange(commonFolder);
                    }
                }

                if (includeUserFolders)
                {
                    // Matches folders whose Owner column holds the caller's user id.
                    List<EFModels.FolderStructure.Folder> userFolders = context.Folders.Where(f => f.Owner != null && f.Owner == userId).ToList();
                    fullList.AddRange(userFolders);
                }

                // Needs both the flag and the Admin role; a non-admin's IncludeAllUsers is ignored
                // without any message.
                if (includeAllUsers && isAdmin)
                {
                    List<EFModels.FolderStructure.Folder> allFolders = new List<EFModels.FolderStructure.Folder>();
                    // If the caller's own folders were already added above, they are excluded here
                    // so they are not listed twice. Otherwise every owned folder, the caller's
                    // included, is taken.
                    if (includeUserFolders)
                    {
                        allFolders = context.Folders.Where(f => f.Owner != null && f.Owner != userId).ToList();
                    }
                    else
                    {
                        allFolders = context.Folders.Where(f => f.Owner != null).ToList();
                    }
                    fullList.AddRange(allFolders);
                }
                               
                // Each folder costs a content count query, a permission lookup and, for managers,
                // a permission table query, so the work grows with the number of folders listed.
                foreach (EFModels.FolderStructure.Folder folder in fullList)
                {
                    DataRow row = dt.Rows.Add();
                    // Id, Name, Description
                    row["Id"] = folder.Id;
                    row["Name"] = folder.Name;
                    row["Description"] = folder.Description;

                    // Number of Models
                    IQueryable<EFModels.FolderStructure.FolderContent> folderContents = context.FolderContents.Where(a => a.FolderId == folder.Id);

                    // Counts distinct model file ids among the folder's content entries. An entry
                    // whose ContentId matches no ModelFiles row adds nothing, and a model linked
                    // twice counts once. For example, entries pointing at model A, model A again
                    // and a non-model item give 1.
                    var q1 = folderContents.SelectMany(fc => context.ModelFiles.Where(a => a.Id == fc.ContentId).Select(a => a.Id)).Distinct().Count();

                    row["ModelCount"] = q1;

                    // current user Permission for folder
                    FolderHelper.FolderPermissionLevel permissionLevel = FolderHelper.GetFolderUserPermission(context, folder.Id, userId, true);
                    // The level is looked up per folder, with the extra argument true, and stored
                    // as its enum name. It is not taken from the request's Permission filter, so a
                    // folder listed at Read can still report ReadWriteManage.
                    row["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), permissionLevel);

                    // user Permissions for folder
                    if (permissionLevel >= FolderHelper.FolderPermissionLevel.ReadWriteManage)
                    {
                        // Only callers at ReadWriteManage or above by enum order see who else has
                        // access; for everyone else this cell stays DBNull.
                        row["ArrayOfFolderUserPermissions"] = FolderHelper.GetFolderUserPermissionDatatable(context, folder.Id);
                    }

                    // The name test comes first, so a folder named Common is typed Common even if
                    // it has an owner. Otherwise an owned folder is Self when the caller owns it
                    // and User when someone else does, and an unowned folder is Project.
                    if (folder.Name == "Common")
                    {
                        row["FolderType"] = "Common";
                    }
                    else if (folder.Owner != null)
                    {
                        if (folder.Owner == userId)
                        {
                            row["FolderType"] = "Self";
                        }
                        else
                        {
                            row["FolderType"] = "User";
                        }
                    }
                    else if (folder.Owner == null)
                    {
                        row["FolderType"] = "Project";
                    } 
                }

                //add orphaned
                if (includeOrphaned && isAdmin)
                {
                    // Admin-only pseudo-row for content that sits in no folder. Its ModelCount
                    // comes from GetOrphanedModelCount, it is offered with ReadWriteManage, and
                    // its nested permissions cell is left empty.
                    DataRow row = dt.Rows.Add();
                    // Id, Name, Description
                    row["Id"] = new Guid();
                    row["Name"] = "Orphaned";
                    row["Description"] = "Content not in a folder or project, this is not a folder.";

                    row["ModelCount"] = FolderHelper.GetOrphanedModelCount(context);
                    row["Permission"] = FolderHelper.FolderPermissionLevel.ReadWriteManage;
                    row["FolderType"] = "Orphaned";

                }

            }

            // check for and return the crc if requested
            string crcOnly = request.GetQueryNameValuePairs().Where(a => String.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
            bool cro = false;
            if (crcOnly == null) { crcOnly = "false"; }
            // When crc_only=true, the response is a SHA-1 string that WebApiHelper computes from
            // the finished table, letting a client detect changes without downloading the list.
            // The key is matched case-sensitively, unlike the other query keys, and a missing key
            // counts as false.
            if (bool.TryParse(crcOnly, out cro) && cro) { return WebApiHelper.DataTableToSha1StringResponse(dt); }            

            // Project is the element name for each row under the ArrayOfProject root set by the
            // table name.
            if (outputType.Contains("application/json"))
            {
                return WebApiHelper.DataTableToJsonResponse(dt);
            }
            else
            {
                return WebApiHelper.DataTableToXmlResponse(dt, "Project");
            }       
        }


        /// <summary>
        /// GET Projects/{id}/models returns a page of model files in folder id after checking that
        /// the caller has at least Read on the folder's root. Paging, sorting, search and filter
        /// values come from bootstrap-table style query parameters. The other flags tune which file
        /// kinds VRData returns.
        /// </summary>
        [HttpGet]
        [Route("{id}/models")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnModelsInProject(string id, HttpRequestMessage request)
        {
            string outputType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    outputType = "application/json";
                }
            }
            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            var isAdmin = User.IsInRole("Admin");
            
            VRData vrdata = new VRData(Encoding.UTF8);

            // These are the starting values handed to ParseBootstrapTableQueryValues by ref;
            // whatever it leaves in them is passed to the file query.
            int startRecordNumber = -1;
            int maximumRows = -1;
            string sortField = "ModifiedDate";
            string sortOrder = "desc";
            string searchText = null;
            Dictionary<string, object> filterClause = null;
            
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref startRecordNumber, ref maximumRows, ref sortField, ref sortOrder, ref searchText, ref filterClause);
            // The parser can leave sort field or order blank, so the newest-modified-first
            // defaults are restored after it runs.
            if (string.IsNullOrWhiteSpace(sortField))
            {
                sortField = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }

            var queryParams = request.GetQueryNameValuePairs().ToArray();

            
            var getImages = queryParams.Where(a => String.Compare(a.Key, "images", true) == 0).Select(a => a.Value).FirstOrDefault();
            // Images are shown unless images equals false in any case. Any other value, even an
            // unparsable one, counts as true.
            var showImages = getImages != null ? getImages.ToLower() != "false" : true;
            

            
            short maxVersion = -1;
            // short.TryParse yields 0 on failure, so -1 is restored when maxversion is missing or
            // outside the 16-bit range (e.g. 70000) instead of leaving 0.
            if (!short.TryParse(queryParams.Where(a => String.Compare(a.Key, "maxversion", true) == 0).Select(a => a.Value).FirstOrDefault(), out maxVersion))
            {
                maxVersion = -1;
            }

            bool cadSearchProp = false;
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "SearchProp", true) == 0).Select(a => a.Value).FirstOrDefault(), out cadSearchProp);
            // ExcludeIfProp may repeat and every value is kept, unlike the single-valued keys that
            // take only the first.
            string[] excludeIfPropHas = queryParams.Where(a => String.Compare(a.Key, "ExcludeIfProp", true) == 0).Select(a => a.Value).ToArray();

            string reqType = queryParams.Where(a => String.Compare(a.Key, "ReqType", true) == 0).Select(a => a.Value).FirstOrDefault();

            bool requestSourceExtPartFormat = false;
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "ReqSourceExtPartFormat", true) == 0).Select(a => a.Value).FirstOrDefault(), out requestSourceExtPartFormat);

            string[] reqType2 = null;
            // ReqSourceExtPartFormat=true narrows the secondary type list to ICEM Session and
            // forces source-format display on. Otherwise reqType2 stays null and ShowSourceFormat
            // comes from the query.
            if (requestSourceExtPartFormat)
            {
                reqType2 = new string[] { "ICEM Session" };
            }

            bool showSourceFormat = false;
            if (requestSourceExtPartFormat)
            {
                showSourceFormat = true;
            }
            else
            {
                bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "ShowSourceFormat", true) == 0).Select(a => a.Value).FirstOrDefault(), out showSourceFormat);
            }



            bool showPlaceholders = false;
            // Any ReqType value, even an empty one, turns placeholders on, and the
            // ShowPlaceholders key is then ignored.
            if(reqType != null)
            {
                showPlaceholders = true;
            }
            else
            {
                bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "ShowPlaceholders", true) == 0).Select(a => a.Value).FirstOrDefault(), out showPlaceholders);
            }

            

            bool canWriteOnly;//used for upload dialog
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "CanWriteOnly", true) == 0).Select(a => a.Value).FirstOrDefault(), out canWriteOnly);

            bool HideCommon; //used for uploading when only admin can write to a folder but to all others shows as read only
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "HideCommon", true) == 0).Select(a => a.Value).FirstOrDefault(), out HideCommon);

            bool ShowOutputs = true;
            string show = queryParams.Where(a => String.Compare(a.Key, "outputs", true) == 0).Select(a => a.Value).FirstOrDefault();
            // outputs=false, in any case, hides outputs and also drops ReqType so no output type
            // filter reaches VRData. This runs after the placeholder decision, so placeholders
            // stay on if ReqType had been sent.
            if (show != null && show.ToLower() == "false")
            {
                ShowOutputs = false;
                reqType = null; //dont query for these but this is more efficient than the query lower down and shouldnt change anything
            }

            bool requestDocuments = false;
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "documents", true) == 0).Select(a => a.Value).FirstOrDefault(), out requestDocuments);
      
            
            DataTable dt = null;
            int totalResults = 0;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // find the root folder
                // permissions flow from root folder to description
                EFModels.FolderStructure.Folder rootFolder = FolderHelper.GetFolderAntecedents(context, id).FirstOrDefault();
                // The first antecedent returned is treated as the root, and a folder with no
                // antecedents is its own root. For a third-level folder, the level held on its top
                // folder decides access.
                string rootFolderId = rootFolder == null ? id : rootFolder.Id;
                
                // This relies on enum order: any level below Read ends the request with 403 and no
                // body.
                if (FolderHelper.GetFolderUserPermission(context, rootFolderId, userId) < FolderHelper.FolderPermissionLevel.Read)
                {
                    return new HttpResponseMessage(HttpStatusCode.Forbidden); // user doesn't have permission to project
                }

                string folderId = id;
                // folderId is the requested folder, not the root, so the listing covers that
                // folder while access was decided on the root. totalResults is filled by ref.
                dt = vrdata.GetVrDataFileListDataTable2Admin(userId, true, startRecordNumber, maximumRows, sortField, sortOrder, searchText, filterClause, maxVersion, ShowOutputs
                    ,requestDocuments,
                    reqType,
                    folderId,
                    HideCommon,
                    reqType2,
                    showSourceFormat,
                    cadSearchProp, excludeIfPropHas,ref totalResults);
            }
                                    
            if (outputType.Contains("application/json"))
            {
                return WebApiHelper.DataTableToJsonResponse(dt);
            }
            else
            {
                return WebApiHelper.DataTableToXmlResponse(dt, "CADFile");
            }
        }                

        /// <summary>
        /// GET Projects/{id}/SubFolders applies the same root permission check and then returns the
        /// subfolders of id from FolderHelper. includeFolder adds the folder itself, recursive adds
        /// all descendant levels, and contentCounts adds counts to the same table.
        /// </summary>
        [HttpGet]
        [Route("{id}/SubFolders")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnSubFolders(string id, HttpRequestMessage request)
        {
            string outputType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    outputType = "application/json";
                }
            }
            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            var isAdmin = User.IsInRole("Admin");      
            List<KeyValuePair<string, string>> queryParams = request.GetQueryNameValuePairs().ToList();
            bool recursive = false;
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "recursive", true) == 0).Select(a => a.Value).FirstOrDefault(), out recursive);
            bool includeFolder = false;
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "includeFolder", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeFolder);
            
            bool contentCounts = false;
            bool.TryParse(request.GetQueryNameValuePairs().Where(a => String.Compare(a.Key, "contentCounts", true) == 0).Select(a => a.Value).FirstOrDefault(), out contentCounts);

            DataTable dt = null;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // find the root folder
                // permissions flow from root folder to description
                EFModels.FolderStructure.Folder rootFolder = FolderHelper.GetFolderAntecedents(context, id).FirstOrDefault();
                string rootFolderId = rootFolder == null ? id : rootFolder.Id;

                if (FolderHelper.GetFolderUserPermission(context, rootFolderId, userId) < FolderHelper.FolderPermissionLevel.Read)
                {
                    return new HttpResponseMessage(HttpStatusCode.Forbidden); // user doesn't have permission to project
                }

                dt = FolderHelper.GetFolderSubFolderDescendantsTable(context, userId, id, includeFolder, recursive);

                if (contentCounts)
                {
                    // This works on dt itself, since nothing is assigned back, and it needs the
                    // context, so it must run before the using block disposes it.
                    FolderHelper.AddContentCountsToFolderTree(context, dt);
                }
        }                      

            if (outputType.Contains("application/json"))
            {
                return WebApiHelper.DataTableToJsonResponse(dt);
            }
            else
            {
                return WebApiHelper.DataTableToXmlResponse(dt, "Folder");
            }
        }


        /// <summary>
        /// GET Projects/{id}/tree returns the items under folder id with every content kind
        /// switched on (attachments, plots, cells, sources, CAD models, documents) and the
        /// characterization flag off. Only recursive and includeFolder come from the query.
        /// </summary>
        [HttpGet]
        [Route("{id}/tree")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnFolderContentTree(string id, HttpRequestMessage request)
        {
            string outputType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    outputType = "application/json";
                }
            }

            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            var isAdmin = User.IsInRole("Admin");
            List<KeyValuePair<string, string>> queryParams = request.GetQueryNameValuePairs().ToList();
            bool recursive = false;
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "recursive", true) == 0).Select(a => a.Value).FirstOrDefault(), out recursive);
            bool includeFolder = false;
            bool.TryParse(queryParams.Where(a => String.Compare(a.Key, "includeFolder", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeFolder);
            var AantennaCharacterization = false;
            var isAntennaModel = true;  //left over from AmtennaCharacterization Param meaning never search for files strictly (always use file family IK)
            var attachments = isAntennaModel;
            var plots = isAntennaModel;
            var pCells = isAntennaModel;
            var pSources = isAntennaModel;
            var cadmodels = isAntennaModel;
            var documents = isAntennaModel;
            DataTable dt = null;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // find the root folder
                // permissions flow from root folder to description
                EFModels.FolderStructure.Folder rootFolder = FolderHelper.GetFolderAntecedents(context, id).FirstOrDefault();
                string rootFolderId = rootFolder == null ? id : rootFolder.Id;

                if (FolderHelper.GetFolderUserPermission(context, rootFolderId, userId) < FolderHelper.FolderPermissionLevel.Read)
                {
                    return new HttpResponseMessage(HttpStatusCode.Forbidden); // user doesn't have permission to project
                }

                dt = FolderHelper.GetFolderDescendantsTreeDataTable(context, userId, id, recursive, includeFolder, AantennaCharacterization,
                    attachments, plots, pCells, pSources, cadmodels, documents);

                // Renaming the table makes the XML root ArrayOfItem with Item row elements,
                // whatever name FolderHelper gave the table.
                dt.TableName = "ArrayOfItem";
                                
            }

            if (outputType.Contains("application/json"))
            {
                return WebApiHelper.DataTableToJsonResponse(dt);
            }
            else
            {
                return WebApiHelper.DataTableToXmlResponse(dt, "Item");
            }
        }

        /// <summary>
        /// GET Projects/{id}/PermissionLevel answers with the caller's level on the folder's root
        /// as plain text, the enum member's name such as Read. It returns 404 when no folder has
        /// this id. It never answers 403: a caller without access still receives the name of
        /// whatever level applies.
        /// </summary>
        [HttpGet]
        [Route("{id}/PermissionLevel")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetPermissionLevelForCurrentUser(string id, HttpRequestMessage request)
        {
            string userId = User.Identity.GetUserId();
            FolderHelper.FolderPermissionLevel permission = FolderHelper.FolderPermissionLevel.None;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                if (!context.Folders.Where(a => a.Id == id).Any())
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound); // folder isn't there
                }

                // find the root folder
                // permissions flow from root folder to description
                EFModels.FolderStructure.Folder rootFolder = FolderHelper.GetFolderAntecedents(context, id).FirstOrDefault();
                string rootFolderId = rootFolder == null ? id : rootFolder.Id;

                permission = FolderHelper.GetFolderUserPermission(context, rootFolderId, userId);
            }
            

            return new HttpResponseMessage(HttpStatusCode.OK)
            {               
                Content = new StringContent(Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), permission), Encoding.UTF8, "text/plain")
            };
        }

       
        /// <summary>
        /// POST Projects creates a project folder from Name and Description, applies the per-user
        /// permissions sent in the body, then gives the creator ReadWriteManage. It is limited to
        /// Admin, SubAdmin and ProgramManager. The role check runs before the empty-body check, so
        /// an unauthorized caller gets the role response even without a body.
        /// </summary>
        [HttpPost]
        [Route("")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage CreateProject(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            string[] rolesAllowed = new string[] { "Admin", "SubAdmin", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, rolesAllowed);
            if (response != null) { return response; }
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            string userId = User.Identity.GetUserId();

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            // A missing Content-Type header or media type becomes an empty string, so the JSON
            // comparison below never sees null.
            string mediaType = contentType != null ? (contentType.MediaType != null ? contentType.MediaType : "") : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            // Body formats are tried in order: urlencoded form, multipart, then JSON. A body
            // matching none leaves nvc null, and it is passed on as null.
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }


            string projectName = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            string projectDescription = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
            List<KeyValuePair<string, FolderHelper.FolderPermissionLevel>> folderUserPermissions =
                FolderHelper.ParseFolderUserPermissionsFromFormDataNvc(nvc);

            List<string> messages = new List<string>();

            // CreateFolderForProject returns the new folder id, or null when the project can't be
            // created. The failure text blames name availability, and the attempt is logged as
            // CreateFail before a 409 Conflict is returned.
            string newFolderId = FolderHelper.CreateFolderForProject(projectName, projectDescription);

            if (newFolderId == null)
            {
                string msgFailName = string.Format("Couldn't create a project of name '{0}'", projectName);
                UsageLogHelper.AddUsageLogEntry("Project", "CreateFail", true, 1, userId, msgFailName);
                response = new HttpResponseMessage(HttpStatusCode.Conflict);
                response.Content = new StringContent(msgFailName + ". Project name unavailable", Encoding.UTF8);
                return response;
            }
            messages.Add(string.Format("Created project '{0}'.", projectName));

            // The OWIN user manager is fetched once and reused for every permission lookup in the
            // loop.
            var userManager = HttpContext.Current.GetOwinContext().GetUserManager<ApplicationUserManager>();
            // sets folder permissions
            foreach (var userPermissionPair in folderUserPermissions)
            {
                var permissionLevel = userPermissionPair.Value;
                // Entries keyed undefined are skipped without a message.
                if (userPermissionPair.Key == "undefined") continue;

                string permissionUserId = null;
                string permissionUserEmail = null;
                // Resolves the key into a user id and email by ref. Then the literal All, in any
                // case, replaces that id with the All grantee. A key that starts with the country
                // ISO prefix and passes ComparePrefixedIsoCodes is kept as the grantee id
                // unchanged.
                FolderHelper.FindUserIdAndEmailForFolderPermissionId(userPermissionPair.Key, userManager, ref permissionUserId, ref permissionUserEmail);
                if (string.Compare(userPermissionPair.Key, "All", true) == 0)
                {
                    permissionUserId = "All";
                }
                else if (userPermissionPair.Key.StartsWith(CountrySelectionHelper.GetInstance().GetIsoPrefix()) && CountrySelectionHelper.GetInstance().ComparePrefixedIsoCodes(userPermissionPair.Key))
                {
                    permissionUserId = userPermissionPair.Key;
                }

                // Only when nothing resolved the key and it starts with Email_, in any case, is
                // the raw key stored as a provisional grantee.
                bool provisional = false;
                if(permissionUserId == null && userPermissionPair.Key.StartsWith("Email_", StringComparison.InvariantCultureIgnoreCase))
                {
                    provisional = true;
                    permissionUserId = userPermissionPair.Key;
                }

                // cannot give "All" ReadWriteManage permission
                if (permissionUserId == "All" && permissionLevel == FolderHelper.FolderPermissionLevel.ReadWriteManage)
                {
                    // All may receive lower levels but never ReadWriteManage. That pair is only
                    // reported in the messages and not applied.
                    messages.Add(string.Format("Didn't set user '{0}' to {1} permission since this is not allowed", permissionUserEmail ?? permissionUserId, Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), permissionLevel)));
                }
                else if (FolderHelper.SetFolderUserPermission(newFolderId, permissionUserId, permissionLevel))
                {
                    // Reached only when SetFolderUserPermission returns true; a grant that returns
                    // false adds no message.
                    messages.Add(string.Format("Set {2} user '{0}' {1} permission", permissionUserId, Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), permissionLevel), provisional ? "provisional" : null));
                }
            }

            // ensure current user gets owns folder
            if (FolderHelper.SetFolderUserPermission(newFolderId, userId, FolderHelper.FolderPermissionLevel.ReadWriteManage))
            {
                // The creator's grant is made after the requested ones, so it is applied last.
                // This message appears only when that call returns true.
                messages.Add(string.Format("Set user '{0}' {1} permission", userId, Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.ReadWriteManage)));
            }


            // The log entry and the response carry the same newline-joined messages, and the
            // status is 200 even if some grants were refused.
            UsageLogHelper.AddUsageLogEntry("Project", "Create", true, 1, userId, string.Join("\n",messages));

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(string.Join("\n", messages), Encoding.UTF8);
            return response;
        }

        /// <summary>
        /// DELETE Projects deletes each distinct folder named by the repeatable Id key and,
        /// depending on DeleteModels, deletes or orphans its models. Here the empty-body check runs
        /// before the Admin role check, the reverse of CreateProject.
        /// </summary>
        [HttpDelete]
        [Route("")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteProjects(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }

            string userId = User.Identity.GetUserId();
            bool isAdmin = User.IsInRole("Admin");

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = contentType != null ? (contentType.MediaType != null ? contentType.MediaType : "") : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string[] folderIds = WebApiHelper.GetValuesFromNvc(nvc, "Id");
            // Repeated ids are removed so a folder is handled once and the deleted count matches
            // distinct folders.
            folderIds = folderIds.Distinct().ToArray();

            string deleteModels = WebApiHelper.GetValuesFromNvc(nvc, "DeleteModels").FirstOrDefault();
            bool delete = true;
            // bool.TryParse writes false on failure, overriding the true initializer. When
            // DeleteModels is missing or not true/false, models are orphaned rather than deleted.
            bool.TryParse(deleteModels, out delete);

            List<string> messages = new List<string>();
            int deletedFolders = 0;
            foreach (string folderId in folderIds)
            {
                // Admins skip the per-folder checks. Other callers are refused for Common or
                // user-owned folders and for subfolders, each refusal adding a message and moving
                // on. Otherwise they need ReadWriteManage on the folder itself.
                bool testPermission = isAdmin;
                if (!testPermission)
                {
                    using (ApplicationDbContext context = new ApplicationDbContext())
                    {
                        if (FolderHelper.IsCommonFolder(context, folderId) || FolderHelper.IsUserFolder(context, folderId))
                        {
                            testPermission = false;
                            messages.Add("Cannot delete \"Common\" or User's folders");
                            continue;
                        }
                        else if (FolderHelper.IsSubFolder(context, folderId))
                        {
                            testPermission = false;
                            messages.Add("Cannot delete subfolders with this endpoint");
                            continue;
                        }
                        else if (FolderHelper.GetFolderUserPermission(context, folderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWriteManage)
                        {
                            testPermission = true;
                        }
                    }
                }
                if (testPermission)
                {
                    // Only successful deletions are counted; a false return adds no message of its
                    // own.
                    if (FolderHelper.DeleteFolder(userId, folderId, delete))
                    {
                        deletedFolders++;
                    }
                }
            }
            // The summary reports the DeleteModels choice for the whole request. For example, two
            // ids with one deleted and DeleteModels not true gives: Deleted 1 projects. Models
            // have been orphaned.
            messages.Add(string.Format("Deleted {0} projects. {1}", deletedFolders, delete ? "Models have been deleted" : "Models have been orphaned"));
            UsageLogHelper.AddUsageLogEntry("Project", "Delete", true, 1, userId, string.Join("\n", messages));

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(string.Join("\n", messages), Encoding.UTF8);
            return response;

        }

        /// <summary>
        /// GET Projects/HiddenProjects lists the folders FolderHelper reports as hidden from the
        /// caller at Read level. It uses the same columns as the main list except FolderType.
        /// </summary>
        [HttpGet]
        [Route("HiddenProjects")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetListOfProjectsHiddenFromUser(HttpRequestMessage request)
        {
            string outputType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    outputType = "application/json";
                }
            }
            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            var isAdmin = User.IsInRole("Admin");
            var queryParams = request.GetQueryNameValuePairs().ToArray();
            DataTable dt = new DataTable("ArrayOfProject");
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Description", typeof(string));
            dt.Columns.Add("ModelCount", typeof(int));
            dt.Columns.Add("Permission", typeof(string));
            dt.Columns.Add("ArrayOfFolderUserPermissions", typeof(DataTable));

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                var folders = FolderHelper.GetHiddenProjectFoldersForUser(context, userId, FolderHelper.FolderPermissionLevel.Read);
                // Each hidden folder gets the same distinct model count, per-folder permission
                // name and manager-only permission table as in the main list.
                for(int f =0; f < folders.Length; f++ )
                { 
                    EFModels.FolderStructure.Folder folder = folders[f];

                    DataRow row = dt.Rows.Add();
                    // Id, Name, Description
                    row["Id"] = folder.Id;
                    row["Name"] = folder.Name;
                    row["Description"] = folder.Description;

                    // Number of Models
                    IQueryable<EFModels.FolderStructure.FolderContent> folderContents = context.FolderContents.Where(a => a.FolderId == folder.Id);

                    var q1 = folderContents.SelectMany(fc => context.ModelFiles.Where(a => a.Id == fc.ContentId).Select(a => a.Id)).Distinct().Count();

                    row["ModelCount"] = q1;

                    // current user Permission for folder
                    FolderHelper.FolderPermissionLevel permissionLevel = FolderHelper.GetFolderUserPermission(context, folder.Id, userId, true);
                    row["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), permissionLevel);

                    // user Permissions for folder
                    if (permissionLevel >= FolderHelper.FolderPermissionLevel.ReadWriteManage)
                    {
                        row["ArrayOfFolderUserPermissions"] = FolderHelper.GetFolderUserPermissionDatatable(context, folder.Id);
                    }
                }                
            }
            // check for and return the crc if requested
            string crcOnly = request.GetQueryNameValuePairs().Where(a => String.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
            bool cro = false;
            if (crcOnly == null) { crcOnly = "false"; }
            // Same crc_only shortcut as the main list, keyed case-sensitively.
            if (bool.TryParse(crcOnly, out cro) && cro) { return WebApiHelper.DataTableToSha1StringResponse(dt); }

            if (outputType.Contains("application/json"))
            {
                return WebApiHelper.DataTableToJsonResponse(dt);
            }
            else
            {
                return WebApiHelper.DataTableToXmlResponse(dt, "Project");
            }
        }

        // POST: Projects/HideProjects 
        [HttpPost]
        [Route("HideProjects")]
        public HttpResponseMessage HideProjectsFromCurrentUser(HttpRequestMessage request)
        {
            // Hides each listed folder for the caller only, by storing a
            // FolderVisibilityPermission row with FolderVisibility false. The row is created when
            // none exists for that folder and user. The ids are used as given.
            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = contentType != null ? (contentType.MediaType != null ? contentType.MediaType : "") : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string[] HiddenProjects = WebApiHelper.GetValuesFromNvc(nvc, "HiddenProjects");
            // An empty list answers 200 with an explanatory message rather than an error status.
            if (HiddenProjects.Length == 0)
            {
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("No projects selected to hide", Encoding.UTF8)
                };
            }

            List<string> ids = new List<string>();
            // Removes repeats while keeping first-seen order; for example A, B, A becomes A, B,
            // and the reported count is 2.
            for (int i = 0; i < HiddenProjects.Length; i++)
            {
                if (!ids.Contains(HiddenProjects[i]))
                    ids.Add(HiddenProjects[i]);
            }

            var hiddenCount = ids.Count;
            using (var context = new ApplicationDbContext())
            {
                
                for (int i = 0; i < ids.Count(); i++)
                {
                    string folderId = ids[i];
                    var userId = User.Identity.GetUserId();
                    // Looking up the existing row for this folder and user means hiding twice
                    // updates one row instead of adding a second.
                    var currentHiddenProject = context.FolderVisibilityPermissions.FirstOrDefault(a => a.FolderId == folderId && a.UserId == userId);
                    if (currentHiddenProject == null)
                    {
                        currentHiddenProject = new EFModels.FolderStructure.FolderVisibilityPermission()
                        {
                            FolderId = folderId,
                            UserId = userId,
                            FolderVisibility = false
                        };
                        context.FolderVisibilityPermissions.Add(currentHiddenProject);
                        // Changes are saved per folder, so an exception on a later id leaves the
                        // earlier ones already hidden.
                        context.SaveChanges();
                    }
                    else
                    {
                        currentHiddenProject.FolderVisibility = false;
                        context.SaveChanges();
                    }
                }
            }

            // The count is of distinct ids requested, whether the row was new or already existed.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(String.Format("{0} projects hidden", hiddenCount), Encoding.UTF8)
            };
        }

        // POST: Projects/UnhideProjects 
        [HttpPost]
        [Route("UnhideProjects")]
        public HttpResponseMessage UnHideProjectsFromCurrentUser(HttpRequestMessage request)
        {
            // Reverses HideProjects for the caller by setting FolderVisibility back to true on
            // existing rows. Ids with no row for this folder and user are left untouched.
            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = contentType != null ? (contentType.MediaType != null ? contentType.MediaType : "") : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string[] HiddenProjects = WebApiHelper.GetValuesFromNvc(nvc, "HiddenProjects");

            List<string> badIds = new List<string>();

            HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.OK);

            if (HiddenProjects.Length == 0)
            {
                message = new HttpResponseMessage(HttpStatusCode.OK);
                message.Content = new StringContent("No projects selected to unhide", Encoding.UTF8);

                return message;
            }

            List<string> ids = new List<string>();
            for (int i = 0; i < HiddenProjects.Length; i++)
            {
                if (!ids.Contains(HiddenProjects[i]))
                    ids.Add(HiddenProjects[i]);
            }

            var hiddenCount = ids.Count;
            using (var context = new ApplicationDbContext())
            {

                for (int i = 0; i < ids.Count(); i++)
                {
                    string folderId = ids[i];
                    var userId = User.Identity.GetUserId();
                    var currentHiddenProject = context.FolderVisibilityPermissions.FirstOrDefault(a => a.FolderId == folderId && a.UserId == userId);
                    if (currentHiddenProject != null)
                    {
                        // Only rows currently hidden are written, so rows that are already visible
                        // cost no save.
                        if (currentHiddenProject.FolderVisibility == false)
                        {
                            currentHiddenProject.FolderVisibility = true;
                            context.SaveChanges();
                        }
                        continue;

                    }
                    
                    
                }
            }

            message = new HttpResponseMessage(HttpStatusCode.OK);
            // The success text reports the count of distinct ids requested, including ids that had
            // no row or were already visible.
            if (badIds.Count > 0)
            {
                var errorMessage = "";
                foreach (var Id in badIds)
                {
                    errorMessage += Id + "\n\r";
                }
                message.Content = new StringContent(String.Format("Error unhidding projects \n {0}", errorMessage), Encoding.UTF8);
            }
            else
            {
                message.Content = new StringContent(String.Format("{0} projects unhidden", hiddenCount),
                Encoding.UTF8);
            }
            return message;
        }
    }
}
