/*
 * Serves a Web API for 360-degree viewer packages. It lists packages, creates and edits them from
 * submitted form fields, deletes them, and downloads a package's zip. Each action first checks the
 * server's license flag and then role and folder permissions through FolderHelper; the write
 * actions read form, multipart or JSON bodies into one NameValueCollection. Creating and editing
 * share one build path. Images named by NonProcFile ids are copied into Temp/Images under
 * DataDir/360ViewerData/Packages/<id>, a CSV of placement rows is written next to them, and the
 * Temp folder is zipped into 360ViewerPackage.zip and then removed. The CSV text, including an
 * ImageId column, is stored on the _360ViewerFile row as ImageInfo, and the zip's size and file
 * times fill the row's other columns.
 */
using Microsoft.AspNet.Identity;
using Microsoft.Web.Administration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;
using System.IO;
using System.IO.Compression;
using System.Data.Entity;
using System.Web.Http;
using System.Web.Http.Cors;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Every route below sits under this prefix. For example, creation answers POST 360Viewer/New
    /// and download answers GET or HEAD 360Viewer/{id}.
    /// </summary>
    [RoutePrefix("360Viewer")]
    public class _360ViewerController : ApiController
    {
        /// <summary>
        /// Lists the packages visible to the caller, paged and sorted from bootstrap-table query
        /// values. The reply is XML unless the Accept header lists application/json. CORS allows
        /// any origin and exposes the ETag header to scripts.
        /// </summary>
        [HttpGet, Route("")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage Return360ViewerList(HttpRequestMessage request)
        {
            // Returns 501 with a plain-text reason when the license manager does not grant the 360
            // Viewer feature. Every action in this controller begins with this same gate.
            if (!Global.FlexLicManager.CanUse360Viewer)
            {
                HttpResponseMessage errorResponse = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string errorString = "360 Viewer is not supported due to missing FlexLm license feature on server.";
                errorResponse.Content = new StringContent(errorString, Encoding.UTF8);
                return errorResponse;
            }

            // - Return format (xml or json) -

            string returnformat = "application/xml";
            if (request.Headers.Accept != null)
            {
                // JSON is chosen whenever any Accept entry has exactly the media type
                // application/json, whatever its quality value, so "application/xml,
                // application/json;q=0.1" still yields JSON.
                var jsonformat = request.Headers.Accept.Where(a => a.MediaType == "application/json");
                if (jsonformat.Any()) { returnformat = "application/json"; }
            }

            // - Bootstrap-table setup and search parsing -

            int offset = -1;
            // -1 in offset and limit means the value was not given; both stay -1 unless the parser
            // fills them in.
            int limit = -1;
            string? sort = "ModifiedDate";
            string? order = "desc";
            string? search = null;
            Dictionary<string, object>? filterDictionary = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sort, ref order, ref search, ref filterDictionary);
            // Re-applies the default in case the parser left sort empty or whitespace, so the
            // query always has a column to sort on. Order is not re-defaulted here.
            if (string.IsNullOrWhiteSpace(sort))
                sort = "ModifiedDate";

            // - Retrieve data -
            bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
            int totalMatches = 0;
            DataTable? datatable = null;
            VRData vrdata = new VRData(Encoding.UTF8);
            // Admin and SubAdmin use the admin query and all other users the per-user query. Both
            // report the number of matches through totalMatches.
            if (isAdmin)
                datatable = vrdata.Get360ViewerFilesDataTableAdmin(User.Identity.GetUserId(), offset, limit, sort, order, search, filterDictionary, ref totalMatches);
            else
                datatable = vrdata.Get360ViewerFilesDataTable(User.Identity.GetUserId(), offset, limit, sort, order, search, filterDictionary, ref totalMatches);

            // - Generate response - 

            if (returnformat.Contains("application/json"))
            {
                // Paging data is added only when both offset and limit were supplied. For example,
                // offset=20 with no limit is treated as an unpaged result.
                bool isLimited = (offset != -1 && limit != -1);
                return WebApiHelper.DataTableToJsonResponse(datatable, isLimited, totalMatches, true);
            }
            else
            {
                bool isLimited = (offset != -1 && limit != -1);
                // The table name and the "_360ViewerFiles" argument are what the XML helper
                // receives for naming the output.
                datatable.TableName = "ArrayOf360ViewerFiles";
                return WebApiHelper.DataTableToXmlResponse(datatable, "_360ViewerFiles", true, isLimited, totalMatches);
            }
        }

        /// <summary>
        /// Rebuilds an existing package's zip from the submitted image list, updates its name,
        /// description and ImageInfo, and moves it to another folder if asked. Only the Admin,
        /// SubAdmin and CadFileUploader roles pass the role check.
        /// </summary>
        [HttpPut, Route("{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage Edit360ViewerFile(string id, HttpRequestMessage request)
        {
            HttpResponseMessage? errResponse = null;

            if (!Global.FlexLicManager.CanUse360Viewer)
            {
                errResponse = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string errorString = "360 Viewer is not supported due to missing FlexLm license feature on server.";
                errResponse.Content = new StringContent(errorString, Encoding.UTF8);
                return errResponse;
            }

            string[] requiredRoles = new string[] { "Admin", "SubAdmin", "CadFileUploader" };
            // A non-null result is a finished error response that is returned as-is; null means
            // the caller holds one of the listed roles.
            errResponse = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, requiredRoles);
            if (errResponse != null)
                return errResponse;

            errResponse = WebApiHelper.RedirectNullContent(request);
            if (errResponse != null)
            {
                return errResponse;
            }

            // -Parse out File and form fields from content-
            var contentType = request.Content.Headers.ContentType;
            var mediaType = contentType?.MediaType ?? "";
            NameValueCollection? nvc = null;
            // Three body formats fill the same field collection. For any other content type, nvc
            // stays null.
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

            var name = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            var description = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
            var folder = WebApiHelper.GetValuesFromNvc(nvc, "Folder").FirstOrDefault();
            var subfolder = WebApiHelper.GetValuesFromNvc(nvc, "SubFolderId").FirstOrDefault();
            // When SubFolderId is present it overrides Folder, so a client that sends both ends up
            // using the subfolder.
            if (subfolder != null)
                folder = subfolder;

            // Image may repeat. Each occurrence becomes one CSV row, so the same image can be
            // placed several times.
            string[] newidarray = WebApiHelper.GetValuesFromNvc(nvc, "Image").ToArray();

            bool ChangeFolder = false;
            var ChangeFolderString = WebApiHelper.GetValuesFromNvc(nvc, "ChangeFolder").FirstOrDefault();
            // bool.TryParse accepts "true" or "false" in any letter case. When that fails, only
            // the exact lowercase "on" that an HTML checkbox posts sets the flag; "ON" or "yes"
            // leave it false.
            if (!(bool.TryParse(ChangeFolderString, out ChangeFolder)) && ChangeFolderString != null && string.Compare(ChangeFolderString, "on") == 0)
                ChangeFolder = true;

            List<KeyValuePair<string, int>> newids = new List<KeyValuePair<string, int>>();
            // Collapses the Image values into (id, occurrences) pairs in first-seen order, so
            // ["a","b","a"] becomes [("a",2),("b",1)]. The package builder uses each count to
            // decide how many indexed values it reads from that image's fields.
            foreach (var x in newidarray.GroupBy(x => x).Select(a => new { a, count = a.Count() }).Select(a => new { Value = a.a.Key, a.count }))
                newids.Add(new KeyValuePair<string, int>(x.Value, x.count));

            // -Clean up Id parameter and check for other issues-
            Guid idvalidguid;
            // Normalises any GUID spelling TryParse accepts to the lowercase hyphenated form that
            // Create360ViewerPackage uses for ids and folder names, so "{0F8F...}" becomes
            // "0f8f...". Any other text sets id to null.
            if (Guid.TryParse(id, out idvalidguid))
                id = idvalidguid.ToString();
            else
                id = null;

            List<string> errorstrings = new List<string>();
            bool isvalid = true;
            if (string.IsNullOrWhiteSpace(name))
            {
                errorstrings.Add("Name is required");
                isvalid = false;
            }

            // A name is always required, but a folder is required only when a move is requested.
            if (ChangeFolder && string.IsNullOrWhiteSpace(folder))
            {
                errorstrings.Add("Folder (id) is required");
                isvalid = false;
            }

            if (!isvalid)
            {
                // All collected messages are returned together, so a request missing both name and
                // folder gets two messages.
                errResponse = WebApiHelper.RedirectBadRequestInvalidInput(request, errorstrings);
                return errResponse;
            }

            // -Check that user has permissions to edit the existing file 
            // and write to the folder.
            bool haspermission = false;
            using (var ctx = new ApplicationDbContext())
            {
                // Admin and SubAdmin skip folder checks here. Other users need ReadWrite or higher
                // on both the target folder and the folder that currently holds the package.
                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                {
                    haspermission = true;
                }
                else
                {
                    // This target-folder check runs even when ChangeFolder is false. In that case
                    // folder is whatever Folder or SubFolderId value the client sent.
                    FolderHelper.FolderPermissionLevel perm = FolderHelper.GetFolderUserPermission(ctx, folder, User.Identity.GetUserId());
                    haspermission = (perm >= FolderHelper.FolderPermissionLevel.ReadWrite);
                    if (haspermission)
                    {
                        string existingFolderId = FolderHelper.GetItemFolderId(ctx, id);
                        FolderHelper.FolderPermissionLevel existingPerm = FolderHelper.GetFolderUserPermission(ctx, existingFolderId, User.Identity.GetUserId());
                        haspermission = (existingPerm >= FolderHelper.FolderPermissionLevel.ReadWrite);
                    }
                }
            }
            // A denial is logged as PermissionDenied under the create-error event name, with the
            // user name and folder, and a 403 is returned.
            if (!haspermission)
            {
                // - Record usage log -
                UsageLogHelper.AddUsageLogEntry("360ViewerPackageCreateError", "PermissionDenied", true, 2, User.Identity.GetUserId(),
                                                $"user {User.Identity.GetUserName()} does not have permission to write to the folder {folder}");

                string errorString = "No permission to write to project, file not created.";
                HttpResponseMessage error = new HttpResponseMessage(HttpStatusCode.Forbidden);
                error.Content = new StringContent(errorString, Encoding.UTF8);
                return error;
            }

            string idString = "";
            // Rebuilds the files on disk before any database change. idString receives the new CSV
            // text that becomes ImageInfo.
            if (!this.Edit360ViewerPackage(id, newids, nvc, ref idString))
            {
                string errString = "Error editing 360 Viewer Package";
                errResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
                errResponse.Content = new StringContent(errString, Encoding.UTF8);
                return errResponse;
            }

            string CurrentDirectory = ConfigurationManager.AppSettings["DataDir"];
            // Reads the rebuilt zip so that FileSize and ModifiedDate on the row describe the file
            // just written.
            string dirpath = Path.Combine(CurrentDirectory, "360ViewerData", "Packages", id, "360ViewerPackage.zip");
            FileInfo newownerfile = new FileInfo(dirpath);

            string useridentity = User.Identity.GetUserId();

            using (var ctx = new ApplicationDbContext())
            {
                var package = ctx._360ViewerFiles.Where(a => a.Id == id).FirstOrDefault();
                // If no row has this id, nothing is saved here, although the package folder and
                // zip were already rebuilt above.
                if (package != null)
                {
                    package.Name = name;
                    package.Description = description;
                    package.ImageInfo = idString;
                    package.FileSize = newownerfile.Length;
                    package.ModifiedDate = newownerfile.LastWriteTime;
                    package.ModifiedBy = useridentity;
                    ctx.SaveChanges();
                }

                // The move checks ReadWrite on both folders again for every caller, admins
                // included. A caller below that level on either folder gets a FolderChangeFail log
                // entry, the package stays where it was, and the response is still 200.
                if (ChangeFolder)
                {
                    var foldername = FolderHelper.GetFolderName(ctx, folder);
                    string fileFolderId = FolderHelper.GetItemFolderId(ctx, id);
                    if (FolderHelper.GetFolderUserPermission(ctx, fileFolderId, useridentity) >= FolderHelper.FolderPermissionLevel.ReadWrite &&
                        FolderHelper.GetFolderUserPermission(ctx, folder, useridentity) >= FolderHelper.FolderPermissionLevel.ReadWrite)
                    {
                        // Assigns the package to the single target folder and logs the move with
                        // the folder's name.
                        FolderHelper.SetAsFolderContent(ctx, id, new string[] { folder });
                        string logdetail = $"360ViewerFile {id} moved to folder {foldername}.";
                        UsageLogHelper.AddUsageLogEntry("360ViewerEdit", "FolderChange", true, 1, useridentity, logdetail);
                    }
                    else
                        UsageLogHelper.AddUsageLogEntry("360ViewerEdit", "FolderChangeFail", true, 1, useridentity, "Lack of permissons");
                }
            }

            // The same success text is returned whether or not a requested move was carried out.
            errResponse = new HttpResponseMessage(HttpStatusCode.OK);
            errResponse.Content = new StringContent("Edited file", Encoding.UTF8);
            return errResponse;
        }


        /// <summary>
        /// Creates a new package. It checks for a name, a folder and at least one image, checks
        /// write access to the folder, builds the zip under a fresh GUID, inserts the row, and then
        /// places it in the folder.
        /// </summary>
        [HttpPost, Route("New")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage NewViewer360File(HttpRequestMessage request)
        {
            HttpResponseMessage? errResponse = null;

            if (!Global.FlexLicManager.CanUse360Viewer)
            {
                errResponse = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string errorString = "360 Viewer is not supported due to missing FlexLm license feature on server.";
                errResponse.Content = new StringContent(errorString, Encoding.UTF8);
                return errResponse;
            }

            string[] requiredRoles = new string[] { "Admin", "SubAdmin","CadFileUploader" };
            errResponse = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, requiredRoles);
            if (errResponse != null)
                return errResponse;

            errResponse = WebApiHelper.RedirectNullContent(request);
            if (errResponse != null)
            {
                return errResponse;
            }

            // -Parse out File and form fields from content-
            var contentType = request.Content.Headers.ContentType;
            var mediaType = contentType?.MediaType ?? "";
            NameValueCollection? nvc = null;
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

            var name = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            var description = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
            var folder = WebApiHelper.GetValuesFromNvc(nvc, "Folder").FirstOrDefault();
            var subfolder = WebApiHelper.GetValuesFromNvc(nvc, "SubFolderId").FirstOrDefault();
            if (subfolder != null)
                folder = subfolder;

            string[] imageidarray = WebApiHelper.GetValuesFromNvc(nvc, "Image").ToArray();
            List<KeyValuePair<string,int>> imageids = new List<KeyValuePair<string, int>>();
            // Groups repeated Image ids into (id, count) pairs the same way editing does. Here an
            // empty list is rejected below.
            foreach (var a in imageidarray.GroupBy(x => x).Select(g => new { g, count = g.Count() }).Select(a => new { Value = a.g.Key,  a.count} ))
                imageids.Add(new KeyValuePair<string, int>(a.Value, a.count));

            List<string> errorstrings = new List<string>();
            bool isvalid = true;
            if (string.IsNullOrWhiteSpace(name))
            {
                errorstrings.Add("Name is required");
                isvalid = false;
            }
                
            // Unlike editing, creation always requires a folder.
            if (string.IsNullOrWhiteSpace(folder))
            {
                errorstrings.Add("Folder (id) is required");
                isvalid = false;
            }
            if (imageids.Count() == 0)
            {
                errorstrings.Add("No Images added");
                isvalid = false;
            }

            if (!isvalid)
            {
                errResponse = WebApiHelper.RedirectBadRequestInvalidInput(request, errorstrings);
                return errResponse;
            }

            // -check that user has permissions to write to the folder-
            bool haspermission = false;
            // Only the target folder is checked, because a new package has no current folder yet.
            using (var ctx = new ApplicationDbContext())
            {
                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                {
                    haspermission = true;
                }
                else
                {
                    FolderHelper.FolderPermissionLevel perm = FolderHelper.GetFolderUserPermission(ctx, folder, User.Identity.GetUserId());
                    haspermission = (perm >= FolderHelper.FolderPermissionLevel.ReadWrite);
                }
            }
            if (!haspermission)
            {
                // - Record usage log -
                UsageLogHelper.AddUsageLogEntry("360ViewerPackageCreateError", "PermissionDenied", true, 2, User.Identity.GetUserId(),
                                                $"user {User.Identity.GetUserName()} does not have permission to write to the folder {folder}");

                string errorString = "No permission to write to project, file not created.";
                HttpResponseMessage error = new HttpResponseMessage(HttpStatusCode.Forbidden);
                error.Content = new StringContent(errorString, Encoding.UTF8);
                return error;
            }

            // -create the file -
            string? outputfilepath = null;
            string? imageidstring = "";
            // Builds the package on disk first. outputfilepath receives the zip path and
            // imageidstring receives the CSV text including ImageId.
            string idString = Create360ViewerPackage(imageids, ref outputfilepath, nvc, ref imageidstring);

            string useridentity = User.Identity.GetUserId();

            using (var ctx = new ApplicationDbContext())
            {
                // The row's created and modified times come from the zip's file-system times
                // rather than from the clock.
                FileInfo newownerfile = new FileInfo(outputfilepath);

                _360ViewerFile newfile = new _360ViewerFile()
                {
                    Id = idString,
                    Name = name,
                    Description = description,
                    CreatedDate = newownerfile.CreationTime,
                    ModifiedDate = newownerfile.LastWriteTime,
                    FileSize = newownerfile.Length,
                    CreatedBy = useridentity,
                    ModifiedBy = useridentity,
                    ImageInfo = imageidstring,
                };
                ctx._360ViewerFiles.Add(newfile);

                // The row is saved before folder placement, so the package exists in the database
                // even when the permission re-check below fails. That re-check has no role
                // exemption.
                ctx.SaveChanges();
                var foldername = FolderHelper.GetFolderName(ctx, folder);
                if (FolderHelper.GetFolderUserPermission(ctx, folder, useridentity) >= FolderHelper.FolderPermissionLevel.ReadWrite)
                {
                    FolderHelper.SetAsFolderContent(ctx, idString, new string[] { folder });
                    // Only creation calls SetModelProjectPropertyBasedOnFolder after placing the
                    // package in its folder.
                    FolderHelper.SetModelProjectPropertyBasedOnFolder(ctx, idString);
                    string logdetail = $"360 Viewer File {idString} moved to folder {foldername}.";
                    UsageLogHelper.AddUsageLogEntry("360ViewerFile", "FolderChange", true, 1, useridentity, logdetail);
                }
                else
                    UsageLogHelper.AddUsageLogEntry("360ViewerEdit", "FolderChangeFail", true, 1, useridentity, "Lack of permissons");
            }

            errResponse = new HttpResponseMessage(HttpStatusCode.OK);
            errResponse.Content = new StringContent("Edited file", Encoding.UTF8);
            return errResponse;
        }

        /// <summary>
        /// Deletes the packages named by one or more Id fields in the body, handling each id
        /// separately. The reply counts how many were deleted and how many were refused. This
        /// action carries no EnableCors attribute.
        /// </summary>
        [HttpDelete, Route("")]
        public HttpResponseMessage Delete360ViewerFile(HttpRequestMessage request)
        {
            HttpResponseMessage? errResponse = null;

            if (!Global.FlexLicManager.CanUse360Viewer)
            {
                errResponse = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string errorString = "360 Viewer is not supported due to missing FlexLm license feature on server.";
                errResponse.Content = new StringContent(errorString, Encoding.UTF8);
                return errResponse;
            }

            string[] requiredRoles = new string[] { "Admin", "SubAdmin", "CadFileUploader" };
            errResponse = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, requiredRoles);
            if (errResponse != null)
                return errResponse;

            errResponse = WebApiHelper.RedirectNullContent(request);
            if (errResponse != null)
            {
                return errResponse;
            }

            var useridentity = User.Identity.GetUserId();

            // -Parse out File and form fields from content-
            var contentType = request.Content.Headers.ContentType;
            var mediaType = contentType?.MediaType ?? "";
            NameValueCollection? nvc = null;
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

            string[] ids = WebApiHelper.GetValuesFromNvc(nvc, "Id");
            int count = ids.Count();
            // Ids that are not GUIDs become null. They are skipped later without being counted as
            // either deleted or refused.
            for (int i = 0; i < count; ++i)
            {
                Guid validguid;
                if (Guid.TryParse(ids[i], out validguid))
                    ids[i] = validguid.ToString();
                else
                    ids[i] = null;
            }

            int deletedmodels = 0;
            int permissionfailures = 0;

            string downloadpath =  Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "360ViewerData"), "Packages");

            // - Remove package entries from database and package folders from storage -
            if (count > 0)
            {
                using (var ctx = new ApplicationDbContext())
                {
                    for (int i = 0; i < count; ++i)
                    {
                        var id = ids[i];
                        if (id != null)
                        {
                            string folderid = FolderHelper.GetItemFolderId(ctx, id);
                            // Every caller, admins included, needs ReadWrite on the package's
                            // folder. A lower level adds one permission failure and leaves that
                            // package untouched.
                            if (FolderHelper.GetFolderUserPermission(ctx, folderid, useridentity) < FolderHelper.FolderPermissionLevel.ReadWrite)
                            {
                                ++permissionfailures;
                                continue;
                            }

                            // Each matching row is logged with its name before removal, so the log
                            // keeps the name that is about to disappear.
                            var mdldel = ctx._360ViewerFiles.Where(a => a.Id == id).ToArray();
                            foreach (var a in mdldel)
                            {
                                string logmsg = $"Viewer File Id={a.Id} Name={a.Name}";
                                UsageLogHelper.AddUsageLogEntry("Viewer Files", "Delete", true, 1, User.Identity.GetUserId(), logmsg);
                            }
                            ctx._360ViewerFiles.RemoveRange(mdldel);
                            mdldel = null;

                            // The package folder is deleted immediately, while the row removals
                            // wait for the single SaveChanges after the loop. The deleted count
                            // rises whether or not a row matched, so a valid GUID with no row
                            // still counts.
                            string file360path = Path.Combine(downloadpath, id);
                            if (Directory.Exists(file360path))
                                Directory.Delete(file360path, true);
                            ++deletedmodels;
                        }
                    }
                    ctx.SaveChanges();

                    errResponse = new HttpResponseMessage(HttpStatusCode.OK);
                    string resultmessage = $"Deleted {deletedmodels} 360 viewer packages(s).";
                    // For example, three valid ids with one refused produce "Deleted 2 360 viewer
                    // packages(s). Insufficient permissions to delete 1 360 viewer packages(s)."
                    if (permissionfailures > 0)
                        resultmessage += $" Insufficient permissions to delete {permissionfailures} 360 viewer packages(s).";

                    errResponse.Content = new StringContent(resultmessage, Encoding.UTF8);
                }
            }
            else
            {
                // An empty Id list gets a bad request. A list whose ids were all invalid instead
                // takes the branch above and returns 200 with "Deleted 0".
                errResponse = WebApiHelper.RedirectBadRequestInvalidInput(request, "Deleted 0 360 viewer packages(s)");
                return errResponse;
            }

            return errResponse;
        }

        /// <summary>
        /// Rebuilds an existing package folder in place, creating it if it is missing. It clears
        /// everything except the current zip, regenerates images and Images.csv in Temp, and swaps
        /// in a new zip. imageIdString receives the CSV text with ImageId for the database.
        /// </summary>
        [NonAction]
        private bool Edit360ViewerPackage(string id, List<KeyValuePair<string,int>> imageids, NameValueCollection nvc, ref string imageIdString)
        {
            string CurrentDirectory = ConfigurationManager.AppSettings["DataDir"];
            string DownloadPath = Path.Combine(CurrentDirectory, "360ViewerData", "Packages");

            string packageDest = Path.Combine(DownloadPath, id);
            if (!Directory.Exists(packageDest))
                Directory.CreateDirectory(packageDest);
            DirectoryInfo packageDirectoryInfo = new DirectoryInfo(packageDest);

            // Deleting every other file also removes any leftover "360ViewerPackage.zip.new",
            // which ZipFile.CreateFromDirectory would otherwise refuse to overwrite. Deleting
            // subdirectories clears any stale Temp folder.
            foreach (FileInfo file in packageDirectoryInfo.GetFiles()) 
                if (file.Name != "360ViewerPackage.zip")
                    file.Delete();
            
            foreach (DirectoryInfo subDirectory in packageDirectoryInfo.GetDirectories()) 
                subDirectory.Delete(true);

            string tempfolderpath = Path.Combine(packageDest, "Temp");
            string imagepath = Path.Combine(tempfolderpath, "Images");

            Directory.CreateDirectory(imagepath);

            // The column order here is the CSV header order. ImageId comes first and is dropped
            // later for the zipped copy.
            DataTable dataTable = new DataTable("360Viewer");
            dataTable.Columns.Add("ImageId", typeof(string));
            dataTable.Columns.Add("Site", typeof(string));
            dataTable.Columns.Add("Name", typeof(string));
            dataTable.Columns.Add("x", typeof(string));
            dataTable.Columns.Add("y", typeof(string));
            dataTable.Columns.Add("Altitude", typeof(string));
            dataTable.Columns.Add("Rotation", typeof(string));
            dataTable.Columns.Add("FILE", typeof(string));

            using (var ctx = new ApplicationDbContext())
            {
                // Each distinct image id is queried once; how many times it occurs is looked up
                // per file below.
                string[] ids = imageids.Select(a => a.Key).Distinct().ToArray();

                var res = ctx.NonProcFiles.Where(a => ids.Any(y => a.Id == y)).Select(iid => new { iid });
                foreach (var c in res)
                {
                    // Images are stored under their NonProcFile Name. When a file of that name is
                    // already present the copy is skipped, so two sources with the same Name share
                    // one image.
                    string newimagefilepath = Path.Combine(imagepath, c.iid.Name);

                    if (!File.Exists(newimagefilepath))
                        File.Copy(c.iid.Filepath, newimagefilepath);

                    // Add row to DataTable for Csv file
                    int count = imageids.Where(a => a.Key == c.iid.Id).Select(a => a.Value).FirstOrDefault();
                    // count is how many times this id occurred in Image. Row i takes the i-th
                    // value of each "<field>-<imageId>" key; for an id "a" seen twice, the rows
                    // read site-a[0] and site-a[1]. Each of these fields needs at least count
                    // values, or the indexing throws.
                    for (int i = 0; i < count; ++i)
                    {
                        DataRow newrow = dataTable.Rows.Add();
                        string site = WebApiHelper.GetValuesFromNvc(nvc, "site-" + c.iid.Id).ToArray()[i].ToString();
                        string name = WebApiHelper.GetValuesFromNvc(nvc, "name-" + c.iid.Id).ToArray()[i].ToString();
                        string x = WebApiHelper.GetValuesFromNvc(nvc, "x-" + c.iid.Id).ToArray()[i].ToString();
                        string y = WebApiHelper.GetValuesFromNvc(nvc, "y-" + c.iid.Id).ToArray()[i].ToString();
                        string altitude = WebApiHelper.GetValuesFromNvc(nvc, "altitude-" + c.iid.Id).ToArray()[i].ToString();
                        string rotationx = WebApiHelper.GetValuesFromNvc(nvc, "rotationx-" + c.iid.Id).ToArray()[i].ToString();
                        string rotationy = WebApiHelper.GetValuesFromNvc(nvc, "rotationy-" + c.iid.Id).ToArray()[i].ToString();
                        string rotationz = WebApiHelper.GetValuesFromNvc(nvc, "rotationz-" + c.iid.Id).ToArray()[i].ToString();
                        string image = "Images/" + c.iid.Name;

                        // Decimal commas in the rotations become points before the three axes are
                        // joined with commas, so "1,5", "0" and "90" give "1.5,0,90". Without this
                        // the joined value could not be split back apart. x, y and altitude are
                        // not converted.
                        if (rotationx != null && rotationx.Contains(','))
                            rotationx = rotationx.Replace(',', '.');
                        if (rotationy != null && rotationy.Contains(','))
                            rotationy = rotationy.Replace(',', '.');
                        if (rotationz != null && rotationz.Contains(','))
                            rotationz = rotationz.Replace(',', '.');

                        newrow["ImageId"] = c.iid.Id;
                        newrow["Site"] = site;
                        newrow["Name"] = name;
                        newrow["x"] = x;
                        newrow["y"] = y;
                        newrow["Altitude"] = altitude;
                        newrow["Rotation"] = rotationx + "," + rotationy + "," + rotationz;
                        newrow["FILE"] = image;
                        newrow.AcceptChanges();
                    }
                }
            }

            // Create .csv file
            byte[] bytes = CsvFileHelper.DataTableToCsvBytes(dataTable, true);
            // Decodes the CSV bytes to text for the database and drops a leading byte-order mark
            // U+FEFF if there is one, so the stored string starts with the header row.
            imageIdString = Encoding.UTF8.GetString(bytes);
            if (imageIdString.StartsWith("\uFEFF"))
                imageIdString = imageIdString.Substring(1);

            // Drops ImageId so the zipped Images.csv holds only the site, name, position, rotation
            // and FILE columns. FILE paths such as "Images/x.jpg" point at the Images folder
            // stored next to Images.csv at the zip root.
            dataTable.Columns.Remove("ImageId");
            string imageinfofilepath = Path.Combine(tempfolderpath, "Images.csv");
            bytes = CsvFileHelper.DataTableToCsvBytes(dataTable, true);
            // FileMode.Create replaces any existing Images.csv.
            using (FileStream fileStream = new FileStream(imageinfofilepath, FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
            {
                fileStream.Write(bytes, 0, bytes.Length);
            }

            //Zip file
            string zipfilepath = Path.Combine(packageDest, "360ViewerPackage.zip");
            // The zip is first built under a .new name; the old zip is then deleted and the new
            // one moved into place. This keeps the previous zip until the new one is complete, and
            // the delete is needed because File.Move fails when the target exists.
            string newzipfilepath = zipfilepath + ".new";
            ZipFile.CreateFromDirectory(tempfolderpath, newzipfilepath);
            if (File.Exists(zipfilepath))
                File.Delete(zipfilepath);
            File.Move(newzipfilepath, zipfilepath);
            DirectoryInfo tempinfo = new DirectoryInfo(tempfolderpath);

            foreach (var entry in tempinfo.GetFiles())
            {
                entry.Delete();
            }
            // After Temp is removed, the package folder holds only 360ViewerPackage.zip.
            tempinfo.Delete(true);

            return true;
        }

        /// <summary>
        /// Creates a package folder under a fresh GUID using the same image, CSV and zip steps as
        /// editing, and returns the GUID. filepath receives the zip's full path.
        /// </summary>
        [NonAction]
        private string Create360ViewerPackage(List<KeyValuePair<string,int>> imageids, ref string filepath, NameValueCollection nvc, ref string imageIdString)
        {
            // - Generate ID Guid -
            string CurrentDirectory = ConfigurationManager.AppSettings["DataDir"];
            string DownloadPath = Path.Combine(CurrentDirectory, "360ViewerData", "Packages");

            string? idString = null;
            string packageDest;
            string tempfolderpath;
            string imagepath;
            bool idexists = false;
            // Create a new id whose image folder doesn't exist yet
            do
            {
                // Draws GUIDs until the Temp/Images path under the new id does not exist yet.
                idString = System.Guid.NewGuid().ToString();
                packageDest = Path.Combine(DownloadPath, idString);
                tempfolderpath = Path.Combine(packageDest, "Temp");
                imagepath = Path.Combine(tempfolderpath, "Images");
                idexists = Directory.Exists(imagepath);
            } while (idexists);

            // One call creates the package folder, Temp and Images together.
            Directory.CreateDirectory(imagepath);

            DataTable dataTable = new DataTable("360Viewer");
            dataTable.Columns.Add("ImageId", typeof(string));
            dataTable.Columns.Add("Site", typeof(string));
            dataTable.Columns.Add("Name", typeof(string));
            dataTable.Columns.Add("x", typeof(string));
            dataTable.Columns.Add("y", typeof(string));
            dataTable.Columns.Add("Altitude", typeof(string));
            dataTable.Columns.Add("Rotation", typeof(string));
            dataTable.Columns.Add("FILE", typeof(string));

            using (var ctx = new ApplicationDbContext())
            {
                // The image copying and row building from here on match Edit360ViewerPackage,
                // including the duplicate-name copy skip and the count-indexed field reads.
                string[] ids = imageids.Select(a => a.Key).Distinct().ToArray();

                var res = ctx.NonProcFiles.Where(a => ids.Any(y => a.Id == y)).Select(iid => new { iid });
                foreach (var c in res)
                {
                    string newimagefilepath = Path.Combine(imagepath, c.iid.Name);
                    if (!File.Exists(newimagefilepath))
                        File.Copy(c.iid.Filepath, newimagefilepath);

                    // Add row to DataTable for Csv file
                    int count = imageids.Where(a => a.Key == c.iid.Id).Select(a => a.Value).FirstOrDefault();
                    for (int i = 0; i < count; ++i)
                    {
                        DataRow newrow = dataTable.Rows.Add();
                        string site = WebApiHelper.GetValuesFromNvc(nvc, "site-" + c.iid.Id).ToArray()[i].ToString();
                        string name = WebApiHelper.GetValuesFromNvc(nvc, "name-" + c.iid.Id).ToArray()[i].ToString();
                        string x = WebApiHelper.GetValuesFromNvc(nvc, "x-" + c.iid.Id).ToArray()[i].ToString();
                        string y = WebApiHelper.GetValuesFromNvc(nvc, "y-" + c.iid.Id).ToArray()[i].ToString();
                        string altitude = WebApiHelper.GetValuesFromNvc(nvc, "altitude-" + c.iid.Id).ToArray()[i].ToString();
                        string rotationx = WebApiHelper.GetValuesFromNvc(nvc, "rotationx-" + c.iid.Id).ToArray()[i].ToString();
                        string rotationy = WebApiHelper.GetValuesFromNvc(nvc, "rotationy-" + c.iid.Id).ToArray()[i].ToString();
                        string rotationz = WebApiHelper.GetValuesFromNvc(nvc, "rotationz-" + c.iid.Id).ToArray()[i].ToString();
                        string image = "Images/" + c.iid.Name;

                        // Rotation values get the same comma-to-point change as in editing, so the
                        // joined "x,y,z" value stays splittable.
                        if (rotationx != null && rotationx.Contains(','))
                            rotationx = rotationx.Replace(',','.');
                        if (rotationy != null && rotationy.Contains(','))
                            rotationy = rotationy.Replace(',','.');
                        if (rotationz != null && rotationz.Contains(','))
                            rotationz = rotationz.Replace(',','.'); 

                        newrow["ImageId"] = c.iid.Id;
                        newrow["Site"] = site;
                        newrow["Name"] = name;
                        newrow["x"] = x;
                        newrow["y"] = y;
                        newrow["Altitude"] = altitude;
                        newrow["Rotation"] = rotationx + "," + rotationy + "," + rotationz;
                        newrow["FILE"] = image;
                        newrow.AcceptChanges();
                    }
                }
            }

            // Create .csv file
            byte[] bytes = CsvFileHelper.DataTableToCsvBytes(dataTable, true);
            // Stores the UTF-8 text with any leading U+FEFF removed, the same as in editing.
            imageIdString = Encoding.UTF8.GetString(bytes);
            if(imageIdString.StartsWith("\uFEFF"))
                imageIdString = imageIdString.Substring(1);

            dataTable.Columns.Remove("ImageId");
            string imageinfofilepath = Path.Combine(tempfolderpath, "Images.csv");
            bytes = CsvFileHelper.DataTableToCsvBytes(dataTable, true);
            using (FileStream fileStream = new FileStream(imageinfofilepath, FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
            {
                fileStream.Write(bytes, 0, bytes.Length);
            }

            //Zip file
            string zipfilepath = Path.Combine(packageDest, "360ViewerPackage.zip");
            // The folder is new, so the zip is written directly with no .new step.
            // CreateFromDirectory puts Images.csv and Images/ at the zip root.
            ZipFile.CreateFromDirectory(tempfolderpath, zipfilepath);
            DirectoryInfo newinfo = new DirectoryInfo(tempfolderpath);

            foreach (var entry in newinfo.GetFiles())
            {
                entry.Delete();
            }
            newinfo.Delete(true);

            // Hands the zip path back to the caller, which reads the file's size and times for the
            // new row.
            filepath = zipfilepath;
            return idString;
        }

        /// <summary>
        /// Downloads a package zip for GET or HEAD requests. Any id that is not a GUID gets a bare
        /// 404.
        /// </summary>
        [HttpHead, HttpGet, Route("{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage Return360ViewerPackage(string id)
        {
            if (!Global.FlexLicManager.CanUse360Viewer)
            {
                HttpResponseMessage errorResponse = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string errorString = "360 Viewer is not supported due to missing FlexLm license feature on server.";
                errorResponse.Content = new StringContent(errorString, Encoding.UTF8);
                return errorResponse;
            }

            // -clean up Id parameter-
            Guid validguid;
            if (!Guid.TryParse(id, out validguid))
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            id = validguid.ToString();

            // - Get file entry -
            VRData viewer360Data = new VRData(Encoding.UTF8);
            // VRData resolves the package file. A null result, or a file missing on disk, gives
            // 404 "No File Found".
            FileInfo packageFile360Info = viewer360Data.Get360ViewerFile(id);
            if (packageFile360Info == null || !packageFile360Info.Exists)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("No File Found", Encoding.UTF8) };
            }

            // - Check that user may read from the package's folder -
            using (var ctx = new ApplicationDbContext())
            {
                // Non-admins need at least Read permission on the folder holding the package;
                // Admin and SubAdmin skip this check.
                if (!(User.IsInRole("Admin") || User.IsInRole("SubAdmin")) &&
                    FolderHelper.GetFolderUserPermission(ctx, FolderHelper.GetItemFolderId(ctx, id), User.Identity.GetUserId()) < FolderHelper.FolderPermissionLevel.Read)
                    return new HttpResponseMessage(HttpStatusCode.Forbidden);
            }

            // - Fill in Http Header fields -
            string? friendlyDownloadName = null; // No friendly filename on this one
            // Private means browsers may cache the download but shared caches may not.
            CacheControlHeaderValue? cacheControl = new CacheControlHeaderValue()
            {
                Private = true,
            };
            MediaTypeHeaderValue mediaType = new MediaTypeHeaderValue("application/octet-stream");
            Dictionary<string, string> customheaders = new Dictionary<string, string>();
            // The helper builds the file response with no friendly file name and no custom
            // headers.
            HttpResponseMessage response = WebApiHelper.ReturnFileAsHttpResponse(Request, packageFile360Info, friendlyDownloadName, cacheControl, mediaType, customheaders);
            // The access is recorded only when the helper's response has a success status.
            if (response.IsSuccessStatusCode)
            {
                UsageLogHelper.RecordModelAccessEvent(User.Identity.GetUserId(), id, packageFile360Info.Name);
            }

            // - Return the file download response -
            return response;
        }
    }
    
}
