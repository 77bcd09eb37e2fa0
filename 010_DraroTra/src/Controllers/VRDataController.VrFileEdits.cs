/*
 * Handles PUT edits of stored models: one model by the id in its route, or a batch whose ids come
 * in the body. Both actions turn away anonymous callers and empty bodies. They read the body as
 * form data or JSON into a name/value collection, drop posted property pairs whose values are not
 * allowed, and discard any posted project. Inside one database context each model may first be
 * moved to another folder. The caller's permission on the model's current folder then decides how
 * much is written: full write access allows properties, project and library handling, plus
 * renames, non-proc links and tags in the single edit; property-edit access allows properties
 * only. Every outcome is recorded in the usage log.
 */
using System;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml.Serialization;
using DraroTra.EFContext.Application;
using Microsoft.AspNet.Identity;
using System.Linq;
using System.Collections.Generic;
using DraroTra.Logic;
using System.Collections.Specialized;
using System.EnterpriseServices;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using System.Net.Http.Formatting;
using DraroTra.Models.FileConversion;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

using System.Configuration;
using DraroTra.Models.VRData;
using DraroTra.Models.VRData.LinemodXML;

namespace DraroTra.Controllers
{
    public partial class VRDataController : ApiController
    {

        /// <summary>
        /// Edits a single model identified by the route id. The answer is 200 whenever the id
        /// parses as a GUID, even when permission checks skip every change; those refusals show
        /// only in the usage log. An id that is not a GUID gets 400 without opening the database.
        /// </summary>
        [HttpPut, Route("{id}"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditVrFile(string id, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // A non-null result from either helper is returned at once, so nothing below runs for
            // anonymous callers or for requests with no content.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            bool useTagSystem = false;
            // A missing or unparsable EnableTags setting leaves useTagSystem false, which turns
            // off the tag update further down.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableTags"], out useTagSystem);

            // A missing Content-Type header yields an empty media type, so only form-encoded
            // bodies or bodies of exactly application/json are parsed.
            var mediaType = request.Content.Headers.ContentType?.MediaType ?? "";


            // The user id is read once and passed to every permission check and log entry below.
            string userId = User.Identity.GetUserId();
            NameValueCollection formData = null;
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // otherwise stays a null.  This will just clear out the non-proc/duplicated information

            string newName = WebApiHelper.GetValuesFromNvc(formData, "Name").FirstOrDefault();
            // Folder ids are normalised in the loop further down: each entry that parses as a GUID
            // is rewritten in canonical form, and any other entry becomes null.
            string[] newFolderIds = WebApiHelper.GetValuesFromNvc(formData, "Folders");
            string subFolder = WebApiHelper.GetValuesFromNvc(formData, "SubFolderId").FirstOrDefault();
            Guid subFolderGuid;
            // Guid.ToString gives one text form (lowercase, hyphenated, no braces), so "{ABC...}"
            // and "abc..." end up as the same string; text that does not parse becomes null and so
            // cannot override the chosen folder.
            if (Guid.TryParse(subFolder, out subFolderGuid)) subFolder = subFolderGuid.ToString();
            else subFolder = null;

            // The plural key wins; the singular NonProcId key is read only when no NonProcIds
            // value was posted.
            string [] postNonProcIds =  WebApiHelper.GetValuesFromNvc(formData, "NonProcIds");
            if (postNonProcIds.Length == 0) postNonProcIds = WebApiHelper.GetValuesFromNvc(formData, "NonProcId");  // multiple and single are just learned about

            bool changeFolder = false;
            string cfValue = WebApiHelper.GetValuesFromNvc(formData, "ChangeFolder")?.FirstOrDefault();
            // bool.TryParse accepts "true" or "false" in any letter case, and otherwise only the
            // exact lowercase "on" that an HTML checkbox posts counts as true; for example "TRUE"
            // and "on" give true, while "ON" gives false.
            if (!bool.TryParse(cfValue, out changeFolder))
            {
                if (cfValue != null && string.Compare(cfValue, "on") == 0) changeFolder = true;
            }

            // Both parsers read the same collection. postRRs is a list of key/value pairs that the
            // checks and permission branches below edit in place before it is handed to the update
            // helper.
            var postRRs = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);
            var postTags = TagHelper.ParseTagsFromFormDataNvc(formData);

            // Not happy about having to do this, but the system currently does not protect against someone editing an object that they should not be in a database I should look into.
            foreach (var n in PredefinedProperties.GetPropertyNames())
            {
                if (n != "LibraryComponent")
                {
                    string name = n;
                    if (name == "LibraryComponent") name = ":Lib_Component";
                    if (name == "BinContent") name = ":Bin_Contents";
                    // The property name is mapped to its key (BinContent becomes :Bin_Contents).
                    // FirstOrDefault on a list of KeyValuePair yields a default pair with a null
                    // Key when nothing matches, and the next check relies on that.
                    var rr = postRRs.Where(a => a.Key == name).FirstOrDefault();
                    if (rr.Key != null) // its in there
                    {
                        string[] allowed = PredefinedProperties.GetAllowedValues(n); // from properties info inherent in the model schema
                        // The pair is kept when its value is null or equals one of the allowed
                        // values under a culture-aware, case-sensitive comparison. For example, if
                        // the allowed values were "Yes" and "No", a posted "yes" would be removed
                        // while "Yes" stays.
                        if ((rr.Value == null || allowed.Where(a => string.Compare(rr.Value, a) == 0).Any()) == false)
                        {
                            postRRs.Remove(rr);
                        }
                    }
                }
            }
            // We don't allow project to be edited, that is based on who owns it.
            postRRs.Remove(postRRs.Where(a => a.Key == ":Project").FirstOrDefault());


            // Each folder id is rewritten in place, or left as null when the text is not a GUID,
            // so the first entry can be null even when later entries are valid.
            for (int i = 0; i < newFolderIds.Length; i++)
            {
                Guid folderGuid;
                if (Guid.TryParse(newFolderIds[i], out folderGuid)) newFolderIds[i] = folderGuid.ToString();
                else newFolderIds[i] = null;
            }

            // nonProcId is no longer part of this so we need to sync our nonProc entries with the current system, ADDS and DELETES that pertain to these models and their version.

            Guid guid;
            // The route id is normalised the same way; an invalid id sets ok to false and sends
            // the request to the 400 branch.
            if (Guid.TryParse(id, out guid)) id = guid.ToString();
            else id = null;

            bool ok = true;
            if (id == null) ok = false;

            if (ok)
            {
                if (newFolderIds.Length > 1)
                {
                    // we only allow one folder to be put in here, if its more than one just take the first.
                    newFolderIds = newFolderIds.Take(1).ToArray();
                }

                string newFolderId = newFolderIds.FirstOrDefault();
                // A valid SubFolderId overrides the posted folder; for example Folders=A with
                // SubFolderId=B makes B the destination.
                if (subFolder != null) newFolderId = subFolder;
                // One context serves the whole edit. The folder and property helpers all receive
                // it, and the explicit SaveChanges calls below commit the work in stages.
                using (ApplicationDbContext db = new ApplicationDbContext())
                {
                    string currentFolderId = null;

                    if (changeFolder)
                    {
                        // The destination name is read only for the log text.
                        var newFolderName = FolderHelper.GetFolderName(db, newFolderId);
                        // first is the user allowed to move it from TO this folder.
                        currentFolderId = FolderHelper.GetItemFolderId(db, id);
                        // A move needs ReadWrite on both the source folder and the destination
                        // folder. When either is lower, nothing moves and FolderChangeFail is
                        // logged, but the rest of the edit still runs against the unchanged
                        // folder.
                        if (FolderHelper.GetFolderUserPermission(db, currentFolderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite &&
                            FolderHelper.GetFolderUserPermission(db, newFolderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite) // got Write all round so OK 
                        {
                            FolderHelper.SetAsFolderContent(db, id, new string[] { newFolderId });
                            // Once the model sits in its new folder, its project property is
                            // recomputed from that folder. That is why the posted :Project pair
                            // was removed earlier.
                            FolderHelper.SetModelProjectPropertyBasedOnFolder(db, id);
                            string usageLogDetails = $"Model {id} moved to folder {newFolderName}.";
                            UsageLogHelper.AddUsageLogEntry("ModelEdit", "FolderChange", true, 1, userId, usageLogDetails);
                        }
                        else
                        {
                            UsageLogHelper.AddUsageLogEntry("ModelEdit", "FolderChangeFail", true, 1, userId, "Lack of permissons");
                        }
                    }

                    // The folder is looked up again after any move, so the deciding permission is
                    // the one on the folder the model is in now.
                    currentFolderId = FolderHelper.GetItemFolderId(db, id);
                    var folderPermission = FolderHelper.GetFolderUserPermission(db, currentFolderId, userId);
                    // Levels are compared with >=, so they are ordered. ReadWrite allows the full
                    // edit below; a level of at least ReadEditproperties but below ReadWrite
                    // allows properties only; anything lower only logs UpdateFail.
                    if (folderPermission >= FolderHelper.FolderPermissionLevel.ReadWrite) // have to full permissions
                    {
                        var dataFile = db.ModelFiles.Where(a => a.Id == id).FirstOrDefault();
                        bool nameChangeOk = true;

                        bool preventRenameDelete = false;
                        // When PreventModelRenameDeleteDuringSessions is true, renames are held
                        // back while the session manager lists any session; the other edits still
                        // go ahead.
                        bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["PreventModelRenameDeleteDuringSessions"], out preventRenameDelete);
                        if (preventRenameDelete)
                        {
                            System.Data.DataTable dt = Global.MultiUserSessionManager.GetSessionList();
                            nameChangeOk = dt.Rows.Count == 0; //Only allow renames when everyone is out of the system.
                        }
                        // A rename is saved only when a Name is posted and differs; a missing Name
                        // field keeps the current name.
                        if (nameChangeOk && dataFile != null && newName != null && dataFile.Name != newName)
                        {
                            string oldName = dataFile.Name;
                            dataFile.Name = newName;
                            // The rename is committed straight away, on its own, before the
                            // library-component uniqueness check that can change the name a second
                            // time.
                            db.SaveChanges();
                            string usageLogDetails = $"Model {id} renamed from '{oldName}' to '{newName}'.";
                            UsageLogHelper.AddUsageLogEntry("ModelEdit", "NameChange", true, 1, userId, usageLogDetails);

                        }
                        // For a model in a project folder, :Project is set from the first folder
                        // that GetFolderAntecedents returns, or from the current folder's own name
                        // when that list is empty. The stored project therefore follows the folder
                        // tree, not the request.
                        if (FolderHelper.IsProjectFolder(db, currentFolderId))
                        {
                            Folder folder = FolderHelper.GetFolderAntecedents(db, currentFolderId).FirstOrDefault();
                            if (folder != null)
                            {
                                postRRs.RemoveAll(a => a.Key == ":Project");
                                postRRs.Add(new KeyValuePair<string, string>(":Project", folder.Name));
                            }
                            else
                            {
                                postRRs.RemoveAll(a => a.Key == ":Project");
                                postRRs.Add(new KeyValuePair<string, string>(":Project", FolderHelper.GetFolderName(db, currentFolderId)));
                            }
                        }
                        // For callers in neither role, any posted :Lib_Component is discarded and
                        // the model's current value, when it is not blank, is put back. The update
                        // below then receives the stored value instead of the posted one.
                        if (!User.IsInRole("LibraryUploader".ToString()) && !User.IsInRole("Admin".ToString())) // don't allow this to be changed by non-admins and non library users
                        {
                            postRRs.RemoveAll(a => a.Key == ":Lib_Component");
                            string currentLibComp = RendererRecommendationHelper.GetModelRendererRecommendationValues(db, id, ":Lib_Component", false).FirstOrDefault();
                            if (!string.IsNullOrWhiteSpace(currentLibComp))
                            {
                                postRRs.Add(new KeyValuePair<string, string>(":Lib_Component", currentLibComp));
                                // library component name check needed here, otherwise it will silently swap
                                string newName2 = FileConversionHelper.MakeModelNameUniqueForLibComponent(db, dataFile.Name, currentLibComp);
                                if (dataFile.Name != newName2)
                                {
                                    string logNote = $"There is already a model in Lib_Component value '{dataFile.Name}' with this name, changed to '{newName2}'";
                                    UsageLogHelper.AddUsageLogEntry("Upload", "EnsureUniqueModelNameLibComp", false, 1, null, logNote);
                                    dataFile.Name = newName2;
                                    db.SaveChanges();
                                }
                            }
                        }



                        VRData vrData = new VRData(Encoding.UTF8);

                        // Links each posted non-proc file to the model when the caller has at
                        // least Read on that file's folder and no link row exists yet. Files in
                        // folders the caller cannot read are skipped without any log entry.
                        foreach (string nonProcId in postNonProcIds)
                        {
                            string foldId = FolderHelper.GetItemFolderId(db, nonProcId);
                            var f = db.NonProcFiles.Where(a => a.Id == nonProcId).FirstOrDefault();
                            if (FolderHelper.GetFolderUserPermission(db, foldId, userId) >= FolderHelper.FolderPermissionLevel.Read)//ready to connect with the nonProc
                            {
                                if (db.ModelNonProcFiles.Where(a => a.ModelId == id && a.NonProcFileId == nonProcId).FirstOrDefault() == null) // needs creating
                                {
                                    ModelNonProcFile off = new ModelNonProcFile() { NonProcFileId = nonProcId, ModelId = id };
                                    db.ModelNonProcFiles.Add(off);
                                }
                            }
                        }
                        // removals only becomes clear once we have the form like the user would get, so only non-procs the user can read are considered
                        foreach (var o in db.ModelNonProcFiles.Where(a => a.ModelId == id).ToArray())
                        {
                            // A link is removed only when its file is absent from the posted ids
                            // and its folder is readable by the caller, so links to files the
                            // caller cannot see survive an edit that leaves them out.
                            if (postNonProcIds.Contains(o.NonProcFileId) == false &&
                                FolderHelper.GetFolderUserPermission(db, FolderHelper.GetItemFolderId(db, o.NonProcFileId), userId) >= FolderHelper.FolderPermissionLevel.Read) db.ModelNonProcFiles.Remove(o); // had it previously certainly but not in form data
                        }
                        db.SaveChanges(); // get all the non-proc things done, I dont want duplicate insert attempts, so need a commit at this point

                        int countADDS = 0, countEDITS = 0, countDELETES = 0;
                        // The filtered and adjusted postRRs list is the whole property set passed
                        // to the helper. The helper reports how many properties it added, edited
                        // and deleted, and those counts go into the log entry.
                        RendererRecommendationHelper.UpdateModelRendererRecommendations(db, id, postRRs, true, out countADDS, out countEDITS, out countDELETES);
                        string usageLogDetails2 = $"Set properties for model {id}. Added={countADDS}, Edited={countEDITS}, Deleted={countDELETES}.";
                        UsageLogHelper.AddUsageLogEntry("ModelEdit", "UpdateProperties", true, 1, userId, usageLogDetails2);

                        // Tags are written only when EnableTags is true and the caller holds one
                        // of the five listed roles; otherwise posted tags are ignored, with no log
                        // entry.
                        if (useTagSystem && (User.IsInRole("Admin".ToString()) || User.IsInRole("SubAdmin".ToString()) ||
                                             User.IsInRole("ProgramManager".ToString()) || 
                                             User.IsInRole("TagAdmin".ToString()) || User.IsInRole("TagUser".ToString())))
                        {

                            int countADDS3, countEDITS3, countDELETES3;
                            TagHelper.UpdateModelTags(db, id, postTags, true, out countADDS3, out countEDITS3, out countDELETES3);
                            string usageLogDetails3 = $"Set tags for model {id}. Added={countADDS3}, Edited={countEDITS3}, Deleted={countDELETES3}.";
                            UsageLogHelper.AddUsageLogEntry("ModelEdit", "UpdateTags", true, 1, userId, usageLogDetails3);
                        }


                    }
                    else if (folderPermission >= FolderHelper.FolderPermissionLevel.ReadEditproperties) // can edit properties only
                    {

                        // The property-only branch applies the same library-component rule but
                        // never renames, never changes non-proc links and never sets the project
                        // or tags.
                        if (!User.IsInRole("LibraryUploader".ToString()) && !User.IsInRole("Admin".ToString())) // don't allow this to be changed by non-admins and non library users
                        {
                            postRRs.RemoveAll(a => a.Key == ":Lib_Component");
                            string currentLibComp = RendererRecommendationHelper.GetModelRendererRecommendationValues(db, id, ":Lib_Component", false).FirstOrDefault();
                            if (!string.IsNullOrWhiteSpace(currentLibComp))
                            {
                                postRRs.Add(new KeyValuePair<string, string>(":Lib_Component", currentLibComp));
                            }
                        }

                        int countADDS, countEDITS, countDELETES;
                        RendererRecommendationHelper.UpdateModelRendererRecommendations(db, id, postRRs, true, out countADDS, out countEDITS, out countDELETES);
                        string usageLogDetails = $"Set properties for model {id}. Added={countADDS}, Edited={countEDITS}, Deleted={countDELETES}.";
                                UsageLogHelper.AddUsageLogEntry("ModelEdit", "UpdateProperties", true, 1, userId, usageLogDetails);
                    }
                    else
                    {
                        string usageLogDetails = $"Lack of permissons to edit model {id}";
                        UsageLogHelper.AddUsageLogEntry("ModelEdit", "UpdateFail", true, 1, userId, usageLogDetails);
                    }
                }
                // OK is sent for every valid id, including when the edit was refused for lack of
                // permission.
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("Model edit successful", Encoding.UTF8);

            }
            else
            {
                // This is the only entry here that passes 2 where every other entry passes 1.
                UsageLogHelper.AddUsageLogEntry("ModelEdit",
                    "EditFail", true, 2, User.Identity.GetUserId(), $"Model Id was not supplied");
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            return response;
        }


        /// <summary>
        /// Applies one set of posted properties, and optionally one folder move, to every model
        /// listed under the Id key. Renames, non-proc links and tags are not handled here. A
        /// request with no Id values gets 400; any other request gets 200 whatever happens to each
        /// model, and each model's outcome is recorded in the usage log.
        /// </summary>
        [HttpPut, Route(""), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditManyModels(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            var mediaType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection formData = null;
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // otherwise stays a null.  This will just clear out the non-proc/duplicated information

            string userId = User.Identity.GetUserId();

            string[] ids = WebApiHelper.GetValuesFromNvc(formData, "Id");
            // The folder comes from the first Folders value, falling back to the first Folder
            // value, and a valid SubFolderId overrides both. folderX itself is not passed through
            // Guid parsing.
            string folderX = WebApiHelper.GetValuesFromNvc(formData, "Folders")?.FirstOrDefault();
            if (folderX == null) folderX = WebApiHelper.GetValuesFromNvc(formData, "Folder")?.FirstOrDefault();
            string subFolder = WebApiHelper.GetValuesFromNvc(formData, "SubFolderId").FirstOrDefault();
            Guid subFolderGuid;
            if (Guid.TryParse(subFolder, out subFolderGuid)) subFolder = subFolderGuid.ToString();
            else subFolder = null;

            if (subFolder != null) folderX = subFolder;
            // countIds is taken before normalisation, so ids that fail to parse still count toward
            // the non-empty check and stay in the loops below as null entries.
            int countIds = ids.Count();

            bool changeFolder = false;
            string cfValue = WebApiHelper.GetValuesFromNvc(formData, "ChangeFolder")?.FirstOrDefault();
            if (!bool.TryParse(cfValue, out changeFolder))
            {
                if (cfValue != null && string.Compare(cfValue, "on") == 0) changeFolder = true;
            }

            // The same property filtering as in the single edit runs once here, and the resulting
            // list is shared by every model in the loop below.
            var postRRs = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);
            // Not happy about having to do this, but the system currently does not protect against someone editing an object that they should not be in a database I should look into.
            foreach (var n in PredefinedProperties.GetPropertyNames())
            {
                // the long name is :Lib_Component and I don't really need a second one
                if (n != "LibraryComponent")
                {
                    string name = n;
                    if (name == "LibraryComponent") name = ":Lib_Component";
                    if (name == "BinContent") name = ":Bin_Contents";
                    var rr = postRRs.Where(a => a.Key == name).FirstOrDefault();
                    if (rr.Key != null) // its in there
                    {
                        string[] allowed = PredefinedProperties.GetAllowedValues(n); // from properties info inherent in the model schema
                        if ((rr.Value == null || allowed.Where(a => string.Compare(rr.Value, a) == 0).Any()) == false)
                        {
                            postRRs.Remove(rr);
                        }
                    }
                }
            }
            // We don't allow project to be edited, that is based on who owns it.
            postRRs.Remove(postRRs.Where(a => a.Key == ":Project").FirstOrDefault());

            // Each id is rewritten in place to canonical GUID text, or set to null when it does
            // not parse.
            for (int i=0;i<countIds;i++)
            {
                Guid guid;
                if (Guid.TryParse(ids[i], out guid)) ids[i] = guid.ToString();
                else ids[i] = null;
            }

            if (countIds > 0)
            {

                using (ApplicationDbContext db = new ApplicationDbContext())
                {
                    if (changeFolder)
                    {
                        // The destination and its name are fixed for the whole batch, but
                        // permission is checked per model, so some models can move while others
                        // log FolderChangeFail.
                        var newFolderName = FolderHelper.GetFolderName(db, folderX);
                        foreach (string id in ids)
                        {
                            // first is the user allowed to move it from TO this folder.
                            string currentFolderId = FolderHelper.GetItemFolderId(db, id);
                            if (FolderHelper.GetFolderUserPermission(db, currentFolderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite &&
                                FolderHelper.GetFolderUserPermission(db, folderX, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite) // got Write all round so OK 
                            {
                                FolderHelper.SetAsFolderContent(db, id, new string[] { folderX });
                                FolderHelper.SetModelProjectPropertyBasedOnFolder(db, id);
                                string usageLogDetails = $"Model {id} moved to folder {newFolderName}.";
                                UsageLogHelper.AddUsageLogEntry("ModelEditMany", "FolderChange", true, 1, userId, usageLogDetails);
                            }
                            else
                            {
                                string usageLogDetails = $"Lack of permissons to move model {id} to folder {newFolderName}";
                                UsageLogHelper.AddUsageLogEntry("ModelEditMany", "FolderChangeFail", true, 1, userId, usageLogDetails);
                            }
                        }
                    }

                    foreach (string id in ids)
                    {
                        // the project value of a previous model must not carry over to this one
                        postRRs.RemoveAll(a => a.Key == ":Project");
                        // A ReadWrite caller here gets only property, project and
                        // library-component handling, with no rename, non-proc link or tag
                        // changes.
                        string currentFolderId = FolderHelper.GetItemFolderId(db, id);
                        var folderPermission = FolderHelper.GetFolderUserPermission(db, currentFolderId, userId);
                        if (folderPermission >= FolderHelper.FolderPermissionLevel.ReadWrite) // have to full permissions
                        {
                            if (FolderHelper.IsProjectFolder(db, currentFolderId))
                            {
                                Folder folder = FolderHelper.GetFolderAntecedents(db, currentFolderId).FirstOrDefault();
                                if (folder != null)
                                {
                                    postRRs.RemoveAll(a => a.Key == ":Project");
                                    postRRs.Add(new KeyValuePair<string, string>(":Project", folder.Name));
                                }
                                else
                                {
                                    postRRs.RemoveAll(a => a.Key == ":Project");
                                    postRRs.Add(new KeyValuePair<string, string>(":Project", FolderHelper.GetFolderName(db, currentFolderId)));
                                }
                            }

                            // Because postRRs is reused, the removal before the add matters for
                            // each model: a non-privileged caller's previous model's
                            // :Lib_Component is removed before this model's stored value is added,
                            // so each model keeps its own.
                            if (!User.IsInRole("LibraryUploader".ToString()) && !User.IsInRole("Admin".ToString())) // don't allow this to be changed by non-admins and non library users
                            {
                                postRRs.RemoveAll(a => a.Key == ":Lib_Component");
                                string currentLibComp = RendererRecommendationHelper.GetModelRendererRecommendationValues(db, id, ":Lib_Component", false).FirstOrDefault();
                                if (!string.IsNullOrWhiteSpace(currentLibComp))
                                {
                                    postRRs.Add(new KeyValuePair<string, string>(":Lib_Component", currentLibComp));
                                }
                            }

                            int countADDS, countEDITS, countDELETES;
                            // The helper receives the shared list exactly as adjusted for this
                            // model; its counts are logged per model.
                            RendererRecommendationHelper.UpdateModelRendererRecommendations(db, id, postRRs, true, out countADDS, out countEDITS, out countDELETES);
                            string usageLogDetails = $"Set properties for model {id}. Added = {countADDS}, Edited = {countEDITS}, Deleted = {countDELETES}.";
                            UsageLogHelper.AddUsageLogEntry("ModelEditMany", "UpdateProperties", true, 1, userId, usageLogDetails);

                        }
                        else if (folderPermission >= FolderHelper.FolderPermissionLevel.ReadEditproperties) // can edit properties only
                        {
                            // The same library-component rule as the ReadWrite branch applies, but
                            // the project is not recomputed here, and the :Project key stays
                            // removed.
                            if (!User.IsInRole("LibraryUploader".ToString()) && !User.IsInRole("Admin".ToString())) // don't allow this to be changed by non-admins and non library users
                            {
                                postRRs.RemoveAll(a => a.Key == ":Lib_Component");
                                string currentLibComp = RendererRecommendationHelper.GetModelRendererRecommendationValues(db, id, ":Lib_Component", false).FirstOrDefault();
                                if (!string.IsNullOrWhiteSpace(currentLibComp))
                                {
                                    postRRs.Add(new KeyValuePair<string, string>(":Lib_Component", currentLibComp));
                                }
                            }

                            int countADDS, countEDITS, countDELETES;
                            RendererRecommendationHelper.UpdateModelRendererRecommendations(db, id, postRRs, true, out countADDS, out countEDITS, out countDELETES);
                            string usageLogDetails = $"Set properties for model {id}. Added = {countADDS}, Edited = {countEDITS}, Deleted = {countDELETES}.";
                            UsageLogHelper.AddUsageLogEntry("ModelEditMany", "UpdateProperties", true, 1, userId, usageLogDetails);

                        }
                        else
                        {
                            string usageLogDetails = $"Lack of permissons to edit model {id}";
                            UsageLogHelper.AddUsageLogEntry("ModelEditMany", "UpdateFail", true, 1, userId, usageLogDetails);
                        }
                    }
                }
                // OK is returned once the loop finishes, even if every model was refused.
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("Multiple Model Edit successful", Encoding.UTF8);
            }
            else
            {
                // Only an empty Id list reaches this branch, and no usage log entry is written for
                // it.
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            return response;
        }




    }

}
