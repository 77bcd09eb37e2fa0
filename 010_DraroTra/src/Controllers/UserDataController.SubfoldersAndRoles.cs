using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Helpers;
using DraroTra.Logic;
using DraroTra.Models;
using DraroTra.Providers;

namespace DraroTra.Controllers
{
    public partial class UserDataController : ApiController
    {
        #region User

        // POST Folders/{folderId}/Subfolders
        /// <summary>
        /// Creates a new subfolder to an existing folder in the authenticated user data directory.
        /// HTTP POST Url UserData/Folders/{folderId}/Subfolders . 
        /// Accepts request.Content of Name, ParentId
        /// The authenticated user can equal the owner or a member with at least 'Writer' permissions.
        /// </summary>
        /// <param name="request">The Http request, JavaScript should set request.Content to a StringContent 
        /// of a NameValueCollection containing string entries for a Name and possibly a ParentId</param>
        /// <param name="folderId">The folderId from the endpoint, used as the parent when no ParentId is given</param>
        /// <returns>The HttpResponseMessage to the request, containing the new folder's id as json.</returns>        
        [HttpPost]
        [Route("Folders/{folderId}/Subfolders")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage CreateSubfolder(HttpRequestMessage request, string folderId)
        {
            HttpResponseMessage responseMsg = null;
            // Check if a GetClaimsFromWebApiRequest succeeds.
            responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null) { return responseMsg; }
            // Check the request for null content and abort if found.
            responseMsg = WebApiHelper.RedirectNullContent(request);
            if (responseMsg != null) { return responseMsg; }

            // The user id is read only after the anonymous check above, so it comes from an
            // authenticated identity.
            string user_id = User.Identity.GetUserId();

            // Get content type header, select header media type string else use "".
            MediaTypeHeaderValue reqContentTypeHeader = request.Content.Headers.ContentType;
            // Missing headers fall back to an empty string, so the JSON comparison below needs no
            // null check.
            string reqContentMediaTypeHeader = reqContentTypeHeader != null && reqContentTypeHeader.MediaType != null
                ? reqContentTypeHeader.MediaType
                : "";
            // Parse the request.Content using the appropriate parser per content type.
            NameValueCollection reqContentNvc = null;
            if (request.Content.IsFormData())
            {  // match content type header "application/x-www-form-urlencoded"
                reqContentNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {  // match content type headers "multipart/form-data" and "multipart/mixed"
                reqContentNvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (reqContentMediaTypeHeader == "application/json")
            {
                reqContentNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // reqContentNvc is still null here when the content type is none of form data,
            // multipart or JSON, so the Name and ParentId reads depend on GetValuesFromNvc
            // handling a null collection.
            string newFolderName = reqContentNvc.GetValuesFromNvc("Name").FirstOrDefault();
            string newFolderType = "Subfolder";
            string parentId = reqContentNvc.GetValuesFromNvc("ParentId").FirstOrDefault();

            List<string> changes = new List<string>();

            // Use existing parent, else make parent the folderId
            using (var context = new ApplicationDbContext())
            {   // if a parent is provided find the folder.
                Folder folder = null; 
                if (parentId != null)
                {
                    // find the parent if shared folder.
                    folder = FolderHelper.GetFolderAntecedents(context, parentId).FirstOrDefault();
                    // or if you created the folder
                    if (folder == null && String.Compare(parentId, folderId, ignoreCase: true) == 0)
                    {   // get the folder.
                        folder = context.Folders.Where(a => a.Id == parentId).FirstOrDefault();
                    }
                    // or if the folder is wrong...
                    else if (folder == null || String.Compare(folder.Id, folderId, ignoreCase: true) != 0)
                    {
                        string msg = $"Couldn't create subfolder '{newFolderName}'";
                        string detail = "Invalid parent";
                        // Every failure path logs with a "CreateFail" action and returns 409
                        // Conflict, so clients have to read the body text to tell the causes
                        // apart.
                        UsageLogHelper.AddUsageLogEntry(newFolderType, "CreateFail", true, 1, user_id, msg + ". " + detail);
                        responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                        responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                        return responseMsg;
                    }
                }
                else
                {   // otherwise find the parent using the folderId
                    // With no ParentId given, parentId is taken from the route folder, so
                    // CreateSubfolder below always gets a value. If that folder does not exist,
                    // folder is null and the next line throws.
                    folder = context.Folders.Where(a => a.Id == folderId).FirstOrDefault();
                    parentId = folder.Id;
                }
                // Now find and check permissions, for the owner, editor or writer.
                if (FolderHelper.GetFolderUserPermission(context, folder.Id, user_id) < FolderHelper.FolderPermissionLevel.ReadWrite)
                {
                    string msg = $"Couldn't create subfolder '{newFolderName}'";
                    string detail = "Insufficient permissions";
                    UsageLogHelper.AddUsageLogEntry(newFolderType, "CreateFail", true, 1, user_id, msg + ". " + detail);
                    responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                    responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                    return responseMsg;
                }
            }
            // Create the subfolder within the database and return the id.
            string newFolderId = FolderHelper.CreateSubfolder(parentId, newFolderName, newFolderType);
            // It returns null on failure from expected errors.
            if (newFolderId == null)
            {   // more logging
                string msg = $"Couldn't create subfolder '{newFolderName}'";
                string detail = $"The name cannot equal 'Common', null or whitespace";
                UsageLogHelper.AddUsageLogEntry(newFolderType, "CreateFail", true, 1, user_id, msg + ". " + detail);
                responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                return responseMsg;
            }
            else
            {   // set the return response.
                changes.Add($"Created subfolder '{newFolderName}'.");
                UsageLogHelper.AddUsageLogEntry(newFolderType, "Create", true, 1, user_id, string.Join("\n", changes));
                responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
                // WebAPI will JSON encode strings for you - i.e. if you swap " for \" they stay swapped - makes a mess.
                // So... must json encode the string, yourself.
                string rtnContent = $"{{\"id\":\"{newFolderId}\"}}";
                responseMsg.Content = new StringContent(rtnContent, Encoding.UTF8, "application/json");
                return responseMsg;
            }

        }


        // PUT Folders/{folderId}/Subfolders/{subfolderId}
        /// <summary>
        /// Edits (renames or moves) an existing subfolder in the authenticated user data directory.
        /// HTTP PUT Url UserData/Folders/{folderId}/Subfolders/{subfolderId} . 
        /// Accepts request.Content of Name, ParentId 
        /// The authenticated user can equal the owner or a member with at least 'Writer' permissions
        /// on the source and the destination folder.
        /// </summary>
        /// <param name="request">The Http request, JavaScript should set request.Content to a StringContent 
        /// of a NameValueCollection containing string entries for a Name and possibly a ParentId</param>
        /// <param name="folderId">The folderId from the endpoint</param>
        /// <param name="subfolderId">The id of the subfolder to edit</param>
        /// <returns>The HttpResponseMessage to the request, containing the list of changes made.</returns>        
        [HttpPut]
        [Route("Folders/{folderId}/Subfolders/{subfolderId}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditSubfolder(HttpRequestMessage request, string folderId, string subfolderId)
        {
            HttpResponseMessage responseMsg = null;
            // Check if a GetClaimsFromWebApiRequest succeeds.
            responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null) { return responseMsg; }
            // Check the request for null content and abort if found.
            responseMsg = WebApiHelper.RedirectNullContent(request);
            if (responseMsg != null) { return responseMsg; }

            string user_id = User.Identity.GetUserId();

            // Get content type header, select header media type string else use "".
            MediaTypeHeaderValue reqContentTypeHeader = request.Content.Headers.ContentType;
            string reqContentMediaTypeHeader = reqContentTypeHeader != null && reqContentTypeHeader.MediaType != null
                ? reqContentTypeHeader.MediaType
                : "";
            // Parse the request.Content using the appropriate parser per content type.
            NameValueCollection reqContentNvc = null;
            if (request.Content.IsFormData())
            {  // match content type header "application/x-www-form-urlencoded"
                reqContentNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {  // match content type headers "multipart/form-data" and "multipart/mixed"
                reqContentNvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (reqContentMediaTypeHeader == "application/json")
            {
                reqContentNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string newFolderName = reqContentNvc.GetValuesFromNvc("Name").FirstOrDefault();
            string parentId = reqContentNvc.GetValuesFromNvc("ParentId").FirstOrDefault();

            List<string> msgs = new List<string>();

            // Only the exact string "Common" is refused; the comparison is case sensitive.
            if (newFolderName == "Common")
            {
                string msg = $"Couldn't rename a subfolder to '{newFolderName}'";
                string detail = "The name 'Common' is reserved";
                UsageLogHelper.AddUsageLogEntry("Subfolder", "EditFail", true, 1, user_id, msg + ". " + detail);
                responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                return responseMsg;
            }

            // If the folders user tree is permitted, update the database with the folder changes
            using (var context = new ApplicationDbContext())
            {   // find the subfolder: If the subfolder isn't the user's, get all the shared user folders.
                // The first antecedent returned is the subfolder itself, and its permission gates
                // the edit.
                Folder folder = FolderHelper.GetFolderAntecedents(context, subfolderId).FirstOrDefault();
                if (folder == null)
                {   // if the folderId and parentId are the user's
                    // A subfolderId equal to the route folderId, with no antecedent found, is
                    // taken to be the root folder, which cannot be edited.
                    if (folderId == subfolderId)
                    {   // this would move the common folder into another folder... but its already not very nice... 
                        string msg = $"Couldn't edit subfolder {subfolderId}";
                        string detail = "Is root folder";
                        UsageLogHelper.AddUsageLogEntry("Subfolder", "EditFail", true, 1, user_id, msg + ". " + detail);
                        responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                        responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                        return responseMsg;
                    }
                    else
                    {   // More logging
                        string msg = $"Couldn't edit subfolder {subfolderId}";
                        string detail = "Not found";
                        UsageLogHelper.AddUsageLogEntry("Subfolder", "EditFail", true, 1, user_id, msg + ". " + detail);
                        responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                        responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                        return responseMsg;
                    }
                }
                if (FolderHelper.GetFolderUserPermission(context, folder.Id, user_id) < FolderHelper.FolderPermissionLevel.ReadWrite)
                {   // more logging
                    string msg = $"Couldn't edit subfolder {subfolderId}";
                    string detail = "Insufficient permissions on source folder";
                    UsageLogHelper.AddUsageLogEntry("Subfolder", "EditFail", true, 1, user_id, msg + ". " + detail);
                    responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                    responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                    return responseMsg;
                }
                // Using the parentId get the folder.
                if (parentId != null && parentId != folder.Id)
                {
                    Folder parent_folder = FolderHelper.GetFolderAntecedents(context, parentId).FirstOrDefault();
                    // Like the parent lookup in CreateSubfolder, this falls back to a direct
                    // lookup by id when the antecedent query finds nothing.
                    if (parent_folder == null)
                    {
                        parent_folder = context.Folders.Where(a => a.Id == parentId).FirstOrDefault();
                    }
                    if (parent_folder == null)
                    {
                        string msg = $"Couldn't edit subfolder {subfolderId}";
                        string detail = "Destination folder not found";
                        UsageLogHelper.AddUsageLogEntry("Subfolder", "EditFail", true, 1, user_id, msg + ". " + detail);
                        responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                        responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                        return responseMsg;
                    }
                    if (FolderHelper.GetFolderUserPermission(context, parent_folder.Id, user_id) < FolderHelper.FolderPermissionLevel.ReadWrite)
                    {   // more logging
                        string msg = $"Couldn't edit subfolder {subfolderId}";
                        string detail = "Insufficient permissions on destination folder";
                        UsageLogHelper.AddUsageLogEntry("Subfolder", "EditFail", true, 1, user_id, msg + ". " + detail);
                        responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                        responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                        return responseMsg;
                    }
                }
                // Check subtree to make sure the parent isn't a child.
                bool retHidden = false;
                bool retDeleted = true;
                DataTable tbl = FolderHelper.GetFolderSubFolderDescendantsTable(context, user_id, subfolderId, retHidden, retDeleted);
                // The descendants table includes deleted rows (retDeleted is true), so a move into
                // any folder under this one, deleted or not, is refused and the tree cannot form a
                // cycle. A null parentId matches no row whose Id is a string.
                if (tbl.Rows.Cast<DataRow>().Where(a => (a["Id"] as string) == parentId).Any())
                {
                    string msg = $"Couldn't edit subfolder {subfolderId}";
                    string detail = "Can't set node parent equal to one of it's children";
                    UsageLogHelper.AddUsageLogEntry("Subfolder", "EditFail", true, 1, user_id, msg + ". " + detail);
                    responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                    responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                    return responseMsg;
                }
            } // drop the context before calling functions that performs writes

            // then seperately perform any updates.
            using (var context = new ApplicationDbContext())
            {
                Folder tbl_edit = context.Folders.Where(a => a.Id == subfolderId).FirstOrDefault();
                if (tbl_edit != null)
                {   // only get the name for the edit so no data is overwritten.
                    // A missing Name keeps the current name, so a request that only moves the
                    // folder does not blank it. Only Name is copied onto the entity, so no other
                    // column is overwritten.
                    if (newFolderName != null && newFolderName != tbl_edit.Name)
                    {   // edit the folder name
                        msgs.Add("Edited name");
                        tbl_edit.Name = newFolderName;
                        // Each change is saved on its own, so a failure while saving the move
                        // leaves the rename already stored.
                        context.SaveChanges();
                    }

                    // update parent in the folder content
                    FolderContent parent_edit = context.FolderContents.Where(a => a.ContentId == subfolderId).FirstOrDefault();
                    // The parent link lives in FolderContent, not in Folder. The move is written
                    // only when a ParentId was sent and it differs from the current parent.
                    if (parent_edit != null && parentId != null && parent_edit.FolderId != parentId)
                    {   // confirmed the user is permitted elsewhere
                        msgs.Add("Changed parent folder");
                        parent_edit.FolderId = parentId;
                        context.SaveChanges();
                    }
                }
            }  // no ending else, as this is done to provide a success response
            // When nothing changed, msgs is empty and the log entry and response body are empty
            // strings, but the status is still OK.
            UsageLogHelper.AddUsageLogEntry("Subfolder", "Edit", true, 1, user_id, string.Join("\n", msgs));
            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            responseMsg.Content = new StringContent(string.Join("\n", msgs), Encoding.UTF8);
            return responseMsg;
        }


        // DELETE Folders/{folderId}/Subfolders/{subfolderId}
        /// <summary>
        /// Deletes an existing subfolder of a folder in the authenticated user data directory,
        /// moving its contents to an antecedent folder.
        /// Accepts request.Content of empty string.
        /// HTTP DELETE Url UserData/Folders/{folderId}/Subfolders/{subfolderId} . 
        /// The authenticated user can equal the owner or a member with at least 'Writer' permissions.                      
        /// </summary>
        /// <param name="request">The Http request</param>
        /// <param name="folderId">The folderId from the endpoint</param>
        /// <param name="subfolderId">The id of the subfolder to delete</param>
        /// <returns>The HttpResponseMessage to the request, containing the list of changes made.</returns>
        [HttpDelete]
        [Route("Folders/{folderId}/Subfolders/{subfolderId}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteSubfolder(HttpRequestMessage request, string folderId, string subfolderId)
        {
            HttpResponseMessage responseMsg = null;
            // Check if a GetClaimsFromWebApiRequest succeeds.
            responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null) { return responseMsg; }
            // Check the request for null content and abort if found.
            responseMsg = WebApiHelper.RedirectNullContent(request);
            if (responseMsg != null) { return responseMsg; }

            string user_id = User.Identity.GetUserId();

            // Get content type header, select header media type string else use "".
            MediaTypeHeaderValue reqContentTypeHeader = request.Content.Headers.ContentType;
            // The media type is read here but not used, because a delete takes no body fields.
            string reqContentMediaTypeHeader = reqContentTypeHeader != null && reqContentTypeHeader.MediaType != null
                ? reqContentTypeHeader.MediaType
                : "";

            List<string> msgs = new List<string>();

            // If the folders user tree is permitted, update the database with the folder changes
            using (var context = new ApplicationDbContext())
            {   // find the subfolder: If the subfolder isn't the user's, get all the shared user folders.
                // A subfolder with no antecedent is either the root folder or unknown, and both
                // are refused with Conflict.
                Folder folder = FolderHelper.GetFolderAntecedents(context, subfolderId).FirstOrDefault(); 
                if (folder == null)
                {   // if the folderId and parentId are the user's
                    if (folderId == subfolderId)
                    {
                        string msg = $"Couldn't delete subfolder {subfolderId}";
                        string detail = "Is root folder";
                        UsageLogHelper.AddUsageLogEntry("Subfolder", "DeleteFail", true, 1, user_id, msg + ". " + detail);
                        responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                        responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                        return responseMsg;
                    }
                    else
                    {   // More logging
                        string msg = $"Couldn't delete subfolder {subfolderId}";
                        string detail = "Not found";
                        UsageLogHelper.AddUsageLogEntry("Subfolder", "DeleteFail", true, 1, user_id, msg + ". " + detail);
                        responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                        responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                        return responseMsg;
                    }
                }
                // Deleting needs Writer on the subfolder itself. The contents move to its
                // antecedent, and this method makes no permission check on that folder.
                if (FolderHelper.GetFolderUserPermission(context, folder.Id, user_id) < FolderHelper.FolderPermissionLevel.ReadWrite)
                {   // more logging
                    string msg = $"Couldn't delete subfolder {subfolderId}";
                    string detail = "Insufficient permissions";
                    UsageLogHelper.AddUsageLogEntry("Subfolder", "DeleteFail", true, 1, user_id, msg + ". " + detail);
                    responseMsg = new HttpResponseMessage(HttpStatusCode.Conflict);
                    responseMsg.Content = new StringContent(msg + ". " + detail, Encoding.UTF8);
                    return responseMsg;
                }
            }  // drop context before calling functions that perform writes

            using (var context = new ApplicationDbContext())
            {
                Folder tbl_delete = context.Folders.Where(a => a.Id == subfolderId).FirstOrDefault();
                // When the subfolder has already gone, nothing is written, yet the method still
                // logs and returns OK with "Deleted subfolder", so repeating a delete gives the
                // same answer.
                if (tbl_delete != null)
                {   // Goto the parent folder
                    // GetFolderAntecedents lists the root first and ends with the direct parent (the
                    // folder itself is not in it), so LastOrDefault picks the direct parent as the
                    // new home for the contents.
                    Folder parent_folder = FolderHelper.GetFolderAntecedents(context, subfolderId).LastOrDefault();
                    if (parent_folder != null)
                    {   // First move contents to the parent folder
                        // Contents are repointed and saved before the folder row is removed, so no
                        // FolderContent row is left with a FolderId naming a deleted folder.
                        foreach (FolderContent dependant_content in context.FolderContents.Where(a => a.FolderId == subfolderId).ToList())
                        {
                            dependant_content.FolderId = parent_folder.Id;
                        }
                        context.SaveChanges();   
                    }
                    // Then remove the folder
                    context.Folders.Remove(tbl_delete);
                    context.SaveChanges();

                }  // no ending else, as this is done to provide a reasonable response.
            }
            msgs.Add($"Deleted subfolder");
            UsageLogHelper.AddUsageLogEntry("Subfolder", "Delete", true, 1, user_id, string.Join("\n", msgs));
            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            responseMsg.Content = new StringContent(string.Join("\n", msgs), Encoding.UTF8);
            return responseMsg;
        }

        #endregion User

        #region User Roles

        // GET UserData/Roles
        /// <summary>
        /// Returns the globally named (Admin, Staff, RU), globally specified (FileImportPermittedByRU), 
        /// and local to the folder tree "leaf" (Owner, Editor, Writer, or Reader) user roles
        /// HTTP GET Url UserData/Roles?format=xml . 
        /// You can change the http "Accepts" request headers, in the http request, to retrieve json instead
        /// UserData/Roles?format=json .  
        /// </summary>
        /// <param name="request">The Http request, the client can accept xml or json but my testers seem to have 
        /// inforced xml.</param>
        /// <returns>The HttpResponseMessage instance set to HttpStatusCode.OK and 
        /// request.Content (xml or json).</returns>
        [HttpGet]
        [Route("Roles")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnRoles(HttpRequestMessage request)
        {
            HttpResponseMessage responseMsg = null;
            // Check if a GetClaimsFromWebApiRequest succeeds.
            responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null) { return responseMsg; }
            // Check the request for null content and abort if found.
            responseMsg = WebApiHelper.RedirectNullContent(request);
            if (responseMsg != null) { return responseMsg; }
            string responseMediaType = "application/xml";
            // JSON is chosen only when the Accept header lists application/json exactly. Any other
            // value, or no Accept header, returns XML.
            if (request.Headers.Accept != null && request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
            {
                responseMediaType = "application/json";
            }
            DataTable tbl = UserProfileHelper.GetDataTableOfAllUserRoles();
            // This test holds exactly when the JSON branch above was taken.
            if (responseMediaType.Contains("application/json"))
            {
                // WebApi will automatically convert the return value from an IHttpActionResult to XML or JSON value
                // by examining the request headers, so the json is written to the response content directly.
                string json = JsonHelper.SerializeDataTableAsJsonString(tbl);
                responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
                responseMsg.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            else
            {
                // Even though the method returns an IHttpActionMethod - WebApi will convert the DataTable to 
                // xml using the DataContractSerializer (i.e. encodes strings into an xml envelope) on return.
                // The solution is to return HttpResponseMessage, set it content... 
                XmlDocument rtnDoc = XmlHelper.SerializeDataTableAsXmlDocument(tbl, "FolderName", false);
                string xml = XmlHelper.WriteXmlToString(rtnDoc, Encoding.UTF8);
                responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
                responseMsg.Content = new StringContent(xml, Encoding.UTF8, "application/xml");
                // The XML branch returns here and the JSON branch returns at the end, so both
                // paths send the response built just above.
                return (responseMsg);
            }
            return (responseMsg);
        }
        #endregion User Roles
    }
}
