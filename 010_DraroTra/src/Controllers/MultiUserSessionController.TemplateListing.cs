using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Security.Principal;
using System.Net.Http.Headers;
using Microsoft.AspNet.Identity;
using System.Data.Entity;
using VelviNo.Models;
using DraroTra.Logic;
using DraroTra.Models;

using FlexLm;
using System.Web.UI;

// for JArray and JToken
using Newtonsoft.Json.Linq;
using NodaTime.Text;

namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {
        [HttpGet,
            Route("Templates"),
            Route("~/MultiUserSession/Templates"),
            EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetTemplateListing(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // The license check runs before any query parsing, so without the checklist feature
            // every request gets 501 with a plain-text reason, whatever its Accept header.
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string msg = "Checklists are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(msg, Encoding.UTF8);
                return response;
            }

            // Start by determining the format they want the info in (xml or json)
            var contentType = "application/xml"; // BY DEFAULT, use XML, it is supported by most datatables and more older apps

            // NOTE: The CLIENT MUST CORRECTLY POST HTTP HEADER "Accept: application/json" 
            //       and maybe formalize this better in 
            //        https://stackoverflow.com/questions/13220368/request-set-in-header-accept-text-json-is-not-working
            if (request.Headers.Accept != null)
            {
                // If they say they can handle JSON, send them JSON, otheriwse XML
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    // Any Accept entry of application/json switches to JSON, whatever its quality
                    // value or position. Otherwise the XML default stays.
                    contentType = "application/json";
                }
            }

            // Who was asking for this info?
            string userId = User.Identity.GetUserId();
            string username = User.Identity.GetUserName();

            // Determine if we are looking for paging/sorting information..  same uri but with added query dtSearch, etc
            // NOTE: dtSearch name is kind of magic given bootstrap table.. we only use it as a litmus test to see if
            //       we need to return data the bootstrap table way from inside our models or if we should retrun
            //       everything as one big pile of xml/json like we normally do
            int offset = -1;
            // -1 marks offset and limit as not supplied. Both must be set before the paged
            // bootstrap-table form of the response is used.
            int limit = -1;
            string sortName = "ModifiedDate";
            string sortOrder = "desc";
            string globalSearch = null;
            System.Collections.Generic.Dictionary<string, object> individualSearches = null;
            // defined above by defaults NOTE: We are supporting pageination by default
            // offset comes in as dtOffset
            // limit comes in as dtLimit
            // sort comes in as dtSortName
            // sortOrder comes in as dtSortOrder
            // search with global input as dtSearch
            // search with individual values as key value pairs e.g. dtColumnName=Value
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit,
                ref sortName, ref sortOrder, ref globalSearch, ref individualSearches);
            //
            // Set defaults
            if (String.IsNullOrWhiteSpace(sortName)) { sortName = "ModifiedDate"; }
            // The defaults are set again here because the parser may return blank values for these
            // fields.
            if (String.IsNullOrWhiteSpace(sortOrder)) { sortOrder = "desc"; }

            // Search for an explicit template type (e.g. client cache mgmt)
            var nvc = request.GetQueryNameValuePairs().ToArray();
            // The DataType key matches without regard to case, and only its first value is used.
            // If it is absent, dataType stays null.
            var dataTypeVals = nvc.Where(a => String.Compare(a.Key, "DataType", true) == 0)
                .Select(a => a.Value);
            string dataType = dataTypeVals.FirstOrDefault();
            VRData vrData = new VRData(Encoding.UTF8);
            int totalCount = 0;
            var table = vrData.GetTemplateFileListDataTable(offset, limit, sortName, sortOrder, globalSearch,
                individualSearches, dataType, ref totalCount);

            // Only return the SHA-1 string of the listing if requested
            // e.g. GET http://localhost:63185/api/MultiUserSessions/MultiUserSession/Templates?crc_only=true
            bool returnJustCrc = false;
            // Unlike DataType, crc_only must match in exact case. A missing or unparseable value
            // counts as false, so only a value bool.TryParse reads as true returns the hash.
            var crcOnlyVal = nvc.Where(a => a.Key == "crc_only").Select(a => a.Value).FirstOrDefault();
            if (crcOnlyVal == null) { crcOnlyVal = "false"; } // default to false if missing
            if (bool.TryParse(crcOnlyVal, out returnJustCrc) && returnJustCrc)
            {
                // The hash is built from the same filtered, sorted and paged table the full
                // listing would return, so a client can compare it against a listing it fetched
                // with the same query.
                response = WebApiHelper.DataTableToSha1StringResponse(table);
                return response;
            }

            //  Look for either Json or Xml to be in the output format that they desire
            if (contentType.Contains("application/json"))
            {
                // If only one of offset or limit was given, the response is the plain full form,
                // not the paged one.
                bool bootstrapTableBackEnd = offset != -1 && limit != -1;
                response = WebApiHelper.DataTableToJsonResponse(table, bootstrapTableBackEnd, totalCount, true);
            }
            else
            {
                bool bootstrapTableBackEnd = offset != -1 && limit != -1;
                response = WebApiHelper.DataTableToXmlResponse(table, "TemplateFile", true, bootstrapTableBackEnd, totalCount);
            }
            return response;
        }


        [HttpHead, HttpGet,
            Route("Templates/{templateId}"),
            Route("~/MultiUserSession/Templates/{templateId}"),
            EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnTemplateFile(HttpRequestMessage request, string templateId)
        {
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                var res = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string msg = "Checklists are not supported due to missing FlexLm license feature on server.";
                res.Content = new StringContent(msg, Encoding.UTF8);
                return res;
            }

            // GUID ToString gives the lowercase hyphenated form, so ids that differ only in case
            // or braces reach the same record.
            Guid shortGuid;
            bool ok = System.Guid.TryParse(templateId, out shortGuid);
            if (!ok)
            {
                Logic.UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(),
                    templateId, null, "Id is not a valid GUID");
                // A malformed id gets 404, the same as an unknown one. The failure log records the
                // raw id, before it is normalized.
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // Format GUIDs in a known consistent way to avoid possible case problems 
            templateId = shortGuid.ToString();

            // We will need these for querying info in the DB after
            string userId = User.Identity.GetUserId();

            // Build up the directory the template files are stored in
            string savePath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData");
            string templatesDir = Path.Combine(savePath, "Templates");
            if (!Directory.Exists(templatesDir))
            {
                // This makes sure the templates directory exists even before any template has been
                // stored.
                Directory.CreateDirectory(templatesDir);
            }

            // Find the template file in our database
            var vrData = new VRData(Encoding.UTF8);

            FileInfo fileInfo = null;
            // The context is disposed right after the lookup. FileInfo only holds a path, so it
            // stays usable afterwards.
            using (var applicationContext = new EFContext.Application.ApplicationDbContext())
            {
                fileInfo = vrData.GetTemplateFile(applicationContext, templateId);
            }
            // Did we find it?
            if (fileInfo == null || !fileInfo.Exists)
            {
                // A missing database record and a record whose file is gone from disk both give
                // 404.
                var retdata = new HttpResponseMessage(HttpStatusCode.NotFound);
                Logic.UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(),
                    templateId, fileInfo != null ? fileInfo.Name : null, "File not found");
                return retdata;
            }

            // If this user isn't logged in, return anonymous access 403 denied, sorry
            if (User.Identity.IsAuthenticated == false)
            {
                // Authentication is checked only after the lookup, so anonymous callers get 404
                // for unknown ids and 403 for existing ones.
                var dataResponse = new HttpResponseMessage(HttpStatusCode.Forbidden)
                {
                    Content = new StringContent("Please log in with an account with sufficient privileges",
                        System.Text.Encoding.UTF8)
                };
                return dataResponse;
            }
            else
            {
                //  Also return this file as an HttpResponseMessage variant
                string attachmentFileName = null;
                // Private marks the response as cacheable only by the requesting client, not by
                // shared caches.
                var cacheControlHeader = new CacheControlHeaderValue { Private = true };
                var mimeType = new MediaTypeHeaderValue("application/octet-stream");
                var moreMetaData = new Dictionary<string, string>();
                var fileHttpResponse = WebApiHelper.ReturnFileAsHttpResponse(Request, fileInfo, attachmentFileName, cacheControlHeader, mimeType, moreMetaData);
                if (fileHttpResponse.IsSuccessStatusCode)
                {
                    // Only a successful file response is logged as an access.
                    Logic.UsageLogHelper.RecordModelAccessEvent(User.Identity.GetUserId(), templateId, fileInfo.Name);
                }
                return fileHttpResponse;
            }
        }
    }
}
