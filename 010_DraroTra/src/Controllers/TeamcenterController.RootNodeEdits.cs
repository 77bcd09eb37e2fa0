/*
 * Creates, edits and deletes the root-node records (TeamcenterServerRootUids rows) of one
 * Teamcenter server definition. Each action first runs the same gate, in this order: 404 when the
 * Teamcenter API flag is off, 403 when the role helper returns a value, 403 for a user with a
 * blocklist entry, and 403 for a user with no Teamcenter user id mapping. Create, edit and bulk
 * delete then read their fields from a form, multipart or JSON body into a NameValueCollection.
 * The database work runs in its own ApplicationDbContext and is saved with a single SaveChanges,
 * so a rejected request writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;
using Microsoft.AspNet.Identity;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Hardware;
using DraroTra.EFContext.Licensing;
using DraroTra.EFContext.Teamcenter;
using DraroTra.EFModels.Application.ActiveDirectory;
using DraroTra.EFModels.Application.ActivityLog;
using DraroTra.EFModels.Application.Content;
using DraroTra.EFModels.Application.Vesta;
using DraroTra.EFModels.Hardware.Computers;
using DraroTra.EFModels.Hardware.Display;
using DraroTra.EFModels.Licensing.MgsLM;
using DraroTra.EFModels.Teamcenter;
using DraroTra.Logic;
using DraroTra.Models;
using DraroTra.EFModels.Application.People;
using DraroTra.Logic.NodeLockTrees;
using DraroTra.EFContext.Utils.ADUtils;
using DraroTra.Models.People;
using DraroTra.EFModels.Application.ExternalUsers;
using DraroTra.EFModels.Application.Support;
using DraroTra.EFModels.Teamcenter.NxNodelock;
using FennoRix;
using DraroTra.EFModels;
using DraroTra.EFModels.Service;
using System.Security;
using System.Security.Permissions;
using System.Xml.XPath;
using DraroTra.EFModels.Teamcenter.VBAppRunClient;


namespace DraroTra.Controllers
{
    public partial class TeamcenterController : ApiController
    {
        #region Servers

        /// <summary>
        /// Adds the root node
        /// </summary>
        /// <param name="request"></param>
        /// <param name="tcServerId"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Servers/{tcServerId}/RootNodes")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage AddRootNode(HttpRequestMessage request, string tcServerId)
        {
            // With the Teamcenter API switched off the endpoint answers 404, as if the route did
            // not exist, before any role or database check runs.
            if (Global.TeamcenterApiAvailable == false)
                return new HttpResponseMessage(HttpStatusCode.NotFound);

            // The helper's return value is only tested for null; a non-null value ends with 403
            // here instead of a redirect.
            var redirectUrl = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "TeamcenterAdmin" });
            if (redirectUrl != null)
                return new HttpResponseMessage(HttpStatusCode.Forbidden);

            // Fail if user blocked
            var thisUserId = User.Identity.GetUserId();
            // Despite its name, this flag ends up true when the user has no blocklist row, so the
            // test below rejects exactly the users who are on the blocklist.
            var userIsBlocked = false;
            string cdsid = null;
            using (var db = new ApplicationDbContext())
            {
                userIsBlocked = !db.TeamcenterUserBlocklist.Any(a => a.UserId == thisUserId);
                cdsid = db.TeamcenterUserIds.Where(a => a.UserId == thisUserId).Select(a => a.TcUserId).FirstOrDefault();
            }
            // A user with a blocklist row makes Any return true, which leaves the flag false and
            // lands here with 403.
            if (userIsBlocked == false)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                { Content = new StringContent("Current user lacks access", Encoding.UTF8) };
            }
            // The Teamcenter user id is only tested for presence here; a user without a mapping
            // row is refused even if the role and blocklist checks passed.
            if (cdsid == null)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                { Content = new StringContent("No CDSID found for current user", Encoding.UTF8) };
            }

            // Unpack parameters into nvcParms
            var contentType = request.Content.Headers.ContentType;
            // A missing Content-Type header or media type becomes an empty string, so the JSON
            // branch below simply does not match instead of throwing.
            var contentMediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";
            NameValueCollection nvcParms = null;
            // Only these three body formats are parsed; any other content type leaves nvcParms
            // null.
            if (request.Content.IsFormData()) // Standard a=b&c=d form data, likely from jQuery ajax post
                nvcParms = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (request.Content.IsMimeMultipartContent()) // From http form submission
                nvcParms = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            else if (contentMediaType == "application/json") // From a js/jquery .ajax JSON= post
                nvcParms = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            // The null-conditional means a key with no values gives null rather than an exception,
            // and only the first value of a repeated key is used. Description is optional and may
            // stay null.
            var name = WebApiHelper.GetValuesFromNvc(nvcParms, "Name")?.FirstOrDefault();
            var description = WebApiHelper.GetValuesFromNvc(nvcParms, "Description")?.FirstOrDefault();
            var uid = WebApiHelper.GetValuesFromNvc(nvcParms, "Uid")?.FirstOrDefault();

            // Both required fields are checked before the database is opened, so a bad request
            // costs no query.
            if (string.IsNullOrEmpty(name))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                { Content = new StringContent("Name is required", Encoding.UTF8) };
            }
            if (string.IsNullOrEmpty(uid))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                { Content = new StringContent("UID is required", Encoding.UTF8) };
            }

            using (var db = new ApplicationDbContext())
            {
                // Uniqueness is scoped to this server: the same UID under a different server
                // definition is allowed. The UID check runs first, so a request that clashes on
                // both UID and name reports the UID conflict.
                if (db.TeamcenterServerRootUids.Any(a => a.TeamcenterServerId == tcServerId && String.Compare(a.Uid, uid, false) == 0))
                {
                    return new HttpResponseMessage(HttpStatusCode.Conflict)
                    { Content = new StringContent("An existing root UID for this Teamcenter server definition has this same UID, please choose another.", Encoding.UTF8) };
                }
                // Names must also be unique within the server, so two root nodes cannot be told
                // apart only by their UID.
                if (db.TeamcenterServerRootUids.Any(a => a.TeamcenterServerId == tcServerId && String.Compare(a.Name, name, false) == 0))
                {
                    return new HttpResponseMessage(HttpStatusCode.Conflict)
                    { Content = new StringContent("An existing root UID for this Teamcenter server definition has this same name, please choose another.", Encoding.UTF8) };
                }

                // The key is a fresh GUID string; it is not sent back to the caller, who has to
                // list the root nodes again to learn it.
                var newTcRootUid = new TeamcenterServerRootUid
                {
                    Id = Guid.NewGuid().ToString(),
                    TeamcenterServerId = tcServerId,
                    Name = name,
                    Description = description,
                    Uid = uid
                };

                db.TeamcenterServerRootUids.Add(newTcRootUid);
                db.SaveChanges();
            }

            // Success returns 200 with an empty body.
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        /// <summary>
        /// Edits the root node
        /// </summary>
        /// <param name="request"></param>
        /// <param name="tcServerId"></param>
        /// <param name="rootNodeId"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("Servers/{tcServerId}/RootNodes/{rootNodeId}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditRootNode(HttpRequestMessage request, string tcServerId, string rootNodeId)
        {
            if (Global.TeamcenterApiAvailable == false)
                return new HttpResponseMessage(HttpStatusCode.NotFound);

            var redirectUrl = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "TeamcenterAdmin" });
            if (redirectUrl != null)
                return new HttpResponseMessage(HttpStatusCode.Forbidden);

            // Fail if user blocked
            var thisUserId = User.Identity.GetUserId();
            var userIsBlocked = false;
            string cdsid = null;
            using (var db = new ApplicationDbContext())
            {
                // Same inverted flag as in AddRootNode: true means the user has no blocklist row
                // and may continue.
                userIsBlocked = !db.TeamcenterUserBlocklist.Any(a => a.UserId == thisUserId);
                cdsid = db.TeamcenterUserIds.Where(a => a.UserId == thisUserId).Select(a => a.TcUserId).FirstOrDefault();
            }
            if (userIsBlocked == false)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                { Content = new StringContent("Current user lacks access", Encoding.UTF8) };
            }
            if (cdsid == null)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                { Content = new StringContent("No CDSID found for current user", Encoding.UTF8) };
            }

            // Unpack parameters into nvcParms
            var contentType = request.Content.Headers.ContentType;
            var contentMediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";
            NameValueCollection nvcParms = null;
            if (request.Content.IsFormData()) // Standard a=b&c=d form data, likely from jQuery ajax post
                nvcParms = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (request.Content.IsMimeMultipartContent()) // From http form submission
                nvcParms = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            else if (contentMediaType == "application/json") // From a js/jquery .ajax JSON= post
                nvcParms = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            // Fields are read the same way as in AddRootNode, so a PUT must carry Name and Uid
            // again even when only Description changes.
            var name = WebApiHelper.GetValuesFromNvc(nvcParms, "Name")?.FirstOrDefault();
            var description = WebApiHelper.GetValuesFromNvc(nvcParms, "Description")?.FirstOrDefault();
            var uid = WebApiHelper.GetValuesFromNvc(nvcParms, "Uid")?.FirstOrDefault();

            if (string.IsNullOrEmpty(name))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                { Content = new StringContent("Name is required", Encoding.UTF8) };
            }
            if (string.IsNullOrEmpty(uid))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                { Content = new StringContent("UID is required", Encoding.UTF8) };
            }

            using (var db = new ApplicationDbContext())
            {
                // The lookup needs both ids, so a root node id that belongs to another server
                // gives 404 instead of being edited through the wrong server route.
                var tsru = db.TeamcenterServerRootUids.Where(a => a.TeamcenterServerId == tcServerId && a.Id == rootNodeId).FirstOrDefault();
                if (tsru == null)
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound)
                    { Content = new StringContent("Root node not found", Encoding.UTF8) };
                }
                // Excluding the node's own Id lets a caller resubmit its current UID without a
                // conflict; for example, saving node X with its own UID passes, but taking the UID
                // of sibling Y returns 409.
                if (db.TeamcenterServerRootUids.Any(a => a.TeamcenterServerId == tcServerId && a.Id != tsru.Id && String.Compare(a.Uid, uid, false) == 0))
                {
                    return new HttpResponseMessage(HttpStatusCode.Conflict)
                    { Content = new StringContent("An existing root UID for this Teamcenter server definition has this same UID, please choose another.", Encoding.UTF8) };
                }
                if (db.TeamcenterServerRootUids.Any(a => a.TeamcenterServerId == tcServerId && a.Id != tsru.Id && String.Compare(a.Name, name, false) == 0))
                {
                    return new HttpResponseMessage(HttpStatusCode.Conflict)
                    { Content = new StringContent("An existing root UID for this Teamcenter server definition has this same name, please choose another.", Encoding.UTF8) };
                }

                // Each field is compared with its stored value, and SaveChanges runs only when at
                // least one changed, so an identical PUT still returns 200 without writing.
                var dirty = false;
                if (tsru.Name != name)
                {
                    tsru.Name = name;
                    dirty = true;
                }
                // A request without Description yields null here, which clears a stored
                // description; sending an empty string stores an empty string instead.
                if (tsru.Description != description)
                {
                    tsru.Description = description;
                    dirty = true;
                }
                if (tsru.Uid != uid)
                {
                    tsru.Uid = uid;
                    dirty = true;
                }
                if (dirty)
                {
                    db.SaveChanges();
                }
            }

            // The response is 200 whether or not anything changed.
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
        #endregion


        #region Root Nodes

        /// <summary>
        /// Deletes the root node
        /// </summary>
        /// <param name="request"></param>
        /// <param name="tcServerId"></param>
        /// <param name="rootNodeId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Route("Servers/{tcServerId}/RootNodes/{rootNodeId}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteRootNode(HttpRequestMessage request, string tcServerId, string rootNodeId)
        {
            if (Global.TeamcenterApiAvailable == false)
                return new HttpResponseMessage(HttpStatusCode.NotFound);

            var redirectUrl = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "TeamcenterAdmin" });
            if (redirectUrl != null)
                return new HttpResponseMessage(HttpStatusCode.Forbidden);

            // Fail if user blocked
            var thisUserId = User.Identity.GetUserId();
            var userIsBlocked = false;
            string cdsid = null;
            using (var db = new ApplicationDbContext())
            {
                // The same gate as the other actions; this overload has no body to parse and takes
                // the node id from the route.
                userIsBlocked = !db.TeamcenterUserBlocklist.Any(a => a.UserId == thisUserId);
                cdsid = db.TeamcenterUserIds.Where(a => a.UserId == thisUserId).Select(a => a.TcUserId).FirstOrDefault();
            }
            if (userIsBlocked == false)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                { Content = new StringContent("Current user lacks access", Encoding.UTF8) };
            }
            if (cdsid == null)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                { Content = new StringContent("No CDSID found for current user", Encoding.UTF8) };
            }

            using (var db = new ApplicationDbContext())
            {
                // Scoping by both server id and node id means a node of another server returns 404
                // and is not removed.
                var tsru = db.TeamcenterServerRootUids.Where(a => a.TeamcenterServerId == tcServerId && a.Id == rootNodeId).FirstOrDefault();
                if (tsru == null)
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound)
                    { Content = new StringContent("Root node not found", Encoding.UTF8) };
                }
                // Remove only marks the row as deleted in the context; the delete is sent by
                // SaveChanges on the next line.
                db.TeamcenterServerRootUids.Remove(tsru);
                db.SaveChanges();
            }

            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        /// <summary>
        /// Deletes the root node
        /// </summary>
        /// <param name="request"></param>
        /// <param name="tcServerId"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Servers/{tcServerId}/DeleteRootNodes")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteRootNode(HttpRequestMessage request, string tcServerId)
        {
            if (Global.TeamcenterApiAvailable == false)
                return new HttpResponseMessage(HttpStatusCode.NotFound);

            var redirectUrl = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "TeamcenterAdmin" });
            if (redirectUrl != null)
                return new HttpResponseMessage(HttpStatusCode.Forbidden);

            // Fail if user blocked
            var thisUserId = User.Identity.GetUserId();
            var userIsBlocked = false;
            string cdsid = null;
            using (var db = new ApplicationDbContext())
            {
                userIsBlocked = !db.TeamcenterUserBlocklist.Any(a => a.UserId == thisUserId);
                cdsid = db.TeamcenterUserIds.Where(a => a.UserId == thisUserId).Select(a => a.TcUserId).FirstOrDefault();
            }
            if (userIsBlocked == false)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                { Content = new StringContent("Current user lacks access", Encoding.UTF8) };
            }
            if (cdsid == null)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                { Content = new StringContent("No CDSID found for current user", Encoding.UTF8) };
            }

            // Unpack parameters into nvcParms
            var contentType = request.Content.Headers.ContentType;
            var contentMediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";
            NameValueCollection nvcParms = null;
            if (request.Content.IsFormData()) // Standard a=b&c=d form data, likely from jQuery ajax post
                nvcParms = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (request.Content.IsMimeMultipartContent()) // From http form submission
                nvcParms = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            else if (contentMediaType == "application/json") // From a js/jquery .ajax JSON= post
                nvcParms = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            // All values of the repeated Id key are collected, so the body can name several nodes,
            // for example Id=a&Id=b&Id=c or a JSON array.
            var rootNodeIds = WebApiHelper.GetValuesFromNvc(nvcParms, "Id");
            var cnt = 0;

            using (var db = new ApplicationDbContext())
            {
                // Every removal is staged in one context and saved together below, so the
                // deletions are committed as a single SaveChanges call.
                foreach (var rootNodeId in rootNodeIds)
                {
                    // Ids that do not exist or that belong to another server are skipped silently
                    // instead of failing the whole request.
                    var tsru = db.TeamcenterServerRootUids.Where(a => a.TeamcenterServerId == tcServerId && a.Id == rootNodeId).FirstOrDefault();
                    if (tsru != null)
                    {
                        db.TeamcenterServerRootUids.Remove(tsru);
                        cnt++;
                    }
                }
                // When no id matched, the database is not written to at all and the response still
                // reports 0 deleted.
                if (cnt > 0)
                {
                    db.SaveChanges();
                }
            }

            // The message compares matches with ids sent: for Ids a, b and c where only a and c
            // exist under this server, cnt is 2 and the body reads "Deleted 2 of 3 items." with
            // status 200.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("Deleted " + $"{cnt} of {rootNodeIds.Length}" + " items.", Encoding.UTF8) };
        }
        #endregion
    }
}
