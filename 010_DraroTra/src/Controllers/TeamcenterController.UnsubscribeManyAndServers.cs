/*
 * The partial controller serves three Teamcenter endpoints. POST Unsubscribe deletes node
 * subscriptions by id, together with their file processing settings, file changes and weekly
 * schedule rows. GET Servers returns a searched, sorted and paged server listing as JSON or XML.
 * POST Servers stores a new server definition. Each endpoint first answers 404 when
 * Global.TeamcenterApiAvailable is false, and request bodies are read through WebApiHelper into a
 * NameValueCollection whose values are fetched by key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using System.Web.Util;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Application;
using DraroTra.EFModels.Teamcenter;
using DraroTra.EFModels.ScheduledReprocessing;
using DraroTra.Logic;
using CsvHelper;
using System.Data.Entity;

namespace DraroTra.Controllers
{
    public partial class TeamcenterController : ApiController
    {
        #region Api controller endpoint methods

        /// <summary>
        /// Deletes each subscription named under the "Id" key. It answers 200 with "Deleted N
        /// subscription(s)" when at least one was removed, and 404 with no body otherwise,
        /// including when every id is unknown or refused.
        /// </summary>
        [HttpPost]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("Unsubscribe")]
        public HttpResponseMessage UnsubscribeMany(HttpRequestMessage request)
        {
            if (!Global.TeamcenterApiAvailable)
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            HttpResponseMessage result = null;
            // This caller id is compared with each subscription's AddedBy, so that users without
            // an admin role can remove only their own subscriptions.
            string currentUserId = User.Identity.GetUserId();

            // Anonymous callers, and then requests with no content, get the helper's response
            // before any body is parsed.
            HttpResponseMessage redirResp = WebApiHelper.RedirectAnonymousUsers(User);
            if (redirResp != null)
                return redirResp;

            redirResp = WebApiHelper.RedirectNullContent(request);
            if (redirResp != null)
                return redirResp;

            var contentType = request.Content.Headers.ContentType;
            // A missing Content-Type gives an empty media type, so only form-encoded bodies or
            // bodies typed exactly "application/json" are parsed here.
            string mediaType = contentType?.MediaType != null ? contentType.MediaType : "";

            NameValueCollection formDataNvc = null;
            if (request.Content.IsFormData())
            {
                //in this case the client (postman) is set to use url encoded
                formDataNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                formDataNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Several subscriptions can be removed in one call by repeating the Id key; each id is
            // looked up and handled on its own.
            string[] subscriptionIds = WebApiHelper.GetValuesFromNvc(formDataNvc, "Id");
            int deleteCount = 0;
            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                foreach (var id in subscriptionIds)
                {
                    // An unknown id leaves subscription null, which skips all deletion steps and
                    // leaves deleteCount unchanged.
                    var subscription = ctx.TeamcenterNodeSubscriptions.Where(a => a.Id == id).FirstOrDefault();
                    bool allowDelete = true;
                    // Callers in neither Admin nor SubAdmin may delete only rows they added, and
                    // refused ids are skipped without an error. For example, posting one own id
                    // and one id added by another user gives "Deleted 1 subscription(s)".
                    if (User.IsInRole("Admin") == false && User.IsInRole("SubAdmin") == false && subscription != null && subscription.AddedBy != currentUserId)
                    {
                        allowDelete = false;
                    }
                    if (allowDelete && subscription != null) 
                    {
                        deleteCount++;
                        // The subscription is saved as removed before its dependent rows are
                        // touched, and every later table gets its own SaveChanges, so each step
                        // commits separately.
                        ctx.TeamcenterNodeSubscriptions.Remove(subscription);
                        ctx.SaveChanges();

                        // The list starts empty and only takes rows when the query finds some, so
                        // RemoveRange gets an empty list when the subscription has no settings.
                        var fileSettMatch1 = new List<TeamcenterNodeSubscriptionFileProcessingSettings>();
                        var fileSettMatch2 = ctx.TeamcenterNodeSubscriptionFileProcessingSettings.Where(a => a.SubscriptionId == id).ToArray();
                        if (fileSettMatch2 != null && fileSettMatch2.Length > 0)
                        {
                            fileSettMatch1.AddRange(fileSettMatch2);
                        }
                        ctx.TeamcenterNodeSubscriptionFileProcessingSettings.RemoveRange(fileSettMatch1);
                        ctx.SaveChanges();

                        var fileMatch1 = new List<TeamcenterNodeSubscriptionFileChange>();
                        var fileMatch2 = ctx.TeamcenterNodeSubscriptionFileChanges.Where(a => a.SubscriptionId == id).ToArray();
                        if (fileMatch2 != null && fileMatch2.Length > 0)
                        {
                            fileMatch1.AddRange(fileMatch2);
                        }
                        ctx.TeamcenterNodeSubscriptionFileChanges.RemoveRange(fileMatch1);
                        ctx.SaveChanges();

                        var schedMatch1 = new List<WeeklyScheduleTime>();
                        // Weekly schedule rows belong to a subscription through ScheduleId, which
                        // holds the subscription id.
                        var schedMatch2 = ctx.WeeklyScheduledTimes.Where(a => a.ScheduleId == id).ToArray();
                        if (schedMatch2 != null && schedMatch2.Length > 0)
                        {
                            schedMatch1.AddRange(schedMatch2);
                        }
                        ctx.WeeklyScheduledTimes.RemoveRange(schedMatch1);
                        ctx.SaveChanges();                
                    }
                }
            }
            var sb = new StringBuilder();
            sb.AppendFormat("Deleted {0} subscription(s)", deleteCount);
            if (deleteCount > 0)
            {
                result = new HttpResponseMessage(HttpStatusCode.OK);
                result.Content = new StringContent(sb.ToString(), Encoding.UTF8);
            }
            else
            {
                result = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            return result;
        }

        /// <summary>
        /// Lists Teamcenter servers for callers who are not blocklisted and who have a Teamcenter
        /// user id on record, with optional search, sort and paging from the query string.
        /// </summary>
        [HttpGet]
        [Route("Servers")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetListOfTcServers(HttpRequestMessage request)
        {
            HttpResponseMessage result = null;
            if (!Global.TeamcenterApiAvailable)
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            // XML is the default. Any Accept entry of exactly application/json switches the reply
            // to JSON.
            string mediaType = "application/xml";
            if (base.Request.Headers.Accept != null &&
                base.Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                mediaType = "application/json";

            // A value of -1 means not given. Paging applies only when both offset and limit were
            // supplied.
            int offset = -1;
            int limit = -1;
            string sortField = "Name";
            string sortDir = "desc";
            string search = null;
            Dictionary<string, object> filterArr = null;
            // Paging, sort and search values are parsed and defaulted; the table is searched,
            // sorted and sliced below.
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sortField, ref sortDir, ref search, ref filterArr);
            // Blank sort values returned by the parser fall back to Name, descending.
            if (string.IsNullOrWhiteSpace(sortField))
                sortField = "Name";
            if (string.IsNullOrWhiteSpace(sortDir))
                sortDir = "desc";
            // This is true only when a "rootnodes" key, in any letter case, parses as true. A
            // missing key, "false" or an unparsable value such as "yes" leaves FirstOrDefault
            // returning false.
            bool rootNodesOnly = request.GetQueryNameValuePairs().ToArray().Where(a => string.Compare(a.Key, "rootnodes", true) == 0)
                .Select(a =>
                {
                    bool ok = false;
                    return Boolean.TryParse(a.Value, out ok) && ok ? true : false;
                }).Where(a => a).FirstOrDefault();
            string userId = User.Identity.GetUserId();
            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                // A blocklisted user gets 403 before the CDSID check is reached. A user with no
                // TcUserId mapping also gets 403, with a different message.
                bool userAllowed = !ctx.TeamcenterUserBlocklist.Where(a => a.UserId == userId).Any();
                string cdsid = ctx.TeamcenterUserIds.Where(a => a.UserId == userId).Select(a => a.TcUserId).FirstOrDefault();
                if (userAllowed == false)
                {
                    result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    result.Content = new StringContent("Current user lacks access", System.Text.Encoding.UTF8);
                    return result;
                }
                else
                {
                    if (cdsid == null)
                    {
                        result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                        result.Content = new StringContent("No CDSID found for current user", System.Text.Encoding.UTF8);
                        return result;
                    }
                    else
                    {
                        DataTable dt = TeamcenterHelper.GetTeamcenterServerListings(rootNodesOnly);
                        // The search keeps the rows with a value that contains it, in any letter
                        // case; the sort is applied when it names a column of plain values.
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // Only string cells are searched. Rows to drop are first copied into a
                            // list and then removed, so the Rows collection is not changed while
                            // it is being enumerated. For example, search "dev" keeps a row whose
                            // name is "DevServer".
                            foreach (var row in dt.Rows.Cast<DataRow>().Where(r => !r.ItemArray.OfType<string>().Any(v => v.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).ToList())
                                dt.Rows.Remove(row);
                        }
                        // ToTable builds a new table in view order, so the paging below cuts by
                        // sorted position. Because StartsWith here is case-sensitive, "desc" gives
                        // DESC, while "DESC" or any other value gives ASC.
                        if (dt.Columns.Contains(sortField) && dt.Columns[sortField].DataType != typeof(DataTable))
                        {
                            dt.DefaultView.Sort = sortField + (sortDir.StartsWith("desc") ? " DESC" : " ASC");
                            dt = dt.DefaultView.ToTable();
                        }
                        // The total is the searched row count. With offset=10&limit=5 the total is
                        // still every such row, and only the rows of that page are returned.
                        int totalResultCount = dt.Rows.Count;
                        if (offset != -1 && limit != -1)
                        {
                            // Rows whose index falls outside offset up to offset+limit are
                            // removed. With 12 rows, offset 10 and limit 5 keep only indexes 10
                            // and 11.
                            foreach (var row in dt.Rows.Cast<DataRow>().Where((r, i) => i < offset || i >= offset + limit).ToList())
                                dt.Rows.Remove(row);
                        }
                        if (mediaType.Contains("application/json"))
                        {
                            bool isOffsetLimitRequest = offset != -1 && limit != -1;
                            // The JSON helper receives the pre-paging total and the paging flag
                            // alongside the page rows.
                            result = WebApiHelper.DataTableToJsonResponse(dt, isOffsetLimitRequest, totalResultCount, true);
                        }
                        else
                        {
                            bool isOffsetLimitRequest = offset != -1 && limit != -1;
                            // In XML, each row is written as a "Server" element.
                            result = WebApiHelper.DataTableToXmlResponse(dt, "Server", false, isOffsetLimitRequest, totalResultCount);
                        }
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a server definition. The caller must be in Admin or TeamcenterAdmin, must not be
        /// blocklisted, and must have a Teamcenter user id on record.
        /// </summary>
        [HttpPost]
        [Route("Servers")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage AddTcServer(HttpRequestMessage request)
        {
            if (!Global.TeamcenterApiAvailable)
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            // Any response produced by the role helper is replaced with a plain 403.
            if (WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "TeamcenterAdmin" }) != null)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden);
            };

            string mediaType = "application/xml";
            if (base.Request.Headers.Accept != null &&
                base.Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                mediaType = "application/json";

            string userId = User.Identity.GetUserId();
            // The access checks use their own context, which is closed before the body is parsed
            // and a second context is opened for the insert.
            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                bool userAllowed = !ctx.TeamcenterUserBlocklist.Where(a => a.UserId == userId).Any();
                string cdsid = ctx.TeamcenterUserIds.Where(a => a.UserId == userId).Select(a => a.TcUserId).FirstOrDefault();
                if (userAllowed == false)
                {
                    var result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    result.Content = new StringContent("Current user lacks access", System.Text.Encoding.UTF8);
                    return result;
                }
                else
                {
                    if (cdsid == null)
                    {
                        var result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                        result.Content = new StringContent("No CDSID found for current user", System.Text.Encoding.UTF8);
                        return result;
                    }
                }
            }
            var contentType = request.Content.Headers.ContentType;
            string mediaType2 = contentType?.MediaType != null ? contentType.MediaType : "";

            NameValueCollection formDataNvc = null;
            // Three body encodings are accepted: url-encoded form, multipart form-data, and JSON
            // typed exactly "application/json".
            if (request.Content.IsFormData())
            {
                //in this case the client (postman) is set to use url encoded
                formDataNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                //in this case the client (postman) is set to use form-data
                formDataNvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mediaType2 == "application/json")
            {
                //in this case the client (postman) is set to use raw with JSON
                formDataNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Only the first value of each key is used. Description and FscUrl may stay null.
            string name = WebApiHelper.GetValuesFromNvc(formDataNvc, "Name").FirstOrDefault();
            string description = WebApiHelper.GetValuesFromNvc(formDataNvc, "Description").FirstOrDefault();
            string siteUrl = WebApiHelper.GetValuesFromNvc(formDataNvc, "SiteUrl").FirstOrDefault();
            bool useFsc = false;
            // A missing or unparsable UseFsc leaves useFsc false, since a failed TryParse sets its
            // output to false.
            Boolean.TryParse(WebApiHelper.GetValuesFromNvc(formDataNvc, "UseFsc").FirstOrDefault(), out useFsc);
            string fscUrl = WebApiHelper.GetValuesFromNvc(formDataNvc, "FscUrl").FirstOrDefault();
            // Name is checked before SiteUrl, so a body lacking both gets only the "Name is
            // required" message.
            if (string.IsNullOrEmpty(name))
            {
                HttpResponseMessage error = new HttpResponseMessage(HttpStatusCode.BadRequest);
                error.Content = new StringContent("Name is required", Encoding.UTF8);
                return error;
            }
            if (string.IsNullOrEmpty(siteUrl))
            {
                HttpResponseMessage error = new HttpResponseMessage(HttpStatusCode.BadRequest);
                error.Content = new StringContent("SiteUrl is required", Encoding.UTF8);
                return error;
            }

            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                // The Site URL clash check runs first and ignores letter case. A request that
                // clashes on both Site URL and name therefore gets the Site URL message.
                var existingRec = ctx.TeamcenterServerDefinitions.Where(a => string.Compare(a.SiteUrl, siteUrl, true) == 0).FirstOrDefault();
                if (existingRec != null)
                {
                    HttpResponseMessage error = new HttpResponseMessage(HttpStatusCode.Conflict);
                    error.Content = new StringContent("An existing Teamcenter server definition has this same Site URL, please choose another.", Encoding.UTF8);
                    return error;
                }
                if (ctx.TeamcenterServerDefinitions.Where(a => string.Compare(a.Name, name) == 0).Any())
                {
                    HttpResponseMessage error = new HttpResponseMessage(HttpStatusCode.Conflict);
                    error.Content = new StringContent("An existing Teamcenter server definition has this same name, please choose another.", Encoding.UTF8);
                    return error;
                }
                // Each definition gets a new GUID string as its Id.
                TeamcenterServerDefinition teamcenterServerDef = new TeamcenterServerDefinition
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = name,
                    Description = description,
                    SiteUrl = siteUrl,
                    UseFsc = useFsc,
                    FscUrl = fscUrl,
                };

                ctx.TeamcenterServerDefinitions.Add(teamcenterServerDef);
                ctx.SaveChanges();
            }

            // Success is a bare 200, and the new definition's Id is not sent back.
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        #endregion
    }
}
