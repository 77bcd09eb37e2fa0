using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.QrCodes;
using DraroTra.Logic;
using static DraroTra.Logic.FolderHelper;


namespace DraroTra.Controllers
{
    /// <summary>
    /// Class for handling qr code image target REST calls.
    /// </summary>
    [RoutePrefix("QrCodes")]
    public class QrCodesController : ApiController
    {
        #region Image Target Calls

        /// <summary>
        /// Gets a list of all image targets
        /// </summary>
        /// <param name="request">HttpRequestMessage.</param>
        /// <param name="format">Optional format.</param>
        /// <returns></returns>
        [HttpGet()]
        [Route("ImageTargets")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetListOfImageTargets(HttpRequestMessage request, string format = null)
        {
            HttpResponseMessage result = null;

            // fall back on XML
            string returnType = "application/xml";

            if (request.Headers.Accept != null)
            {
                var reqResult = request.Headers.Accept.Where(a => a.MediaType == "application/json");

                if (reqResult.Any())
                {
                    returnType = "application/json";
                }
            }

            // get the user info
            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");

            // get any paging or query values from Bootstrap table
            int offset = -1;
            int limit = -1;
            string sort = "ModifiedDate";
            string order = "desc";
            string search = null;
            Dictionary<string, object> searchVariables = null;
            // Offset and limit stay -1 when the table sends no paging. The -1 pair is what the
            // responses below treat as "not paged".
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sort,
                    ref order, ref search, ref searchVariables);

            // Blank sort or order values from the client fall back to newest-modified first.
            if (String.IsNullOrWhiteSpace(sort)) { sort = "ModifiedDate"; }
            if (String.IsNullOrWhiteSpace(order)) { order = "desc"; }

            var otherParams = request.GetQueryNameValuePairs().ToArray();
            string dataType = otherParams.Where(a => String.Compare(a.Key, "DataType", true) == 0).Select(a => a.Value).FirstOrDefault();
            // ProjectId and FolderId are synonyms. The first one present in the query string is
            // used.
            string filterId = otherParams.Where(a => String.Compare(a.Key, "ProjectId", true) == 0 || String.Compare(a.Key, "FolderId", true) == 0).Select(a => a.Value).FirstOrDefault();
            bool hideCommon = false;
            // A missing or unparseable HideCommon leaves it false.
            bool.TryParse(otherParams.Where(a => String.Compare(a.Key, "HideCommon", true) == 0).Select(a => a.Value).FirstOrDefault(), out hideCommon);

            // get the data
            VRData vrData = new VRData(UTF8Encoding.UTF8);
            int totalRowsAvailable = 0;
            DataTable dataTable = null;
            // Admins and SubAdmins list every target. Other users go through the per-user query.
            if (isAdmin)
            {
                dataTable = vrData.GetQrCodeImageTargetListDataTableAdmin(offset, limit, sort, order, search,
                    searchVariables, dataType, filterId, hideCommon, out totalRowsAvailable);
            }
            else
            {
                dataTable = vrData.GetQrCodeImageTargetListDataTable(userId, offset, limit, sort, order, search, 
                        searchVariables, dataType, filterId, hideCommon, out totalRowsAvailable);
            }

            // Return the results in a format that the Bootstrap table can understand
            if (returnType.Contains("application/json"))
            {
                // Paging metadata is sent only when both offset and limit were given.
                bool isPagingOrQuery = (offset != -1) && (limit != -1);
                result = WebApiHelper.DataTableToJsonResponse(dataTable, isPagingOrQuery, totalRowsAvailable, true);
            }
            else // xml
            {
                bool isPagingOrQuery = (offset != -1) && (limit != -1);
                result = WebApiHelper.DataTableToXmlResponse(dataTable, "QrCodeImageTarget", true, isPagingOrQuery, totalRowsAvailable);
            }

            return result;
        }

        /// <summary>
        /// Create a new image target.
        /// </summary>
        /// <param name="request">HttpRequestMessage.</param>
        /// <returns></returns>
        [HttpPost()]
        [Route("ImageTargets")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage NewImageTarget(HttpRequestMessage request)
        {
            HttpResponseMessage result = null;

            // confirm the user isn't anonymous
            result = WebApiHelper.RedirectAnonymousUsers(User);
            if (result != null)
            {
                return result;
            }

            // confirm we have form data
            result = WebApiHelper.RedirectNullContent(request);
            if (result != null)
            {
                return result;
            }

            // get user id
            string userId = User.Identity.GetUserId();

            // get the form data in a single name value collection
            string contentType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ? request.Content.Headers.ContentType.MediaType : "";
            NameValueCollection nvc = null;
            // Form, multipart and JSON bodies are accepted. Any other content type leaves nvc
            // null, and every field lookup below then relies on GetValuesFromNvc coping with null.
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

            // attempt to retrieve parameters
            string reuseId = (WebApiHelper.GetValuesFromNvc(nvc, "Id")).FirstOrDefault();

            string targetName = (WebApiHelper.GetValuesFromNvc(nvc, "Name")).FirstOrDefault();

            string description = (WebApiHelper.GetValuesFromNvc(nvc, "Description")).FirstOrDefault();

            string parentFolderId = (WebApiHelper.GetGuidValuesFromNvc(nvc, "Folder")).FirstOrDefault();

            string targetModelId = (WebApiHelper.GetValuesFromNvc(nvc, "Model")).FirstOrDefault();

            // Missing or unparseable vectors default to {0,0,0} on create. Edit instead keeps null
            // and leaves the stored values untouched.
            double[] offset = ParseVectorXyz("Offset", nvc) ?? new double[3];

            double[] rotation = ParseVectorXyz("Rotation", nvc) ?? new double[3];

            List<KeyValuePair<string, string>> rendererRecommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

            // do some quick validation
            List<string> problems = new List<string>();
            bool valid = true;
            if (!String.IsNullOrWhiteSpace(reuseId))
            {
                Guid reuseGuid;
                if (Guid.TryParse(reuseId, out reuseGuid) == false)
                {
                    problems.Add("Id is not a valid GUID");
                    valid = false;
                    reuseId = null;
                }
                else
                {
                    // Normalises to lowercase hyphenated form, so the existence check and the
                    // stored Id compare the same way whatever the client's casing or braces.
                    reuseId = reuseGuid.ToString();

                    // Check to see if this GUID is alreay in use
                    using (ApplicationDbContext context = new ApplicationDbContext())
                    {
                        // Rejects a caller-supplied id that already exists, so the insert below
                        // cannot collide on the key. The check and the insert use separate
                        // contexts, so a concurrent create with the same id can still pass.
                        if (context.QrCodeImageTargets.Where(a => a.Id == reuseId)
                                                        .Any())
                        {
                            problems.Add("Id is already in use");
                            valid = false;
                            reuseId = null;
                        }
                    }
                }
            }

            if (String.IsNullOrWhiteSpace(targetName))
            {
                problems.Add("Name is required");
                valid = false;
            }

            if (String.IsNullOrWhiteSpace(parentFolderId))
            {
                problems.Add("Folder (id) is required");
                valid = false;
            }

            // If not valid, build up an appropriately descriptive response
            if (!valid)
            {
                result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                // Every problem found is reported in one 400, joined with ". ".
                string reason = String.Join(". ", problems);
                result.Content = new StringContent(reason, UTF8Encoding.UTF8);
                return result;
            }

            // Now check permissions on destination folder for write access
            bool writePermissionOnDestinationFolder = false;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Admins and SubAdmins may create in any folder. Everyone else needs at least
                // ReadWrite on the destination.
                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                {
                    writePermissionOnDestinationFolder = true;
                }
                else
                {
                    FolderPermissionLevel destFolderPermissionLevel = FolderHelper.GetFolderUserPermission(context, parentFolderId, User.Identity.GetUserId());
                    writePermissionOnDestinationFolder = destFolderPermissionLevel >= FolderHelper.FolderPermissionLevel.ReadWrite;
                }
            }

            // Are we good to go?
            if (!writePermissionOnDestinationFolder)
            {
                // Log this
                UsageLogHelper.AddUsageLogEntry("QrCodeImageTargetCreateError", "PermissionDenied", true, (int)LogSeverity.Warning, User.Identity.GetUserId(),
                    string.Format("user {0} does not have permission to write to the folder {1}", User.Identity.GetUserName(), parentFolderId));

                // Return forbidden
                string failMessage = "No permission to write to project, qr image target not created.";
                result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                result.Content = new StringContent(failMessage, UTF8Encoding.UTF8);
                return result;
            }

            // Create the new qr code image target
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Create the database object
                QrCodeImageTarget qrCodeImageTarget = new QrCodeImageTarget()
                {
                    Id = reuseId ?? Guid.NewGuid().ToString(),
                    Name = targetName,
                    Description = description,
                    ModifiedDate = DateTime.Now,
                    TargetType = "Model",
                    TargetId = targetModelId,
                    OffsetX = offset[0],
                    OffsetY = offset[1],
                    OffsetZ = offset[2],
                    RotationX = rotation[0],
                    RotationY = rotation[1],
                    RotationZ = rotation[2]
                };
                context.QrCodeImageTargets.Add(qrCodeImageTarget);
                // Saved first so the target row exists before properties reference its Id and
                // before it is placed in a folder.
                context.SaveChanges();

                // Save the renderer recommendations
                if (rendererRecommendations.Count > 0)
                {
                    // Create the Qr Code renderer recommendation elements
                    foreach (KeyValuePair<string, string> prop in rendererRecommendations)
                    {
                        var newRendererRecommendation = new QrCodeImageTargetProperty
                        {
                            Id = Guid.NewGuid().ToString(),
                            QrCodeImageTargetId = qrCodeImageTarget.Id,
                            Name = prop.Key,
                            Value = prop.Value
                        };
                        context.QrCodeImageTargetProperties.Add(newRendererRecommendation);
                    }

                    context.SaveChanges();
                }

                // ----- Put this new item into the requested folder. -----
                string folderName = FolderHelper.GetFolderName(context, parentFolderId);
                // Permission is checked again with the same user. Admins and SubAdmins keep the
                // earlier bypass, so the target is filed in the requested folder.
                FolderPermissionLevel folderPermissionLevel = FolderHelper.GetFolderUserPermission(context, parentFolderId, userId);
                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin") || folderPermissionLevel >= FolderHelper.FolderPermissionLevel.ReadWrite)
                {
                    // set as content in a project
                    FolderHelper.SetAsFolderContent(context, qrCodeImageTarget.Id, new string[] { parentFolderId });

                    // Log this
                    string details = string.Format("QR code image target {0} moved to folder {1}.", qrCodeImageTarget.Id, folderName);
                    UsageLogHelper.AddUsageLogEntry("QrCodeImageTargetEdit", "FolderChange", true,
                            (int)LogSeverity.Info, userId, details);
                }
                else
                {
                    // Log this
                    UsageLogHelper.AddUsageLogEntry("QrCodeImageTargetEdit", "FolderChangeFail", true,
                            (int)LogSeverity.Info, userId, "Lack of permissons");
                }
            }

            // Return success
            result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new StringContent("QR code image target created successfully");
            return result;
        }

        /// <summary>
        /// Get the basic data for a single image target.
        /// </summary>
        /// <param name="request">HttpRequestMessage.</param>
        /// <param name="id">Qr Code Image Target Id.</param>
        /// <param name="format">Optional format.</param>
        /// <returns></returns>
        [HttpGet()]
        [Route("ImageTargets/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetImageTargetInfo(HttpRequestMessage request, string id, string format = null)
        {
            HttpResponseMessage result = null;

            // fall back on XML
            string returnType = "application/xml";

            if (request.Headers.Accept != null)
            {
                var reqResult = request.Headers.Accept.Where(a => a.MediaType == "application/json");

                if (reqResult.Any())
                {
                    returnType = "application/json";
                }
            }

            // get the user info
            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");

            // get the data
            VRData vrData = new VRData(UTF8Encoding.UTF8);
            DataTable dataTable = vrData.GetSingleQrCodeImageTargetListDataTable(userId, id);

            // check if image target was not found
            if (dataTable.Rows.Count == 0)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotFound);
                return result;
            }

            // make sure we only have a single item
            if (dataTable.Rows.Count > 0)
            {
                // Counts down to index 1 so removals don't shift the rows still to be visited. Row
                // 0 is always kept.
                for (int i = dataTable.Rows.Count - 1; i > 0; i--)
                {
                    dataTable.Rows.RemoveAt(i);
                }
            }

            // check results for any failure that might cause a redirect
            if (!isAdmin && (dataTable.Rows[0]["Permission"] as string) == "None")
            {
                result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return result;
            }

            // set full permissions for Admins
            if (isAdmin)
            {
                // Admins see ReadWriteManage whatever the stored permission is. This is set after
                // the "None" check, which admins skip.
                dataTable.Rows[0]["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.ReadWriteManage);
            }

            // Return the results in a format that the Bootstrap table can understand
            if (returnType.Contains("application/json"))
            {
                result = WebApiHelper.DataTableToJsonResponse(dataTable, false, dataTable.Rows.Count, true);
            }
            else // xml
            {
                result = WebApiHelper.DataTableSingleRowToXmlResponse(dataTable, "QrCodeImageTarget", true);
            }

            return result;
        }

        /// <summary>
        /// Edit an image target.
        /// </summary>
        /// <param name="id">Qr Code Image Target Id.</param>
        /// <param name="request">HttpRequestMessage.</param>
        /// <returns></returns>
        [HttpPut()]
        [Route("ImageTargets/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditImageTarget(string id, HttpRequestMessage request)
        {
            HttpResponseMessage result = null;

            // confirm the user isn't anonymous
            result = WebApiHelper.RedirectAnonymousUsers(User);
            if (result != null)
            {
                return result;
            }

            // confirm we have form data
            result = WebApiHelper.RedirectNullContent(request);
            if (result != null)
            {
                return result;
            }

            // get the form data in a single name value collection
            string contentType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ? request.Content.Headers.ContentType.MediaType : "";
            string userId = User.Identity.GetUserId();
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // attempt to retrieve parameters
            string targetName = (WebApiHelper.GetValuesFromNvc(nvc, "Name")).FirstOrDefault();

            string description = (WebApiHelper.GetValuesFromNvc(nvc, "Description")).FirstOrDefault();

            string destinationFolderId = (WebApiHelper.GetValuesFromNvc(nvc, "Folder")).FirstOrDefault();

            string destinationSubFolderId = (WebApiHelper.GetValuesFromNvc(nvc, "SubFolderId")).FirstOrDefault();

            string targetModelId = (WebApiHelper.GetValuesFromNvc(nvc, "Model")).FirstOrDefault();

            // Null here means "leave the offset as stored". The update below applies only non-null
            // vectors.
            double[] offset = ParseVectorXyz("Offset", nvc);

            double[] rotation = ParseVectorXyz("Rotation", nvc);

            // sometimes a value of "null" is transferred from client so reject
            Guid subId;
            if (Guid.TryParse(destinationSubFolderId, out subId))
            {
                destinationSubFolderId = subId.ToString();
            }
            else
            {
                destinationSubFolderId = null;
            }

            bool changeFolder = false;
            var changeFolderRaw = (WebApiHelper.GetValuesFromNvc(nvc, "ChangeFolder")).FirstOrDefault();
            // Accepts "true"/"false" and an HTML checkbox's "on". Any other value, or an absent
            // field, leaves changeFolder false.
            if (!Boolean.TryParse(changeFolderRaw, out changeFolder) && changeFolderRaw != null && String.Compare(changeFolderRaw, "on") == 0)
            {
                // if checkbox checked, the value becomes "on" which can't be directly converted to a bool
                changeFolder = true;
            }
            
            // Parse and remove properties with the renderer recommendations prefix from the form data collection
            List<KeyValuePair<string, string>> rendererRecommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

            string propsWereEditedRaw = (WebApiHelper.GetValuesFromNvc(nvc, "PropertiesWereEdited")).FirstOrDefault();
            bool rendererRecommendationPropertiesWereEdited = false;
            Boolean.TryParse(propsWereEditedRaw, out rendererRecommendationPropertiesWereEdited);

            // sometimes a value of "null" is transferred from client so reject
            Guid otherGuid;
            if (Guid.TryParse(destinationFolderId, out otherGuid))
            {
                destinationFolderId = otherGuid.ToString();
            }
            else
            {
                destinationFolderId = null;
            }

            // sometimes a value of "null" is transferred from client so reject
            Guid guidId;
            // An unparseable route id becomes null. The folder lookups and the entity query then
            // run with a null id.
            if (Guid.TryParse(id, out guidId))
            {
                id = guidId.ToString();
            }
            else
            {
                id = null;
            }

            // do some quick validation
            List<string> problems = new List<string>();
            bool valid = true;
            if (String.IsNullOrWhiteSpace(targetName))
            {
                problems.Add("Name is required");
                valid = false;
            }

            if (String.IsNullOrWhiteSpace(destinationFolderId))
            {
                problems.Add("Folder (id) is required");
                valid = false;
            }

            // If not valid, build up an appropriately descriptive response
            if (!valid)
            {
                result = new HttpResponseMessage(HttpStatusCode.BadRequest);

                string reason = String.Join(". ", problems);

                result.Content = new StringContent(reason, UTF8Encoding.UTF8);

                return result;
            }

            // If we have a sub-folder id, replace folder id with it
            if (destinationSubFolderId != null)
            {
                destinationFolderId = destinationSubFolderId;
            }

            // Update the image target
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                string targetFolderId = null;

                // ----- Move image target if requested ------
                if (changeFolder)
                {
                    // ----- Put this parent folder for this qr code image target into the requested folder. -----
                    string folderName = FolderHelper.GetFolderName(context, destinationFolderId);
                    targetFolderId = FolderHelper.GetItemFolderId(context, id);
                    FolderPermissionLevel targetProjectFolderPermissionLevel = FolderHelper.GetFolderUserPermission(context, targetFolderId, userId);
                    FolderPermissionLevel destFolderPermissionLevel = FolderHelper.GetFolderUserPermission(context, destinationFolderId, userId);
                    // Moving needs ReadWrite on both the current and the destination folder.
                    // Admins get no bypass here, unlike create and delete.
                    if (targetProjectFolderPermissionLevel >= FolderHelper.FolderPermissionLevel.ReadWrite && destFolderPermissionLevel >= FolderHelper.FolderPermissionLevel.ReadWrite)
                    {
                        // set as content in a project
                        FolderHelper.SetAsFolderContent(context, id, new string[] { destinationFolderId });

                        // Log this
                        string details = string.Format("QrCodeImageTarget {0} moved to folder {1}.", id, folderName);
                        UsageLogHelper.AddUsageLogEntry("QrCodeImageTargetEdit", "FolderChange", true,
                                (int)LogSeverity.Info, userId, details);
                    }
                    else
                    {
                        // Log this
                        UsageLogHelper.AddUsageLogEntry("QrCodeImageTargetEdit", "FolderChangeFail", true,
                                (int)LogSeverity.Info, userId, "Lack of permissons");
                    }
                }
                // ----- End move image target -----


                // now get the target folder info (in case change folders)
                targetFolderId = FolderHelper.GetItemFolderId(context, id);

                // Check folder profile permissions
                FolderPermissionLevel folderPermission = FolderHelper.GetFolderUserPermission(context, targetFolderId, userId);
                // When the caller lacks ReadWrite, nothing is updated and 403 Forbidden is
                // returned.
                if (folderPermission >= FolderHelper.FolderPermissionLevel.ReadWrite)
                {
                    var imageTarget = context.QrCodeImageTargets.Where(a => a.Id == id)
                                                        .FirstOrDefault();
                    bool changesMade = false;
                    // Name and Description only change when the new value is non-blank, so a blank
                    // Description can never clear an existing one.
                    if (imageTarget != null && imageTarget.Name != targetName && !String.IsNullOrWhiteSpace(targetName))
                    {
                        imageTarget.Name = targetName;
                        changesMade = true;
                    }
                    if (imageTarget != null && imageTarget.Description != description && !String.IsNullOrWhiteSpace(description))
                    {
                        imageTarget.Description = description;
                        changesMade = true;
                    }
                    // TargetId changes only when "Model" is present, and imageTarget is
                    // dereferenced here even when the lookup returned null.
                    if (targetModelId != null && imageTarget.TargetId != targetModelId)
                    {
                        imageTarget.TargetId = targetModelId;
                        changesMade = true;
                    }
                    if (offset != null)
                    {
                        if (imageTarget.OffsetX != offset[0] || imageTarget.OffsetY != offset[1] || imageTarget.OffsetZ != offset[2])
                        {
                            imageTarget.OffsetX = offset[0];
                            imageTarget.OffsetY = offset[1];
                            imageTarget.OffsetZ = offset[2];
                            changesMade = true;
                        }
                    }
                    if (rotation != null)
                    {
                        if (imageTarget.RotationX != rotation[0] || imageTarget.RotationY != rotation[1] || imageTarget.RotationZ != rotation[2])
                        {
                            imageTarget.RotationX = rotation[0];
                            imageTarget.RotationY = rotation[1];
                            imageTarget.RotationZ = rotation[2];
                            changesMade = true;
                        }
                    }
                    if (changesMade)
                    {
                        context.SaveChanges();
                    }

                    // Update renderer recommendations
                    if (rendererRecommendationPropertiesWereEdited)
                    {
                        // Runs only when the client sends PropertiesWereEdited=true. Otherwise the
                        // renderer recommendations parsed above are discarded, and the existing
                        // ones stay.
                        RendererRecommendationHelper.UpdateQrCodeProperties(context, imageTarget.Id, rendererRecommendations);
                    }
                }
                else
                {
                    result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    result.Content = new StringContent("No permission to edit QrCodeImageTarget", UTF8Encoding.UTF8);
                    return result;
                }
            }

            // Return success
            result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new StringContent("QrCodeImageTarget edit successful", UTF8Encoding.UTF8);
            return result;
        }

        /// <summary>
        /// Delete one or more qr code image targets.
        /// </summary>
        /// <param name="request">HttpRequestMessage.</param>
        /// <returns></returns>
        [HttpDelete()]
        [Route("ImageTargets")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteImageTarget(HttpRequestMessage request)
        {
            HttpResponseMessage result = null;

            // confirm the user is in the right role
            string[] acceptedRoles = { "Admin", "CadFileUploader", "MetadataUploader", "SubAdmin", "ProgramManager" };
            result = WebApiHelper.RedirectUnlessInAnyListedRole(User, acceptedRoles);
            if (result != null)
            {
                return result;
            }

            // confirm we have form data
            result = WebApiHelper.RedirectNullContent(request);
            if (result != null)
            {
                return result;
            }

            // get the form data in a single name value collection
            string contentType = request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType != null ? request.Content.Headers.ContentType.MediaType : "";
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

            // get the ids
            string[] ids = (WebApiHelper.GetValuesFromNvc(nvc, "Id"));
            var numIds = ids.Count();

            // sometimes a value of "null" is transferred from client so reject
            for (int i = 0; i < numIds; i++)
            {
                Guid guidId;
                if (Guid.TryParse(ids[i], out guidId))
                {
                    ids[i] = guidId.ToString();
                }
                else
                {
                    // Non-GUID entries become null and are skipped below, not rejected. A request
                    // with only bad ids still returns 200; only a request with no Id at all gets
                    // 400.
                    ids[i] = null;
                }
            }

            string userId = User.Identity.GetUserId();

            // do the deletion if we have any ids to work with
            if (numIds > 0)
            {
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    for (int i = 0; i < numIds; i++)
                    {
                        string deleteId = ids[i];

                        // skip invalid ids
                        if (deleteId != null)
                        {
                            // check if user is allowed to delete this id (users can list miltiple ids)
                            bool permitted = true;
                            if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin"))
                            {
                                // Permission comes from the folder that currently holds the item.
                                // An id with no folder gets whatever GetFolderUserPermission
                                // returns for that folder id.
                                string folderId = FolderHelper.GetItemFolderId(context, deleteId);

                                FolderPermissionLevel folderPermissionLevel = FolderHelper.GetFolderUserPermission(context, folderId, userId);

                                if (folderPermissionLevel < FolderHelper.FolderPermissionLevel.ReadWrite)
                                {
                                    permitted = false;
                                }
                            }

                            // if we have permission go ahead an delete it
                            if (permitted)
                            {
                                // check database removal
                                bool wasOnDatabase = false;

                                // remove folder contents
                                FolderContent[] appContents = context.FolderContents.Where(a => a.ContentId == deleteId).ToArray();
                                if (appContents.Length > 0)
                                {
                                    context.FolderContents.RemoveRange(appContents);
                                    appContents = null;

                                    wasOnDatabase = true;
                                }

                                // remove image target properties
                                QrCodeImageTargetProperty[] targetProperties = context.QrCodeImageTargetProperties.Where(a => a.QrCodeImageTargetId == deleteId).ToArray();
                                if (targetProperties.Length > 0)
                                {
                                    context.QrCodeImageTargetProperties.RemoveRange(targetProperties);
                                    targetProperties = null;

                                    wasOnDatabase = true;
                                }

                                // remove image targets
                                QrCodeImageTarget[] targets = context.QrCodeImageTargets.Where(a => a.Id == deleteId).ToArray();
                                if (targets.Length > 0)
                                {
                                    context.QrCodeImageTargets.RemoveRange(targets);
                                    targets = null;

                                    wasOnDatabase = true;
                                }

                                // save database changes?
                                if (wasOnDatabase)
                                {
                                    // Saved once per id, so a failure on a later id does not roll
                                    // back deletions already committed.
                                    context.SaveChanges();
                                }
                            }
                        }
                    }
                }

                // Return success
                result = new HttpResponseMessage(HttpStatusCode.OK);
                // Success is reported even if some ids were skipped for lack of permission or were
                // not found.
                result.Content = new StringContent("QR code image target deletion successful", UTF8Encoding.UTF8);
            }
            else
            {
                result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                result.Content = new StringContent("Invalid input");
            }

            return result;
        }
        #endregion


        #region Recommendation Calls

        /// <summary>
        /// Gets the properties for renderer recommendations for an image target.
        /// </summary>
        /// <param name="id">Qr Code Image Target Id.</param>
        /// <param name="request">HttpRequestMessage.</param>
        /// <returns></returns>
        [HttpGet()]
        [Route("ImageTargets/{id}/RendererRecommendations")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetProperties(string id, HttpRequestMessage request)
        {
            // fall back on XML
            string returnType = "application/xml";

            if (request.Headers.Accept != null)
            {
                var reqResult = request.Headers.Accept.Where(a => a.MediaType == "application/json");

                if (reqResult.Any())
                {
                    returnType = "application/json";
                }
            }

            // get any paging or query values from Bootstrap table
            int offset = -1;
            int limit = -1;
            string sort = "ModifiedDate";
            string order = "desc";
            string search = null;
            Dictionary<string, object> searchVariables = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sort,
                    ref order, ref search, ref searchVariables);

            if (String.IsNullOrWhiteSpace(sort)) { sort = "ModifiedDate"; }

            // get the user info
            bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
            // Never updated, so paging metadata reports 0 total rows. The property list itself is
            // not paged here.
            int totalRowsAvailable = 0;

            // create the table to return
            if (User == null)
            {
                // attach principal if missing from context
                User = OwinHttpRequestMessageExtensions.GetOwinContext(request).Authentication.User;
            }
            string userId = User.Identity.GetUserId();

            // check that we were actually passed an id
            Guid temp;
            bool isGood = Guid.TryParse(id, out temp);
            if (!isGood)
            {
                // Log this
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, null, "Id is not a valid GUID");

                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // Normalised GUID text, so the database comparison matches however the client
            // formatted the id.
            id = temp.ToString();

            // check folder permissions for the image target
            if (!isAdmin)
            {
                VRData vrData = new VRData(UTF8Encoding.UTF8);
                DataTable targetTable = vrData.GetSingleQrCodeImageTargetListDataTable(userId, id);
                if (targetTable.Rows.Count == 0)
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                }

                if ((targetTable.Rows[0]["Permission"] as string) == "None")
                {
                    return new HttpResponseMessage(HttpStatusCode.Forbidden);
                }
            }

            DataTable pTable = new DataTable("Properties");
            pTable.Columns.Add("Id", typeof(string));
            pTable.Columns.Add("Name", typeof(string));
            pTable.Columns.Add("Value", typeof(string));

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                var properties = context.QrCodeImageTargetProperties.Where(a => a.QrCodeImageTargetId == (id))
                                                             .DefaultIfEmpty();

                // DefaultIfEmpty makes an empty set yield one null element. The null check below
                // skips it, so an empty property list produces an empty table, not a row of nulls.
                foreach (var npfp in properties.Select(a => new { npfp = a }))
                {
                    // NOTE: If an image target doesn't have any renderer properties, the query yields a single entry with a null 'npfp'

                    if (npfp.npfp != null)
                    {
                        var row = pTable.Rows.Add();
                        row["Id"] = npfp.npfp.Id;
                        row["Name"] = npfp.npfp.Name;
                        row["Value"] = npfp.npfp.Value;
                        row.AcceptChanges();
                    }
                }
            }

            // Return the results in a format that the Bootstrap table can understand
            HttpResponseMessage result;
            if (returnType.Contains("application/json"))
            {
                bool isPagingOrQuery = (offset != -1) && (limit != -1);
                result = WebApiHelper.DataTableToJsonResponse(pTable, isPagingOrQuery, totalRowsAvailable, true);
            }
            else // xml
            {
                bool isPagingOrQuery = (offset != -1) && (limit != -1);
                // Root and row element names for the XML form. Clients reading the XML depend on
                // them.
                pTable.TableName = "ArrayOfQrCodeImageTargetsProperties";
                result = WebApiHelper.DataTableToXmlResponse(pTable, "QrCodeImageTargetsProperty", true, isPagingOrQuery, totalRowsAvailable);
            }

            return result;
        }

        #endregion


        #region Helper Methods

        /// <summary>
        /// Parses an array of exactly 3 double out of a comma-separated string
        /// </summary>
        /// <param name="v3s">Input string of form "x,y,z" where x, y, and z are doubles</param>
        /// <returns></returns>
        private double[] ParseVector3String(string v3s)
        {
            // Returns exactly three doubles, or null when the string is empty, malformed or any
            // component fails to parse. A partial result is never returned.
            double[] retVal = new double[3];
            bool parseSuccess = false;
            if (!string.IsNullOrWhiteSpace(v3s))
            {
                // Only plain comma-separated numbers with no spaces and no exponent match. Digits
                // and dots are matched loosely ("1.2.3" passes the pattern), so double.TryParse
                // below is what actually rejects such values.
                Regex rxX = new Regex(@"^(-?[\d\.]+),(-?[\d\.]+),(-?[\d\.]+)$");
                var match = rxX.Match(v3s);
                if (match.Success)
                {
                    bool parseSuccessNum = true;
                    for (int i = 0; i < 3; ++i)
                    {
                        var val = match.Groups[i + 1].Value;
                        double tempVal = 0.0d;
                        // Parsing uses the server's current culture. Where the decimal separator
                        // is a comma, "1.5" will not parse the way it does in an invariant
                        // culture.
                        parseSuccessNum = double.TryParse(val, out tempVal);
                        retVal[i] = tempVal;
                        if (!parseSuccessNum)
                        {
                            break;
                        }
                    }

                    if (parseSuccessNum)
                    {
                        parseSuccess = true;
                    }
                }


            }

            if (parseSuccess)
            {
                return retVal;
            }

            return null;
        }

        /// <summary>
        /// Parses a specified V3 (XX,YY,ZZ) property.  If this data isn't present, it falls back
        /// on parsing V3X, V3Y, and V3Z properties.  Returns null on failure
        /// </summary>
        /// <param name="vectorName">Name of the vector to search for (e.g., "Offset")</param>
        /// <param name="nvc">Data nvc passed from http query.</param>
        private double[] ParseVectorXyz(string vectorName, NameValueCollection nvc)
        {
            // Returns null unless a full vector parses. The single "x,y,z" field wins over the
            // split fields when both are present; e.g. Offset="1.5,-2,0" gives {1.5,-2,0} and
            // OffsetX/Y/Z are ignored.
            double[] retVal = new double[3];
            bool parseSuccess = false;

            // Attempt to parse v3 type string first
            var posStr = (WebApiHelper.GetValuesFromNvc(nvc, vectorName)).FirstOrDefault();
            if (posStr != null)
            {
                retVal = ParseVector3String(posStr);
                if (retVal != null)
                {
                    parseSuccess = true;
                }
            }

            // Attempt to parse X, Y, and Z component separated fields if Offset not found.
            if (!parseSuccess)
            {
                // Fresh array, because the failed combined parse above left retVal null.
                retVal = new double[3];
                string[] compNames = { "X", "Y", "Z" };
                for (int i = 0; i < 3; ++i)
                {
                    var posComponenStr = (WebApiHelper.GetValuesFromNvc(nvc, vectorName + compNames[i])).FirstOrDefault();
                    double aPosComponentFl = 0.0;
                    // parseSuccess is overwritten on each pass, so only the Z component decides
                    // success. If OffsetX and OffsetY are bad or missing but OffsetZ="3", the
                    // result is {0,0,3}; if OffsetZ is missing, the whole vector is null.
                    parseSuccess = double.TryParse(posComponenStr, out aPosComponentFl);
                    retVal[i] = aPosComponentFl;
                }


            }

            // Return results if successful
            if (parseSuccess)
            {
                return retVal;
            }

            // Return null if failure
            return null;
        }

        #endregion

        /// <summary>
        /// QR code (007 DownloadQrcodeForSliceLoad) of the app link that loads an output of a model:
        /// the query (model, output) goes into the link; 403 unless the user may read the model.
        /// </summary>
        [HttpGet]
        [Route("CreateDeeplinkUrl/{format}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage CreateDeeplinkUrl(HttpRequestMessage request, string format)
        {
            var query = request.GetQueryNameValuePairs().ToArray();
            string modelId = query.Where(a => string.Compare(a.Key, "model", true) == 0).Select(a => a.Value).FirstOrDefault();
            using (var context = new ApplicationDbContext())
            {
                if (modelId == null || !new VRData(Encoding.UTF8).DoesUserHaveAccessToModel(context, User.Identity.GetUserId(), modelId))
                {
                    return new HttpResponseMessage(HttpStatusCode.Forbidden);
                }
            }
            return QrCodeImageResponse(request, format, query);
        }

        /// <summary>The QR code image of the app link with these query values, in the format named (BMP, GIF, JPEG, PNG, SVG).</summary>
        internal static HttpResponseMessage QrCodeImageResponse(HttpRequestMessage request, string format, KeyValuePair<string, string>[] query)
        {
            if (!Enum.TryParse(format, true, out WebApiHelper.QrCodeImageFormat imageFormat))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("Unknown image format", Encoding.UTF8) };
            }
            var image = new System.IO.MemoryStream();
            WebApiHelper.CreateTheoermQrCodeImage(request.RequestUri.GetLeftPart(UriPartial.Authority) + "/", query, imageFormat, image);
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(image.ToArray()) };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(imageFormat == WebApiHelper.QrCodeImageFormat.SVG ? "image/svg+xml" : "image/" + imageFormat.ToString().ToLower());
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "QrCode." + imageFormat.ToString().ToLower() };
            return response;
        }
    }
}
