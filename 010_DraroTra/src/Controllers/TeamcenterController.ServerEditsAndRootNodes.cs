/*
 * Web API actions that let administrators edit and delete Teamcenter server definitions, and let
 * users list the root nodes defined for a server. Each action first answers 404 when
 * Global.TeamcenterApiAvailable is false. The edit and delete actions then require the Admin or
 * TeamcenterAdmin role. Every action then looks up the caller's blocklist entry and mapped
 * Teamcenter user id in a short-lived context before doing its work. Edit and bulk delete read
 * their input from a form, multipart or JSON body flattened into one NameValueCollection. The
 * root-node listing fetches a DataTable from TeamcenterHelper, then searches, sorts and pages it
 * in memory before serialising it as JSON or XML.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.Teamcenter;
using DraroTra.Logic;

namespace DraroTra.Controllers
{

    public partial class TeamcenterController : ApiController
    {

        [HttpPut]
        [Route("Servers/{tcServerId}")]
        [System.Web.Http.Cors.EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage EditTcServer(HttpRequestMessage request, string tcServerId)
        {
            // Answering 404 rather than 403 makes the whole endpoint look absent when the
            // Teamcenter API is switched off.
            if (!Global.TeamcenterApiAvailable) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.NotFound); }
            // check current user has access to this resource
            var redirectParams = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, new string[] { "Admin", "TeamcenterAdmin" });
            // A non-null result from the role helper means the caller holds neither listed role,
            // so the action stops here.
            if (redirectParams != null) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden); }

            if (this.Request.Headers.Accept != null) { if (this.Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) { } }

            var myUserId = this.User.Identity.GetUserId();

            // Both lookups share one context that is disposed before the body is parsed. A later
            // context does the edit, so no tracked entities carry over from these checks.
            var myUserIsBlocked = false;
            string currentUserCdsid = null;
            using (var _context = new ApplicationDbContext())
            {
                myUserIsBlocked = (_context.TeamcenterUserBlocklist.Where(a => a.UserId == myUserId).Any());
                currentUserCdsid = _context.TeamcenterUserIds.Where(a => a.UserId == myUserId).Select(a => a.TcUserId).FirstOrDefault();
            }
            if (myUserIsBlocked == true) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("Current user lacks access", Encoding.UTF8) }; }
            // A caller with no row in TeamcenterUserIds is refused even when they hold an admin
            // role, so every edit needs a mapped Teamcenter user id.
            if (currentUserCdsid == null) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("No CDSID found for current user", Encoding.UTF8) }; }

            // parse POST body
            var mediaType = (request.Content.Headers.ContentType == null ? "" : request.Content.Headers.ContentType.MediaType); // mimeType sent in POST body
            // The content-type checks run in order: URL-encoded form, then multipart, then JSON.
            // If none match, postBody stays null and is passed to GetValuesFromNvc as is.
            NameValueCollection postBody = null; // to hold name-value pairs of POST body, regardless of type (E.g., Multipart or JSON)
            if (request.Content.IsFormData()) { postBody = WebApiHelper.ParseHttpContentAsFormData(request.Content); }
            else if (request.Content.IsMimeMultipartContent()) { postBody = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content); }
            else if (mediaType == "application/json") { postBody = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content); }

            // Only the first value of each field is used when a field is repeated.
            var newName = WebApiHelper.GetValuesFromNvc(postBody, "Name").FirstOrDefault();
            var newDescription = WebApiHelper.GetValuesFromNvc(postBody, "Description").FirstOrDefault();
            var newSiteUrl = WebApiHelper.GetValuesFromNvc(postBody, "SiteUrl").FirstOrDefault();
            // bool.TryParse accepts "true" or "false" in any letter case. Anything else, such as
            // "yes" or a missing field, leaves newUseFsc false, so omitting UseFsc turns FSC off.
            var newUseFsc = false; bool.TryParse(WebApiHelper.GetValuesFromNvc(postBody, "UseFsc").FirstOrDefault(), out newUseFsc);
            var newFscUrl = WebApiHelper.GetValuesFromNvc(postBody, "FscUrl").FirstOrDefault();

            // Only Name and SiteUrl are required. Description and FscUrl are written back as
            // received, so leaving them out can clear the stored values.
            if (string.IsNullOrEmpty(newName)) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("Name is required", Encoding.UTF8) }; }
            if (string.IsNullOrEmpty(newSiteUrl)) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("SiteUrl is required", Encoding.UTF8) }; }

            // make the changes
            bool somethingChanged = false;
            using (var _context = new ApplicationDbContext())
            {
                // Find the TcServerDefinition to edit
                var tsd = _context.TeamcenterServerDefinitions.Where(a => a.Id == tcServerId).FirstOrDefault();
                // The lookup here uses exact Id equality, while both delete actions match the Id
                // ignoring case.
                if (tsd == null) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("Site definition not found", Encoding.UTF8) }; }
                if (_context.TeamcenterServerDefinitions.Where(a=>a.Id!=tsd.Id && string.Compare(a.SiteUrl, newSiteUrl, true)==0).Any()) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("An existing Teamcenter server definition has this same Site URL, please choose another.", Encoding.UTF8) }; }
                // Unlike the URL check, names are compared with case-sensitive string comparison,
                // so "Plant" and "plant" count as different here.
                if (_context.TeamcenterServerDefinitions.Where(a=>a.Id!=tsd.Id && string.Compare(a.Name, newName,false)==0).Any()) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("An existing Teamcenter server definition has this same name, please choose another.", Encoding.UTF8) }; }

                // Each field is copied only when it differs. somethingChanged records whether any
                // copy happened.
                if (tsd.Name != newName) { tsd.Name = newName; somethingChanged = true; }
                if (tsd.Description != newDescription) { tsd.Description = newDescription; somethingChanged = true; }
                if (tsd.SiteUrl != newSiteUrl) { tsd.SiteUrl = newSiteUrl; somethingChanged = true; }
                if (tsd.UseFsc != newUseFsc) { tsd.UseFsc = newUseFsc; somethingChanged = true; }
                if (tsd.FscUrl != newFscUrl) { tsd.FscUrl = newFscUrl; somethingChanged = true; }

                // When every submitted value matches the stored one, no save is made and the
                // caller still gets 200.
                if (somethingChanged == true) { _context.SaveChanges(); }
            }

            return new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK);
        }

        [HttpDelete]
        [Route("Servers/{tcServerId}")]
        [System.Web.Http.Cors.EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage DeleteTcServer(HttpRequestMessage request, string tcServerId)
        {
            if (!Global.TeamcenterApiAvailable) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.NotFound); }
            // check current user has access to this resource
            var redirectParams = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, new string[] { "Admin", "TeamcenterAdmin" });
            if (redirectParams != null) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden); }

            if (this.Request.Headers.Accept != null) { if (this.Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) { } }

            var myUserId = this.User.Identity.GetUserId();

            var myUserIsBlocked = false;
            string currentUserCdsid = null;
            using (var _context = new ApplicationDbContext())
            {
                myUserIsBlocked = (_context.TeamcenterUserBlocklist.Where(a => a.UserId == myUserId).Any());
                currentUserCdsid = _context.TeamcenterUserIds.Where(a => a.UserId == myUserId).Select(a => a.TcUserId).FirstOrDefault();
            }
            if (myUserIsBlocked == true) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("Current user lacks access", Encoding.UTF8) }; }
            if (currentUserCdsid == null) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("No CDSID found for current user", Encoding.UTF8) }; }

            using (var _context = new ApplicationDbContext())
            {
                // The Id is matched ignoring case, so a client may send the guid in either letter
                // case.
                var tsd = _context.TeamcenterServerDefinitions.Where(a => String.Compare(a.Id, tcServerId, true) == 0).FirstOrDefault();
                // This message refers to a root node, but the lookup that failed is the server
                // definition.
                if (tsd == null) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("Root node not found", Encoding.UTF8) }; }

                _context.TeamcenterServerDefinitions.Remove(tsd);
                // The root-node rows are selected by the stored tsd.Id, not by the raw route
                // value. They are removed in the same SaveChanges as the definition, so both
                // deletions are committed together.
                _context.TeamcenterServerRootUids.RemoveRange(_context.TeamcenterServerRootUids.Where(a => a.TeamcenterServerId == tsd.Id)); // remove any related rootNodes
                _context.SaveChanges();
            }

            return new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK);
        }

        [HttpPost]
        [Route("DeleteServers")]
        [System.Web.Http.Cors.EnableCors("*", "*", "*", "ETag")]
        // Expects HTTP POST. POST body should contain multiple Id, which represent TeamcenterServerId (string guids on server application)
        public HttpResponseMessage DeleteTcServers(HttpRequestMessage request)
        {
            if (!Global.TeamcenterApiAvailable) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.NotFound); }
            // check current user has access to this resource
            var redirectParams = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, new string[] { "Admin", "TeamcenterAdmin" });
            if (redirectParams != null) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden); }

            if (this.Request.Headers.Accept != null) { if (this.Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) { } }

            var myUserId = this.User.Identity.GetUserId();

            var myUserIsBlocked = false;
            string currentUserCdsid = null;
            using (var _context = new ApplicationDbContext())
            {
                myUserIsBlocked = (_context.TeamcenterUserBlocklist.Where(a => a.UserId == myUserId).Any());
                currentUserCdsid = _context.TeamcenterUserIds.Where(a => a.UserId == myUserId).Select(a => a.TcUserId).FirstOrDefault();
            }
            if (myUserIsBlocked == true) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("Current user lacks access", Encoding.UTF8) }; }
            if (currentUserCdsid == null) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("No CDSID found for current user", Encoding.UTF8) }; }

            // parse POST body
            var mediaType = (request.Content.Headers.ContentType == null ? "" : request.Content.Headers.ContentType.MediaType); // mimeType sent in POST body
            NameValueCollection postBody = null; // to hold name-value pairs of POST body, regardless of type (E.g., Multipart or JSON)
            if (request.Content.IsFormData()) { postBody = WebApiHelper.ParseHttpContentAsFormData(request.Content); }
            else if (request.Content.IsMimeMultipartContent()) { postBody = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content); }
            else if (mediaType == "application/json") { postBody = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content); }

            // Every value of the repeated Id field is collected, so a form body such as Id=a&Id=b
            // names two servers.
            var tcServerIds = WebApiHelper.GetValuesFromNvc(postBody, "Id");

            int rowsChanged = 0;
            using (var _context = new ApplicationDbContext())
            {
                // All matches are staged on one context and written by a single SaveChanges after
                // the loop. An Id with no matching definition is skipped without failing the
                // request.
                foreach (var tcServerId in tcServerIds)
                {
                    var tsd = _context.TeamcenterServerDefinitions.Where(a => String.Compare(a.Id, tcServerId, true) == 0).FirstOrDefault();
                    if (tsd != null) { _context.TeamcenterServerDefinitions.Remove(tsd); rowsChanged++; _context.TeamcenterServerRootUids.RemoveRange(_context.TeamcenterServerRootUids.Where(a => a.TeamcenterServerId == tsd.Id)); }
                }
                // The save is skipped when no Id matched anything, so an empty or all-unknown list
                // still returns 200.
                if (rowsChanged > 0) { _context.SaveChanges(); }
            }
            // The message reports matches against submitted Ids. For example, three Ids of which
            // two exist give "Deleted 2 of 3 items."
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent($"Deleted {rowsChanged} of {tcServerIds.Length} items.", Encoding.UTF8) };
        }

        [HttpGet]
        [Route("Servers/{tcServerId}/RootNodes")]
        [System.Web.Http.Cors.EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetListOfRootNodes(HttpRequestMessage request, string tcServerId)
        {
            HttpResponseMessage responseMessage = null;
            // This action makes no role check. Access rests only on the blocklist and CDSID
            // lookups further down.
            if (!Global.TeamcenterApiAvailable) { return new System.Net.Http.HttpResponseMessage(HttpStatusCode.NotFound); }

            const string mimeTypeXml = "application/xml";
            const string mimeTypeJson = "application/json";
            // XML is the default. JSON is chosen only when the Accept header lists
            // application/json exactly.
            var responseFormat = mimeTypeXml;
            if (this.Request.Headers.Accept != null) { if (this.Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) { responseFormat = mimeTypeJson; } }

            // parse request
            const int DEFAULT_PAGE_SIZE = -1; // return all data by default
            const int DEFAULT_PAGE_NUM = -1; // return all results by default
            // A value of -1 in either variable means no paging, and the whole table is returned.
            int pageSize = DEFAULT_PAGE_SIZE; int pageNum = DEFAULT_PAGE_NUM;
            string sortColumn = "Name"; string sortOrder = "desc"; string search = null; Dictionary<string, object> postData = null;
            // The parser may overwrite any of these ref values from the query string or body. The
            // defaults above apply only to what it leaves untouched.
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref pageSize, ref pageNum, ref sortColumn, ref sortOrder, ref search, ref postData);

            // Blank values written back by the parser are reset, so the sort below always has a
            // column and an order.
            if (string.IsNullOrWhiteSpace(sortColumn)) { sortColumn = "Name"; }
            if (string.IsNullOrWhiteSpace(sortOrder)) { sortOrder = "desc"; }

            var queryStringParams = request.GetQueryNameValuePairs().ToArray();

            // check current user has access to this resource
            var myUserId = this.User.Identity.GetUserId();
            bool myUserIsBlocked = false; string currentUserCdsid = null;
            using (var _context = new ApplicationDbContext())
            {
                myUserIsBlocked = (_context.TeamcenterUserBlocklist.Where(a => a.UserId == myUserId).Any());
                currentUserCdsid = _context.TeamcenterUserIds.Where(a => a.UserId == myUserId).Select(a => a.TcUserId).FirstOrDefault();
            }
            // The refusal uses 403 with a plain-text reason, matching the edit and delete actions.
            if (myUserIsBlocked == true) { responseMessage = new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden); responseMessage.Content = new StringContent("Current user lacks access", Encoding.UTF8); return responseMessage; }
            if (currentUserCdsid == null) { responseMessage = new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden); responseMessage.Content = new StringContent("No CDSID found for current user", Encoding.UTF8); return responseMessage; }

            // The root nodes come back as a DataTable. Everything from here on filters, sorts and
            // pages that table in memory rather than in a query.
            var queryResults = TeamcenterHelper.GetTeamcenterServerDefinedRootNodes(tcServerId);
            // The search keeps the rows with a value that contains it, in any letter case; the sort
            // is applied when it names a column of the table.
            if (!string.IsNullOrWhiteSpace(search)) { foreach (var row in queryResults.Rows.Cast<System.Data.DataRow>().Where(r => !r.ItemArray.OfType<string>().Any(v => v.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).ToList()) { queryResults.Rows.Remove(row); } }
            // Only string cells are searched, so numeric or DBNull cells never keep a row. The
            // rows are gathered with ToList before removal, because changing Rows while
            // enumerating it throws. Setting DefaultView.Sort does not reorder Rows, so ToTable
            // builds a new table in sorted order, which the index-based paging below relies on.
            // StartsWith is case-sensitive, so "descending" sorts DESC but "DESC" sorts ASC.
            if (queryResults.Columns.Contains(sortColumn)) { queryResults.DefaultView.Sort = sortColumn + (sortOrder.StartsWith("desc") ? " DESC" : " ASC"); queryResults = queryResults.DefaultView.ToTable(); }

            // The row count is taken from the searched result before any paging, so clients get
            // the overall total alongside a page.
            var totalRows = queryResults.Rows.Count;
            // The parser fills pageSize with the offset and pageNum with the limit.
            if (pageSize != DEFAULT_PAGE_SIZE && pageNum != DEFAULT_PAGE_NUM) { foreach (var row in queryResults.Rows.Cast<System.Data.DataRow>().Where((r, i) => i < pageSize || i >= pageSize + pageNum).ToList()) { queryResults.Rows.Remove(row); } }

            if (responseFormat.Contains(mimeTypeJson))
            {
                // The flag tells the serializer whether the table is a page, so it can report
                // totalRows alongside the rows.
                var pageResultData = (pageSize != DEFAULT_PAGE_SIZE && pageNum != DEFAULT_PAGE_NUM);
                responseMessage = WebApiHelper.DataTableToJsonResponse(queryResults, pageResultData, totalRows, true);
            }
            else
            {
                var pageResultData = (pageSize != DEFAULT_PAGE_SIZE && pageNum != DEFAULT_PAGE_NUM);
                // In XML, each row is written under the element name RootNode.
                responseMessage = WebApiHelper.DataTableToXmlResponse(queryResults, "RootNode", true, pageResultData, totalRows);
            }
            return responseMessage;
        }
    }


}
