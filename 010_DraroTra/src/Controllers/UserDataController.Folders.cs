/*
 * Serves two GET endpoints that list the folders a user may see. The response is XML by default,
 * or JSON when the Accept header names application/json. Each endpoint reads option flags from the
 * query string, opens one ApplicationDbContext and checks permissions through FolderHelper before
 * copying folder rows into a DataTable. When a ModelMoveTo folder is given, the listing goes ahead
 * only if the user can write to that target. After the context is disposed, the table is
 * serialized to JSON or XML, or is handed to WebApiHelper.DataTableToSha1StringResponse when
 * crc_only is true.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Logic;
using static DraroTra.Logic.FolderHelper;

namespace DraroTra.Controllers
{
    public partial class UserDataController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Returns an XML document containing a list of the user's current top level folders.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("Folders")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnFolders(System.Net.Http.HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // The user id feeds every permission lookup below, while isAdmin gates only the
            // other-users and orphaned sections.
            string userId = this.User.Identity.GetUserId<string>();
            bool isAdmin = this.User.IsInRole("Admin");

            // default to XML response type
            string responseType = "application/xml";

            // if the Accept request header is not empty then try to see if we should respond with JSON instead
            if (request.Headers.Accept != null)
            {
                // MediaType excludes parameters such as q, so any JSON entry wins whatever its
                // weight: for 'application/xml, application/json;q=0.1' the response is JSON.
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) // find the first with JSON and use that..
                {
                    // respond as JSON
                    responseType = "application/json";
                }
            }

            // The query pairs are materialized once and their keys are matched case-insensitively,
            // so 'Recursive=true' and 'recursive=true' behave alike. Only the first value of a
            // repeated key is used.
            List<KeyValuePair<string, string>> values = request.GetQueryNameValuePairs().ToList();
            // A non-blank ModelMoveTo marks the request as picking a move or copy target and turns
            // on the write check further down.
            string selectFolderId = values.Where(a => string.Compare(a.Key, "ModelMoveTo", true) == 0).Select(a => a.Value).FirstOrDefault();

            bool recursive = false;
            // bool.TryParse accepts 'true' or 'false' in any case. A missing key yields null, and
            // null or any other text such as '1' leaves the flag false.
            bool.TryParse(values.Where(a => string.Compare(a.Key, "recursive", true) == 0).Select(a => a.Value).FirstOrDefault(), out recursive);

            bool contentCounts = false;
            bool.TryParse(values.Where(a => string.Compare(a.Key, "contentCounts", true) == 0).Select(a => a.Value).FirstOrDefault(), out contentCounts);

            bool includeOrphaned = false;
            bool.TryParse(values.Where(a => string.Compare(a.Key, "IncludeOrphaned", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeOrphaned);

            bool includeReadOnly = false;
            // IncludeReadOnly is honoured only when no ModelMoveTo key is present, so a target
            // picker keeps the ReadWrite threshold. An empty ModelMoveTo value still counts as
            // present here, yet it skips the write check below.
            if (selectFolderId == null)
            {
                bool.TryParse(request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "IncludeReadOnly", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeReadOnly);
            }

            bool includeAllUsers = false;
            bool.TryParse(request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "IncludeAllUsers", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeAllUsers);

            // For the selectfolderid (for a move|copy target) do not allow copy to folders
            // that are not writeable... GetFolderUserPermission defaults to read only if not found.

            // build the dataTable
            DataTable dataTable = new DataTable("ArrayOfFolder");
            // Id, Name, Description and Type are present in every response, whatever flags are
            // set.
            dataTable.Columns.Add("Id", typeof(string));
            dataTable.Columns.Add("Name", typeof(string));
            dataTable.Columns.Add("Description", typeof(string));
            dataTable.Columns.Add("Type", typeof(string));
            if (recursive)
            {
                // This column is added only in recursive mode, where the rows come from
                // FolderHelper tree tables through ImportRow.
                dataTable.Columns.Add("ParentId", typeof(string));
            }
            if (contentCounts)
            {
                // Each cell holds the dictionary the helper returns for that folder, so the column
                // is typed as that dictionary.
                dataTable.Columns.Add("ContentCounts", typeof(Dictionary<string, int>));
            }

            // One context serves all permission checks and folder queries. It is disposed before
            // serialization, which works only on the in-memory table.
            using (var db = new ApplicationDbContext())
            {
                bool ok = true;
                // GetItemFolderId resolves the ModelMoveTo id to the folder whose permission is
                // tested. If that test fails, the response carries only the column headers and no
                // rows.
                if (!string.IsNullOrWhiteSpace(selectFolderId))
                {
                    // check the user can write to the selectFolderid (which must not be null)
                    string selectAllowedFolderId = FolderHelper.GetItemFolderId(db, selectFolderId);
                    // ReadWrite is required here regardless of IncludeReadOnly. A user holding
                    // only Read on the target gets an empty listing.
                    if (FolderHelper.GetFolderUserPermission(db, selectAllowedFolderId, userId, false) < FolderHelper.FolderPermissionLevel.ReadWrite)
                    {
                        ok = false;  // do not allow selecting a folder the user could not write to (including admin - must explicitly create a copy as a user)
                    }
                }
                if (ok)
                {
                    // Unauthenticated callers skip only this personal-folder section; the admin,
                    // common and project sections below still run.
                    if (this.User.Identity.IsAuthenticated)
                    {
                        // check if user can list any users other folders... if the user does not have READ, or WRITE permission
                        // to their users folder then just list their folders name.. Client will display the folder name and give
                        // an error if they try to copy it.
                        string usersFolderId = FolderHelper.GetUserFolderId(db, userId);
                        // The threshold is Read when IncludeReadOnly is true and ReadWrite
                        // otherwise. For example, a user with only Read on their own folder sees
                        // it with IncludeReadOnly=true but gets no personal row without it.
                        if (FolderHelper.GetFolderUserPermission(db, usersFolderId, userId, false) >= (includeReadOnly ? FolderHelper.FolderPermissionLevel.Read : FolderHelper.FolderPermissionLevel.ReadWrite))
                        {
                            if (recursive == true) // true for model copy|move
                            {
                                // In recursive mode the helper's tree table supplies the rows, and
                                // content counts are added to that table before its rows are
                                // copied across.
                                var tableTree = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(db, userId);
                                if (contentCounts)
                                {
                                    FolderHelper.AddContentCountsToFolderTree(db, tableTree);
                                }
                                // ImportRow copies only the values whose column names exist in
                                // this table. Any extra tree columns are dropped.
                                foreach (DataRow row in tableTree.Rows)
                                {
                                    dataTable.ImportRow(row);
                                }
                            }
                            else
                            {
                                // only load the users immediate children
                                Folder folder = db.Folders.Where(a => a.Id == usersFolderId).FirstOrDefault();
                                {
                                    // Rows.Add() appends an empty row that is then filled in. The
                                    // '(User) ' prefix and the Type 'Self' mark the caller's own
                                    // folder.
                                    DataRow dataRow = dataTable.Rows.Add();
                                    dataRow["Id"] = folder.Id;
                                    dataRow["Name"] = "(User) " + folder.Name;
                                    dataRow["Description"] = folder.Description;
                                    dataRow["Type"] = "Self";
                                    if (contentCounts)
                                    {
                                        dataRow["ContentCounts"] = FolderHelper.GetContentTypeCountForFolder(db, folder.Id);
                                    }
                                }
                            }
                        }
                    }
                    // The non-short-circuit & still needs both flags to be true: only an admin who
                    // asks for IncludeAllUsers sees other users' folders.
                    if (includeAllUsers & isAdmin)
                    {
                        if (recursive == true)
                        {
                            // The same Read or ReadWrite threshold chosen from IncludeReadOnly is
                            // passed on to the helper for the other users' trees.
                            var tableTree = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(db, userId, includeReadOnly ? FolderHelper.FolderPermissionLevel.Read : FolderHelper.FolderPermissionLevel.ReadWrite);
                            if (contentCounts)
                            {
                                FolderHelper.AddContentCountsToFolderTree(db, tableTree);
                            }

                            foreach (DataRow row in tableTree.Rows)
                            {
                                dataTable.ImportRow(row);
                            }
                        }
                        else
                        {
                            // only the top level users folders
                            foreach (Folder folder in db.Folders.Where(f => f.Owner != null && f.Owner != userId))
                            {
                                // Apart from the admin gate above, ownership is the only filter
                                // here: every folder with a non-null Owner other than the caller
                                // gets a 'User' row with an unprefixed name.
                                DataRow dataRow = dataTable.Rows.Add();
                                dataRow["Id"] = folder.Id;
                                dataRow["Name"] = folder.Name;
                                dataRow["Description"] = folder.Description;
                                dataRow["Type"] = "User";
                                if (contentCounts)
                                {
                                    dataRow["ContentCounts"] = FolderHelper.GetContentTypeCountForFolder(db, folder.Id);
                                }
                            }
                        }
                    }

                    // get the common folders
                    string commonFolderId = FolderHelper.GetCommonFolderId(db);
                    // A single check on the common root decides whether any common folder appears
                    // at all, using the same threshold as the personal folder.
                    if (FolderHelper.GetFolderUserPermission(db, commonFolderId, userId, false) >= (includeReadOnly ? FolderHelper.FolderPermissionLevel.Read : FolderHelper.FolderPermissionLevel.ReadWrite))
                    {
                        if (recursive == true) // true for model copy|move
                        {
                            var tableTree = FolderHelper.GetCommonFoldersTreeDataTableForUser(db, userId, includeReadOnly ? FolderHelper.FolderPermissionLevel.Read : FolderHelper.FolderPermissionLevel.ReadWrite);
                            if (contentCounts)
                            {
                                FolderHelper.AddContentCountsToFolderTree(db, tableTree);
                            }

                            foreach (DataRow row in tableTree.Rows)
                            {
                                dataTable.ImportRow(row);
                            }
                        }
                        else
                        {
                            // only load the commons folder
                            Folder folder = db.Folders.Where(a => a.Id == commonFolderId).FirstOrDefault();
                            {
                                // Non-recursive mode returns only the common root, typed 'Common'
                                // and with no name prefix.
                                DataRow dataRow = dataTable.Rows.Add();
                                dataRow["Id"] = folder.Id;
                                dataRow["Name"] = folder.Name;
                                dataRow["Description"] = folder.Description;
                                dataRow["Type"] = "Common";
                                if (contentCounts)
                                {
                                    dataRow["ContentCounts"] = FolderHelper.GetContentTypeCountForFolder(db, folder.Id);
                                }
                            }
                        }
                    }

                    // Project folders get no root-level check here. The helper receives the
                    // threshold and decides which projects appear.
                    if (recursive)
                    {
                        var tableTree = FolderHelper.GetProjectFoldersTreeDataTableForUser(db, userId, includeReadOnly ? FolderHelper.FolderPermissionLevel.Read : FolderHelper.FolderPermissionLevel.ReadWrite);
                        if (contentCounts)
                        {
                            FolderHelper.AddContentCountsToFolderTree(db, tableTree);
                        }

                        foreach (DataRow row in tableTree.Rows)
                        {
                            dataTable.ImportRow(row);
                        }
                    }
                    else
                    {
                        // Projects are sorted by name. They therefore appear alphabetically after
                        // the personal, other-user and common rows and before any orphaned row.
                        foreach (Folder folder in FolderHelper.GetProjectFoldersForUser(db, userId, includeReadOnly ? FolderHelper.FolderPermissionLevel.Read : FolderHelper.FolderPermissionLevel.ReadWrite).OrderBy(a => a.Name)) // get all project folders
                        {
                            DataRow dataRow = dataTable.Rows.Add();
                            dataRow["Id"] = folder.Id;
                            dataRow["Name"] = "(Project) " + folder.Name;
                            dataRow["Description"] = folder.Description;
                            dataRow["Type"] = "Project";
                            if (contentCounts)
                            {
                                dataRow["ContentCounts"] = FolderHelper.GetContentTypeCountForFolder(db, folder.Id);
                            }
                        }
                    }
                    // For an admin who asks, this adds a row typed 'Orphaned' that is not a
                    // folder. Its counts are fetched by passing null as the folder id.
                    if (includeOrphaned & isAdmin)
                    {
                        DataRow dataRow = dataTable.Rows.Add();
                        dataRow["Id"] = Guid.Empty;
                        dataRow["Name"] = "Orphaned";
                        dataRow["Description"] = "Content not in a folder or project, this is not a folder.";
                        dataRow["Type"] = "Orphaned";// not a folder
                        if (contentCounts)
                        {
                            dataRow["ContentCounts"] = FolderHelper.GetContentTypeCountForFolder(db, null);
                        }

                    }
                }
            } // end using db

            // determine if we should return the results as XML or JSON
            string crcOnly = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
            // Unlike the other keys, crc_only is matched case-sensitively, so 'CRC_ONLY=true'
            // still yields the full listing.
            bool boolCrc = false;
            // A missing value is defaulted to 'false', so the parse below succeeds and boolCrc
            // stays false.
            if (crcOnly == null)
            {
                crcOnly = "false";
            }
            if (Boolean.TryParse(crcOnly, out boolCrc) && boolCrc)
            {
                // When crc_only is true the listing itself is not sent; the helper builds the
                // whole response from the table.
                response = WebApiHelper.DataTableToSha1StringResponse(dataTable);
            }
            else
            {
                // Both serialized forms are returned with status 200, including when the
                // permission checks left the table without rows.
                if (responseType.Contains("application/json"))
                {
                    string json = JsonHelper.SerializeDataTableAsJsonString(dataTable, false, true, false, true);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                }
                else
                {
                    string xml = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(dataTable, "Folder", false), System.Text.Encoding.UTF8);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(xml, System.Text.Encoding.UTF8, "application/xml");
                }
            }
            return response;
        }

        /// <summary>
        /// Returns an XML document containing a list of the users subfolders given a folder.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("Folders/{folderId}/Subfolders")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnSubfolders(string folderId, System.Net.Http.HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // These identity inputs are read the same way as in ReturnFolders. The listing here
            // depends on the permission on the folderId route value.
            string userId = this.User.Identity.GetUserId<string>();
            bool isAdmin = this.User.IsInRole("Admin");

            // default to XML response type
            string responseType = "application/xml";

            // if the Accept request header is not empty then try to see if we should respond with JSON instead
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) // find the first with JSON and use that..
                {
                    // respond as JSON
                    responseType = "application/json";
                }
            }

            // The query flags are parsed as in ReturnFolders. includeFolder and recursive are both
            // passed through to the descendants helper.
            List<KeyValuePair<string, string>> values = request.GetQueryNameValuePairs().ToList();
            string selectFolderId = values.Where(a => string.Compare(a.Key, "ModelMoveTo", true) == 0).Select(a => a.Value).FirstOrDefault();
            bool recursive = false;
            bool.TryParse(values.Where(a => string.Compare(a.Key, "recursive", true) == 0).Select(a => a.Value).FirstOrDefault(), out recursive);
            bool includeFolder = false;
            bool.TryParse(values.Where(a => string.Compare(a.Key, "includeFolder", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeFolder);
            bool contentCounts = false;
            bool.TryParse(values.Where(a => string.Compare(a.Key, "contentCounts", true) == 0).Select(a => a.Value).FirstOrDefault(), out contentCounts);
            bool includeReadOnly = false;
            if (selectFolderId == null)
            {
                // As in ReturnFolders, IncludeReadOnly is read only when no ModelMoveTo key
                // exists.
                bool.TryParse(values.Where(a => string.Compare(a.Key, "IncludeReadOnly", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeReadOnly);
            }

            // For the selectfolderid (for a move|copy target) do not allow copy to folders
            // that are not writeable... GetFolderUserPermission defaults to read only if not found.

            // build the dataTable
            DataTable dataTable = null;

            // The table is created only inside the permission branch. It stays null when the
            // target check fails or the caller lacks the threshold on folderId.
            using (var db = new ApplicationDbContext())
            {
                bool ok = true;
                if (!string.IsNullOrWhiteSpace(selectFolderId))
                {
                    // check the user can write to the selectFolderid (which must not be null)
                    string selectAllowedFolderId = FolderHelper.GetItemFolderId(db, selectFolderId);
                    // A non-blank ModelMoveTo forces includeReadOnly to stay false, so this
                    // ternary always resolves to ReadWrite here. The target must therefore be
                    // writable, matching the check in ReturnFolders.
                    if (FolderHelper.GetFolderUserPermission(db, selectAllowedFolderId, userId, false) < (includeReadOnly ? FolderHelper.FolderPermissionLevel.Read : FolderHelper.FolderPermissionLevel.ReadWrite))
                    {
                        ok = false;  // do not allow selecting a folder the user could not write to (including admin - must explicitly create a copy as a user)
                    }
                }
                if (ok)
                {
                    // user must have permission to read the source folder to archive or copy it
                    if (FolderHelper.GetFolderUserPermission(db, folderId, userId, false) >= (includeReadOnly ? FolderHelper.FolderPermissionLevel.Read : FolderHelper.FolderPermissionLevel.ReadWrite))
                    {
                        // get the subfolders..
                        dataTable = FolderHelper.GetFolderSubFolderDescendantsTable(db, userId, folderId, includeFolder, recursive);
                        // Counts are added after the helper builds the table, using the same
                        // routine that the recursive paths in ReturnFolders use.
                        if (contentCounts)
                        {
                            FolderHelper.AddContentCountsToFolderTree(db, dataTable);
                        }
                    }
                }
            } // end using db

            // determine if we should return the results as XML or JSON
            string crcOnly = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
            bool boolCrc = false;
            if (crcOnly == null)
            {
                crcOnly = "false";
            }
            // Output is chosen as in ReturnFolders: crc_only=true goes to the SHA1 helper, and
            // otherwise the format follows the Accept check made at the start.
            if (Boolean.TryParse(crcOnly, out boolCrc) && boolCrc)
            {
                response = WebApiHelper.DataTableToSha1StringResponse(dataTable);
            }
            else
            {
                if (responseType.Contains("application/json"))
                {
                    string json = JsonHelper.SerializeDataTableAsJsonString(dataTable, false, true, false, true);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                }
                else
                {
                    string xml = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(dataTable, "Folder", false), System.Text.Encoding.UTF8);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(xml, System.Text.Encoding.UTF8, "application/xml");
                }
            }
            return response;
        }
    }
}
