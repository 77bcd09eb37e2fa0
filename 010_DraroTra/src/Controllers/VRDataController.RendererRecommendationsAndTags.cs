using System;
using System.Security.Principal;
using System.Web.Http.Cors;
using System.Net.Http;
using DraroTra.Logic;
using System.Net;
using System.Web.Http;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using DraroTra.EFModels.Models;
using DraroTra.EFContext.Application;
using System.Text;
using DraroTra.EFModels.Entities;
using System.Collections.Specialized;
using System.Net.Http.Headers;
using System.Data.Entity;
using DraroTra.EFModels.FileConversion;
using Microsoft.AspNet.Identity;
using Microsoft.Web.Administration;
using System.Web;
using DraroTra.Logic.Jobs;
using DraroTra.WizardAppsAPI;
using static System.Net.Mime.MediaTypeNames;

namespace DraroTra.Controllers
{
    public partial class VRDataController : ApiController
    {
        #region Get
        #region Renderer Recommendations
        // GET Models/DefaultRendererRecommendations
        /// <summary>
        /// Returns default renderer recommendation entries list
        /// <para/>
        /// {User must be in Admin, SubAdmin, LibraryUploader, or CadFileUploader role when using clustered renderer forwarder}
        /// </summary>
        [Route("DefaultRendererRecommendations")]
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnDefaultRenderRecommendations(HttpRequestMessage request)
        {
            string appendModelIdHeader = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    appendModelIdHeader = "application/json";
                }
            }

            DataTable returnTable = null;

            // open up a DB context
            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                returnTable = RendererRecommendationHelper.GetDefaultRendererRecommendationsDataTable(dbContext);
            }

            returnTable.TableName = "ArrayOfRendererRecommendation";

            HttpResponseMessage returnResponse = null;

            if (appendModelIdHeader.Contains("application/json"))
            {
                returnResponse = WebApiHelper.DataTableToJsonResponse(returnTable, false);
            }
            else
            {
                returnResponse = WebApiHelper.DataTableToXmlResponse(returnTable, "RendererRecommendation");
            }

            return returnResponse;
        }

        // GET Models/{modelId}/RendererRecommendations
        /// <summary>
        /// Retrieve the Renderer Recommendations for one model from the server
        /// <para/>
        /// {User must be in Admin, SubAdmin, LibraryUploader, or CadFileUploader role when using clustered renderer forwarder}
        /// 
        /// </summary>
        [Route("{modelId}/RendererRecommendations")]
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnRenderRecommendationsForModel(string modelId, HttpRequestMessage request)
        {
            HttpResponseMessage returnResponse = null;
            string appendModelIdHeader = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    appendModelIdHeader = "application/json";
                }
            }

            DataTable returnTable = null;

            // open up a DB context
            // we do not need a user, as this function is more for the renderer forwarder. The renderer forwarder has already checked if
            // the user can access this model's parent collection folder structure
            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                returnTable = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(dbContext, modelId, true);
            }

            returnTable.Columns.Remove("Id");

            returnTable.TableName = "ArrayOfRendererRecommendation";

            if (appendModelIdHeader.Contains("application/json"))
            {
                returnResponse = WebApiHelper.DataTableToJsonResponse(returnTable, false);
            }
            else
            {
                returnResponse = WebApiHelper.DataTableToXmlResponse(returnTable, "RendererRecommendation");
            }

            return returnResponse;
        }

        // GET Models/{id}/RendererRecommendation
        /// <summary>
        /// Retrieve the default Renderer Recommendations from the server as JSON
        /// <para/>
        /// {User must be signed in}
        /// </summary>
        [Route("{id}/RendererRecommendation")]
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetRendererRecommendation(HttpRequestMessage request)
        {
            HttpResponseMessage returnResponse = null;

            returnResponse = WebApiHelper.RedirectAnonymousUsers(User);

            if (returnResponse != null)
            {
                return returnResponse;
            }

            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                }
            }

            DataTable allDefaultRendererRecommendations = null;

            // open up a DB context
            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                allDefaultRendererRecommendations = RendererRecommendationHelper.GetDefaultRendererRecommendationsDataTable(dbContext);
            }

            returnResponse = new HttpResponseMessage(HttpStatusCode.OK);
            string returnResponseContent = JsonHelper.SerializeDataTableAsJsonString(allDefaultRendererRecommendations, false, true);
            returnResponse.Content = new StringContent(returnResponseContent, Encoding.UTF8);

            return returnResponse;
        }
        #endregion

        #region AssociatedNonProcFiles
        // GET Models/{id}/AssociatedNonProcFiles
        /// <summary>
        /// Get the non-processed files that are associated with a particular model
        /// </summary>
        [Route("{id}/AssociatedNonProcFiles")]
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage RetrieveModelAssociatedNonProcFiles(string id, HttpRequestMessage request)
        {
            HttpResponseMessage returnResponse = null;

            string appendModelIdHeader = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    appendModelIdHeader = "application/json";
                }
            }

            int startRange = -1;
            int length = -1;
            string orderBy = "ModifiedDate";
            string orderByDirection = "desc";
            string search = null;
            Dictionary<string, object> bootstrapFilters = null;

            WebApiHelper.ParseBootstrapTableQueryValues(request, ref startRange, ref length, ref orderBy, ref orderByDirection,
                ref search, ref bootstrapFilters);

            if (string.IsNullOrWhiteSpace(orderBy))
            {
                orderBy = "ModifiedDate";
            }

            int totalCount = 0;

            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }

            // get the user's id
            string userId = User.Identity.GetUserId();

            Guid modelGuid;

            if (!Guid.TryParse(id, out modelGuid))
            {
                // registering usage Log
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, null, "Id is not a valid GUID");

                returnResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
                return returnResponse;
            }

            // guaranteed to be at most a GUID so the following is non-malicious
            id = modelGuid.ToString();

            // open up a DB Context
            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                var vrData = new VRData(Encoding.UTF8);

                DataTable returnDataTable = vrData.GetModelAssociatedNonProcDataTable(id, userId);
                HttpResponseMessage associatedNonProcResponse = null;

                if (appendModelIdHeader.Contains("application/json"))
                {
                    bool isJsonArray = (startRange != -1) && (length != -1);
                    associatedNonProcResponse = WebApiHelper.DataTableToJsonResponse(returnDataTable, isJsonArray, totalCount);
                }
                else
                {
                    bool isXmlArray = (startRange != -1) && (length != -1);
                    returnDataTable.TableName = "ArrayOfAssociatedNonProcFile";
                    associatedNonProcResponse = WebApiHelper.DataTableToXmlResponse(returnDataTable, "AssociatedNonProcFile", true, isXmlArray, totalCount);
                }


                return associatedNonProcResponse;
            }
        }
        #endregion

        #region Tags
        /// <summary>
        /// Get the list of tags that have been assigned to a particular model. If the model
        /// is not found, then a list is still returned, but with no tags present in it
        /// <para/>
        /// {The user must be signed in and also be able to access the parent folders to alter tags}
        /// </summary>
        [Route("{id}/Tags")]
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetModelTags(HttpRequestMessage request, string id)
        {
            HttpResponseMessage returnResponse = null;

            // this will screen only for logged in users.
            returnResponse = WebApiHelper.RedirectAnonymousUsers(User);

            if (returnResponse != null)
            {
                return returnResponse;
            }

            // ok, verify that the user can read from at least one of the parent folders
            string userId = User.Identity.GetUserId();

            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                string[] folderIdsUserCanReadFrom = FolderHelper.GetFolderIdsUserCanReadFrom(dbContext, userId);

                // see if current model based on id is in the list
                string readableFolderContentsId = dbContext.FolderContents.Where(a => a.ContentId == id).Select(a => a.FolderId).FirstOrDefault();

                if (!folderIdsUserCanReadFrom.Contains(readableFolderContentsId))
                {
                    // no, user cannot read from the parent folder, return 403 Forbidden
                    returnResponse = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    returnResponse.Content = new StringContent("Please log in with an account with sufficient privileges", Encoding.UTF8);

                    return returnResponse;
                }
            }

            // determine the output media type based on the request
            string appendModelIdHeader = "application/xml";

            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    appendModelIdHeader = "application/json";
                }
            }

            // now we are ready to get the corresponding tags.
            DataTable returnTable = TagHelper.GetTagsForModel(id);

            if (appendModelIdHeader.Contains("application/json"))
            {
                returnResponse = WebApiHelper.DataTableToJsonResponse(returnTable, false, returnTable.Rows.Count);
            }
            else
            {
                returnTable.TableName = "ArrayOfTag";
                returnResponse = WebApiHelper.DataTableToXmlResponse(returnTable, "Tag");
            }

            return returnResponse;
        }
        #endregion
        #endregion

        #region Post

        #region CollectionFolderStructure/Collections/Model Renderer recommendations
        // POST Models/{id}/RendererRecommendations
        /// <summary>
        /// A form-urlencoded content item should be embedded in the message body. This content item should include
        /// 2 parts:
        /// 
        /// 1) The first part of this content item may carry a "RemoveExisting" key whose value is convertible to a boolean.
        /// The existing renderer recommendations are always replaced by the following entries.
        /// 
        /// 2) The second part of this content item should specify the new renderer recommendations
        /// 
        /// Key must be ":Key" and Value must be convertible to a string via the ToString method
        /// 
        /// The following command line can be entered in order to correctly invoke this WebAPI function from WGET:
        /// wget[wget.exe path] --post-data="RemoveExisting=[True or False]&;:[lowerCaseKey]=[stringValue]" [baseUrl]Models/[id]/RendererRecommendations --http-user=[yourEmail] --http-password=[yourPassword] -O-
        /// 
        /// <para/>
        /// 
        /// User must be in Admin, SubAdmin, CadFileUploader or ContentPropertyEditor roles.
        /// </summary>
        [Route("{id}/RendererRecommendations")]
        [HttpPost]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage UpdateRendererRecommendations(string id, HttpRequestMessage request)
        {
            HttpResponseMessage returnResponse = null;

            // Check the user is in one of the required roles
            string[] requiredRoles = { "Admin", "SubAdmin", "CadFileUploader", "ContentPropertyEditor" };

            returnResponse = WebApiHelper.RedirectUnlessInAnyListedRole(User, requiredRoles);
            if (returnResponse != null)
            {
                return returnResponse;
            }

            returnResponse = WebApiHelper.RedirectNullContent(request);
            if (returnResponse != null)
            {
                return returnResponse;
            }

            MediaTypeHeaderValue contentHeader = request.Content.Headers.ContentType;
            string contentType = (contentHeader != null && contentHeader.MediaType != null) ? contentHeader.MediaType : "";

            NameValueCollection bodyContentFormDataNameValueCollection = null;

            // Try to parse it as FormUrlEncodedContent
            if (request.Content.IsFormData())
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            bool removeExistingRecs;

            string[] removeExistingRecsValues = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "RemoveExisting");
            string removeExistingRecsValue = removeExistingRecsValues.FirstOrDefault();

            bool.TryParse(removeExistingRecsValue, out removeExistingRecs);

            // parse the renderer recommendations
            List<KeyValuePair<string, string>> parsedRendererRecommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(bodyContentFormDataNameValueCollection);

            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                if (!User.IsInRole("LibraryUploader")) {
                    // delete the :Lib_Component from the parsed recommendations
                    parsedRendererRecommendations.RemoveAll(a => a.Key == ":Lib_Component");

                    // obtain the current :Lib_Component component, and if not empty, re-add it 
                    string libComponent = RendererRecommendationHelper.GetModelRendererRecommendationValues(dbContext, id, ":Lib_Component")
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(libComponent))
                    {
                        parsedRendererRecommendations.Add(new KeyValuePair<string, string>(":Lib_Component", libComponent));
                    }
                }

                int added = 0;
                int edited = 0;
                int deleted = 0;

                // update the renderer recommendation settings in the database
                RendererRecommendationHelper.UpdateModelRendererRecommendations(dbContext, id, parsedRendererRecommendations,
                    true, out added, out edited, out deleted);

                string descMessage = $"Set properties for model {id}. Added = {added}, Edited = {edited}, Deleted = {deleted}.";

                UsageLogHelper.AddUsageLogEntry("RendererRecommendations", "UpdateForModel", true, 2, User.Identity.GetUserId(), descMessage);
            }

            returnResponse = new HttpResponseMessage(HttpStatusCode.OK);
            returnResponse.Content = new StringContent("RendererRecommendations update successful", Encoding.UTF8);
            return returnResponse;

        }
        #endregion

        #region Renderer recommendations
        /// <summary>
        /// Edit a default Renderer Recommendation
        /// <para/>
        /// User must be associated with an admin role
        /// </summary>
        [Route("EditDefaultRendererRecommendation")]
        [HttpPost]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditDefaultRendererRecommendation(HttpRequestMessage request)
        {
            HttpResponseMessage returnResponse = null;

            // Check the user is Admin
            returnResponse = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (returnResponse != null)
            {
                return returnResponse;
            }

            returnResponse = WebApiHelper.RedirectNullContent(request);
            if (returnResponse != null)
            {
                return returnResponse;
            }

            MediaTypeHeaderValue contentHeader = request.Content.Headers.ContentType;
            string contentType = (contentHeader != null && contentHeader.MediaType != null) ? contentHeader.MediaType : "";

            NameValueCollection bodyContentFormDataNameValueCollection = null;

            // Try to parse it as FormUrlEncodedContent
            if (request.Content.IsFormData())
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }


            string Id = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "Id").FirstOrDefault();
            string name = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "Name").FirstOrDefault();
            string val = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "Value").FirstOrDefault();

            bool retValid = true;
            if (string.IsNullOrWhiteSpace(name))
            {
                retValid = false;
            }

            bool success = true;

            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                // old-school querying, search exact match
                var defaultRendererRecommendation = dbContext.DefaultRendererRecommendations
                    .Where(a => a.Id == Id)
                    .FirstOrDefault();

                if (defaultRendererRecommendation == null)
                {
                    success = false;
                }
                else
                {
                    defaultRendererRecommendation.Name = name;
                    defaultRendererRecommendation.Value = val;

                    //don't forget to save your changes
                    dbContext.SaveChanges();
                }
            }

            if (success)
            {
                UsageLogHelper.AddUsageLogEntry("DefaultRendererRecommendations", "Edit", true, 2, User.Identity.GetUserId(), $"Added setting: Name={name}, Value={val}");

                returnResponse = new HttpResponseMessage(HttpStatusCode.OK);
                returnResponse.Content = new StringContent("DefaultRendererRecommendations edit successful", Encoding.UTF8);
            }
            else if (!retValid)
            {
                returnResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                returnResponse.Content = new StringContent("Invalid input");
            }
            else
            {
                returnResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return returnResponse;
        }

        /// <summary>
        /// Add a default Renderer Recommendation
        /// <para/>
        /// User must be associated with an admin role
        /// </summary>
        [Route("DefaultRendererRecommendation")]
        [HttpPost]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage AddDefaultRendererRecommendation(HttpRequestMessage request)
        {
            HttpResponseMessage returnResponse = null;

            // Check the user is Admin
            returnResponse = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (returnResponse != null)
            {
                return returnResponse;
            }

            returnResponse = WebApiHelper.RedirectNullContent(request);
            if (returnResponse != null)
            {
                return returnResponse;
            }

            MediaTypeHeaderValue contentHeader = request.Content.Headers.ContentType;
            string contentType = (contentHeader != null && contentHeader.MediaType != null) ? contentHeader.MediaType : "";

            NameValueCollection bodyContentFormDataNameValueCollection = null;

            // Try to parse it as FormUrlEncodedContent
            if (request.Content.IsFormData())
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string name = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "Name").FirstOrDefault();
            string value = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "Value").FirstOrDefault();

            bool success = true;

            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                // old-school querying, search exact match
                var defaultRendererRecommendation = dbContext.DefaultRendererRecommendations
                    .Where(a => a.Name == name && a.Value == value)
                    .FirstOrDefault();

                if (defaultRendererRecommendation == null)
                {
                    defaultRendererRecommendation = new DefaultRendererRecommendation() { Id = Guid.NewGuid().ToString(), Name = name, Value = value };
                    dbContext.DefaultRendererRecommendations.Add(defaultRendererRecommendation);

                    //don't forget to save your changes
                    dbContext.SaveChanges();
                }
            }

            if (success)
            {
                UsageLogHelper.AddUsageLogEntry("DefaultRendererRecommendations", "Add", true, 2, User.Identity.GetUserId(), $"Added setting: Name={name}, Value={value}");

                returnResponse = new HttpResponseMessage(HttpStatusCode.OK);
                returnResponse.Content = new StringContent("DefaultRendererRecommendations add successful", Encoding.UTF8);
            }
            else
            {
                returnResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                returnResponse.Content = new StringContent("Invalid input");
            }

            return returnResponse;
        }

        /// <summary>
        /// Delete default Renderer Recommendations
        /// <para/>
        /// User must be associated with an admin role
        /// </summary>
        [Route("DeleteDefaultRendererRecommendation")]
        [HttpPost]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteDefaultRendererRecommendation(HttpRequestMessage request)
        {
            HttpResponseMessage returnResponse = null;

            // Check the user is Admin
            returnResponse = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (returnResponse != null)
            {
                return returnResponse;
            }

            returnResponse = WebApiHelper.RedirectNullContent(request);
            if (returnResponse != null)
            {
                return returnResponse;
            }

            MediaTypeHeaderValue contentHeader = request.Content.Headers.ContentType;
            string contentType = (contentHeader != null && contentHeader.MediaType != null) ? contentHeader.MediaType : "";

            NameValueCollection bodyContentFormDataNameValueCollection = null;

            // Try to parse it as FormUrlEncodedContent
            if (request.Content.IsFormData())
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                //read the form data
                bodyContentFormDataNameValueCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            string[] Ids = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "Id");
            string name = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "Name").FirstOrDefault();
            string value = WebApiHelper.GetValuesFromNvc(bodyContentFormDataNameValueCollection, "Value").FirstOrDefault();

            bool retValid = true;
            bool success = true;

            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                // old-school querying, search exact match
                var defaultRendererRecommendations = new List<DefaultRendererRecommendation>();

                foreach (var id in Ids)
                {
                    var defaultRendererRecommendation = dbContext.DefaultRendererRecommendations
                    .Where(a => a.Id == id)
                    .FirstOrDefault();
                    if (defaultRendererRecommendation != null)
                    {
                        defaultRendererRecommendations.Add(defaultRendererRecommendation);
                    }
                }
                dbContext.DefaultRendererRecommendations.RemoveRange(defaultRendererRecommendations);

                //don't forget to save your changes
                dbContext.SaveChanges();

                success = true;
            }

            if (success)
            {

                UsageLogHelper.AddUsageLogEntry("DefaultRendererRecommendations", "Delete", true, 2, User.Identity.GetUserId());

                returnResponse = new HttpResponseMessage(HttpStatusCode.OK);
                returnResponse.Content = new StringContent("DefaultRendererRecommendations delete successful", Encoding.UTF8);
            }
            else if (!retValid)
            {
                returnResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                returnResponse.Content = new StringContent("Invalid input");
            }
            else
            {
                returnResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return returnResponse;
        }
        #endregion
        #endregion
    }
}
