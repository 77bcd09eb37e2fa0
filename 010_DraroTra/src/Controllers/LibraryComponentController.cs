/*
 * Lists library-component models and their category names as JSON or XML for Bootstrap-table style
 * clients. The response format is chosen the same way in both list handlers: JSON when any Accept
 * entry has the media type application/json, XML otherwise. Admin and SubAdmin users get the admin
 * data queries and may widen the category list to orphaned content or other users' content. The
 * per-category models route rebuilds the request with a LibComp query value and calls the main
 * list handler directly, so filtering by category and paging share one code path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security.Jwt;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using DraroTra.Logic;


namespace DraroTra.Controllers
{
    [RoutePrefix("LibraryComponents")]
    public class LibraryComponentController : ApiController
    {
        [HttpGet]
        [Route("")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnVrFileList(HttpRequestMessage request)
        {
            string respType = "application/xml";
            if (request.Headers.Accept != null)
            {
                // Only MediaType is compared, so "application/json; charset=utf-8" still selects
                // JSON.
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    respType = "application/json";
                }
            }

            String uid = this.User.Identity.GetUserId();
            string userName = this.User.Identity.GetUserName();
            bool isAdmin = this.User.IsInRole("Admin") || this.User.IsInRole("SubAdmin");

            // -1 acts as the "no paging" marker for skip and limit; it decides later whether page
            // info is added to the response.
            int skip = -1;
            int limit = -1;
            string sortOrder = "ModifiedDate";
            string order = "desc";
            string searchFilter = null;
            Dictionary<string, object> offlineFilters = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref skip, ref limit, ref sortOrder, ref order, ref searchFilter, ref offlineFilters);
            // The query parser may clear these values, so the defaults are restored afterwards.
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(order))
            {
                order = "desc";
            }
            KeyValuePair<string, string>[] queryValues = request.GetQueryNameValuePairs().ToArray();

            //include images option
            bool includeImages = true; // default
            // The key match ignores case, and only a value equal to "false" in any case turns
            // images off; a missing or other value keeps them on.
            string imagesValue = queryValues.Where(a => string.Compare(a.Key, "images", true) == 0).Select(a => a.Value).FirstOrDefault();
            if (imagesValue != null && imagesValue.ToLower() == "false")
            {
                includeImages = false;
            }

            //LibComp
            string libCompValue = queryValues.Where(a => string.Compare(a.Key, "LibComp", true) == 0).Select(a => a.Value).FirstOrDefault();
            // libCompValue is null when no LibComp key is present and is passed to the data query
            // as is; the category route below supplies it.
            VRData vrData = new VRData(Encoding.UTF8);
            int totalRecords = 0;
            System.Data.DataTable vrFilesTable = null;
            if (isAdmin)
            {
                vrFilesTable = vrData.GetVrDataLibCompFileListDataTable2Admin(uid, true, skip, limit, sortOrder, order, searchFilter, libCompValue, ref totalRecords);
            }
            else
            {
                vrFilesTable = vrData.GetVrDataLibCompFileListDataTable2(uid, true, skip, limit, sortOrder, order, searchFilter, libCompValue, ref totalRecords);
            }

            // JSON responses never carry images, whatever the images parameter says.
            if (respType.Contains("application/json"))
            {
                includeImages = false;
            }
            if (includeImages)
            {
                //Add the images as preview data
                foreach (DataRow row in vrFilesTable.Rows)
                {
                    // Each row's Image column gets the base64 thumbnail for its Id; AcceptChanges
                    // then marks the row unchanged.
                    string dataId = row["Id"].ToString();
                    string base64 = vrData.GetModelThumbnailAsString64(dataId);
                    row["Image"] = base64;
                    row.AcceptChanges();
                }
            }

            //Return the datatable - crc version?
            string crcString = queryValues.Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
            // Unlike the other keys, "crc_only" is matched case-sensitively. A missing or
            // unparseable value counts as false. When it is true, a SHA-1 string response replaces
            // the table in either format, after any images have been added.
            bool crcOnly = false;
            if (crcString == null)
            {
                crcString = "false";
            }

            if (bool.TryParse(crcString, out crcOnly) && crcOnly)
            {
                return WebApiHelper.DataTableToSha1StringResponse(vrFilesTable);
            }
            if (respType.Contains("application/json"))
            {
                // Page info is included only when both skip and limit were supplied; with one of
                // them alone it is left out.
                bool includePageInfo = skip != -1 && limit != -1;
                return WebApiHelper.DataTableToJsonResponse(vrFilesTable, includePageInfo, totalRecords, true);
            }
            else
            {
                bool includePageInfo = skip != -1 && limit != -1;
                return WebApiHelper.DataTableToXmlResponse(vrFilesTable, "CADFile", true, includePageInfo, totalRecords);
            }
        }

        [HttpGet]
        [Route("Categories")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnLibCompNames(HttpRequestMessage request)
        {
            string respType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    respType = "application/json";
                }
            }

            string uid = this.User.Identity.GetUserId();
            string userName = this.User.Identity.GetUserName();
            bool isAdmin = this.User.IsInRole("Admin") || this.User.IsInRole("SubAdmin");

            KeyValuePair<string, string>[] queryValues = request.GetQueryNameValuePairs().ToArray();
            bool hideCommon = false;
            // Each flag is false when its key is missing or its value does not parse as a boolean.
            bool.TryParse(queryValues.Where(a => string.Compare(a.Key, "HideCommon", true) == 0).Select(a => a.Value).FirstOrDefault(), out hideCommon);
            bool contentCounts = false;
            bool.TryParse(queryValues.Where(a => string.Compare(a.Key, "contentCounts", true) == 0).Select(a => a.Value).FirstOrDefault(), out contentCounts);
            bool includeOrphaned = false;
            bool.TryParse(queryValues.Where(a => string.Compare(a.Key, "IncludeOrphaned", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeOrphaned);
            bool includeAllUsers = false;
            bool.TryParse(queryValues.Where(a => string.Compare(a.Key, "IncludeAllUsers", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeAllUsers);

            DataTable dataTable = new DataTable("ArrayOfLibraryComponentCategory");
            dataTable.Columns.Add("Name", typeof(string));
            if(contentCounts)
            {
                // The ContentCounts column exists only when counts are requested, so later writes
                // to it are guarded by the same flag.
                dataTable.Columns.Add("ContentCounts", typeof(Dictionary<string, int>));
            }

            HashSet<string> libComponents = new HashSet<string>();

            // Non-admins are always limited to their own, non-orphaned content, whatever they
            // send.
            if (!isAdmin)
            {
                includeAllUsers = false;
            }
            if (!isAdmin)
            {
                includeOrphaned = false;
            }
            // The database context is disposed once the names or counts have been read; the
            // choices file below needs no database.
            using (EFContext.Application.ApplicationDbContext dc = new EFContext.Application.ApplicationDbContext())
            {
                if (contentCounts)
                {
                    //Return names with counts
                    Dictionary<string, int> libComponentCounts = PredefinedProperties.GetLibraryComponentsFromModelsWithCounts(dc, uid, hideCommon, includeAllUsers, includeOrphaned);
                    foreach (string key in libComponentCounts.Keys)
                    {
                        DataRow dr = dataTable.Rows.Add();
                        dr["Name"] = key;
                        // Each count is wrapped as {"Model": n}; for example 3 models in "Valves"
                        // gives Name "Valves" with ContentCounts {"Model": 3}.
                        dr["ContentCounts"] = new Dictionary<string, int>() { { "Model", libComponentCounts[key] } };
                    }
                }
                else
                {
                    List<string> libComponentNames = PredefinedProperties.GetLibraryComponentsFromModels(dc, uid, hideCommon, includeAllUsers, includeOrphaned).ToList();
                    foreach (string toolDescription in libComponentNames)
                    {
                        dataTable.Rows.Add()["Name"] = toolDescription;
                    }
                }
            }

            //Add the choices file items that are not already included
            string[] libraryComponents = UserUploadHelper.ReadChoicesFile("LibraryComponent");
            // Choices-file names not already present are appended, with a count of 0 when counts
            // are on. The name match is exact and case-sensitive, and a repeated name in the file
            // is added only once because the second occurrence finds the row added by the first.
            foreach (string libComp in libraryComponents)
            {
                DataRow matchingRow = dataTable.Rows.Cast<DataRow>().Where(a => (a["Name"] as string) == libComp).FirstOrDefault();
                if (matchingRow == null)
                {
                    matchingRow = dataTable.Rows.Add();
                    matchingRow["Name"] = libComp;
                    if (contentCounts)
                    {
                        matchingRow["ContentCounts"] = new Dictionary<string, int>() { { "Model", 0 } };
                    }
                }
            }

            // The count is taken after the merge, so it includes the choices-file entries.
            int resultsCount = dataTable.Rows.Count;
            if (respType.Contains("application/json"))
            {
                return WebApiHelper.DataTableToJsonResponse(dataTable, false, resultsCount, true);
            }
            else
            {
                return WebApiHelper.DataTableToXmlResponse(dataTable, "LibraryComponentCategory", true, false, resultsCount);
            }
        }

        [HttpGet]
        [Route("Categories/{name}/models")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnVrFileList(HttpRequestMessage request, string name)
        {
            HttpRequestMessage modRequest = new HttpRequestMessage();
            modRequest.Method = request.Method;
            // Removes the category segment from the path and adds the category as LibComp, e.g.
            // ".../LibraryComponents/categories/Valves/models?images=false" becomes
            // ".../LibraryComponents/?LibComp=Valves&images=false".
            string redundantPart = $"categories/{name}/models";
            string basePartUrl = request.RequestUri.GetLeftPart(UriPartial.Path).Replace(redundantPart, "") + "?LibComp=" + HttpUtility.UrlEncode(name);
            if(!string.IsNullOrWhiteSpace(request.RequestUri.Query))
            {
                // Substring(1) drops the leading "?" so the original query joins after LibComp
                // with "&".
                basePartUrl = basePartUrl + "&" + request.RequestUri.Query.Substring(1);
            }
            modRequest.RequestUri = new Uri(basePartUrl);
            // The new request copies method, URI, content and the Accept header; other original
            // headers are not carried over.
            foreach (var accept in request.Headers.Accept)
            {
                modRequest.Headers.Accept.Add(accept);
            }
            modRequest.Content = request.Content;
            // The first handler is called in-process rather than over HTTP, so this.User stays the
            // current request's user and paging, sorting and crc_only from the original query
            // still apply.
            return ReturnVrFileList(modRequest);
        }
        
    }
}
