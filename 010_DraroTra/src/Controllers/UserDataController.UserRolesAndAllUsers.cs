/*
 * Serves three read-only GET endpoints that report ASP.NET Identity users and their roles. Each
 * answers as XML unless the Accept header lists application/json. ReturnUserRoles runs the
 * WebApiHelper checks, lets callers read only their own ID unless they are Admin, and builds a
 * DataTable of role IDs and names from ApplicationDbContext. ReturnMyRoles resolves the caller's
 * own ID and delegates to ReturnUserRoles, so the same checks run again. ReturnAllUserData is
 * Admin-only and builds one row per user with nested role and login tables, adding Teamcenter
 * columns only while Global.TeamcenterApiAvailable is set; JsonHelper or XmlHelper turns each
 * finished table into the response body.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.Models;
using DraroTra.Logic;
using DraroTra.EFModels;
using DraroTra.EFModels.Teamcenter;
using System.Security.Principal;

namespace DraroTra.Controllers
{
    public partial class UserDataController : ApiController
    {
        // GET: UserData/{id}/Roles
        // Get all roles for specified ID (as XML or JSON)
        [HttpGet]
        [Route("{id}/Roles")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnUserRoles(HttpRequestMessage request, string id)
        {
            HttpResponseMessage response = null;

            // Each WebApiHelper check returns either a finished response to stop with or null to
            // continue, so the first non-null result is returned unchanged.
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

            // If the user ID is not their own and they are not an admin then don't return the roles of the user
            if (User.Identity.GetUserId() != id && !User.IsInRole("Admin"))
            {
                // The ID test runs before the user lookup, so a non-admin asking for a nonexistent
                // ID gets 403 rather than 404.
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }

            string contentType = "application/xml"; // assume XML by default
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    contentType = "application/json";
                }
            }

            // Adding Id before Name fixes the order in which both serializers see the fields.
            DataTable rolesTable = new DataTable("ArrayOfRoles");
            rolesTable.Columns.Add("Id", typeof(string));
            rolesTable.Columns.Add("Name", typeof(string));
            using (var context = new ApplicationDbContext())
            {
                // An unknown ID ends here with 404 and a plain-text body naming that ID.
                var user = context.Users.Where(a => a.Id == id).FirstOrDefault();

                if (user == null)
                {
                    response = new HttpResponseMessage(HttpStatusCode.NotFound);
                    response.Content = new StringContent(string.Format("User '{0}' not found", id), Encoding.UTF8);
                    return response;
                }

                // Collecting the role IDs first lets a single Contains query fetch every matching
                // role, instead of one query per role as in ReturnAllUserData; roles come back in
                // database order, not join-row order.
                string[] userRoleIds = user.Roles.Select(a => a.RoleId).ToArray();
                var roles = context.Roles.Where(r => userRoleIds.Contains(r.Id)).ToArray();

                foreach (var role in roles)
                {
                    if (role != null)
                    {
                        var newRow = rolesTable.Rows.Add();
                        newRow["Id"] = role.Id;
                        newRow["Name"] = role.Name;
                        newRow.AcceptChanges();
                    }
                }
            }

            // contentType only ever holds one of two literals, so Contains here works as an
            // equality test.
            if (contentType.Contains("application/json"))
            {
                string jsonString = JsonHelper.SerializeDataTableAsJsonString(rolesTable, false, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            }
            else
            {
                // This branch returns the same response the final return would, so both paths end
                // identically.
                string xmlString = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(rolesTable, "Role", false), Encoding.UTF8);

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(xmlString, Encoding.UTF8, "application/xml");
                return response;
            }

            return response;
        }

        // GET: UserData/MyRoles
        // Get all roles for the current user (as XML or JSON)
        [HttpGet]
        [Route("MyRoles")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnMyRoles(HttpRequestMessage request)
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

            // Passing the anonymous check does not ensure a user ID claim; a blank ID returns 401
            // here instead of reaching ReturnUserRoles, where it would match no user.
            var userId = User.Identity.GetUserId();
            if (string.IsNullOrWhiteSpace(userId))
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }

            // Delegating repeats the anonymous and null-content checks, and the ownership test
            // passes because the ID is the caller's own.
            return ReturnUserRoles(request, userId);
        }

        // GET: UserData/All
        // Get all user rows
        [HttpGet]
        [Route("All")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAllUserData(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Only Admin callers get past this point; unlike the role endpoints, no null-content
            // check runs here.
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
            {
                return response;
            }

            string contentType = "application/xml"; // assume XML by default
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    contentType = "application/json";
                }
            }

            DataTable dt = new DataTable();
            using (var context = new ApplicationDbContext())
            {
                dt.Columns.Add("UserId", typeof(string));
                dt.Columns.Add("UserName", typeof(string));
                dt.Columns.Add("CreatedOnUtc", typeof(DateTime));
                dt.Columns.Add("LastLoginUtc", typeof(DateTime));
                dt.Columns.Add("LastDrAppLoginUtc", typeof(DateTime));
                dt.Columns.Add("Enabled", typeof(bool));
                dt.Columns.Add("EmailConfirmed", typeof(bool));
                dt.Columns.Add("HasPassword", typeof(bool));
                dt.Columns.Add("ContactName", typeof(string));
                dt.Columns.Add("CompanyName", typeof(string));
                dt.Columns.Add("Country", typeof(string));
                dt.Columns.Add("CountryCode", typeof(string));
                dt.Columns.Add("LockoutEndDateUtc", typeof(DateTime));
                dt.Columns.Add("LockoutEnabled", typeof(bool));
                dt.Columns.Add("AccessFailedCount", typeof(int));
                // Roles and Logins hold a separate DataTable per user row, filled below, which the
                // serializers receive as cell values.
                dt.Columns.Add("Roles", typeof(DataTable));
                dt.Columns.Add("Logins", typeof(DataTable));

                // If the Teamcenter API is available then include some Teamcenter-related columns. The TcAccess column indicates if the user
                // is enabled for Teamcenter access, and the TcUserId column is the user's User ID in Teamcenter.
                if (Global.TeamcenterApiAvailable)
                {
                    // The column set depends on this flag, so clients see two different row shapes
                    // depending on whether Teamcenter is available.
                    dt.Columns.Add("TcAccess", typeof(bool));
                    dt.Columns.Add("TcUserId", typeof(string));
                }

                // Each user triggers further queries inside this loop: one profile lookup, one per
                // role ID, and two more when Teamcenter is available, so the query count grows
                // with users times roles.
                foreach (var user in context.Users)
                {
                    var newRow = dt.Rows.Add();
                    newRow["UserId"] = user.Id;
                    newRow["UserName"] = user.UserName;
                    newRow["CreatedOnUtc"] = user.CreatedOnUtc;
                    // Nullable dates are written only when present; otherwise the cell stays
                    // DBNull, as do TcUserId and LockoutEndDateUtc below.
                    if (user.LastLoginUtc.HasValue)
                    {
                        newRow["LastLoginUtc"] = user.LastLoginUtc;
                    }
                    if (user.LastDrAppLoginUtc.HasValue)
                    {
                        newRow["LastDrAppLoginUtc"] = user.LastDrAppLoginUtc;
                    }
                    newRow["Enabled"] = user.Enabled;
                    newRow["EmailConfirmed"] = user.EmailConfirmed;
                    // HasPassword is true for any stored hash that is not blank, so an account
                    // with only external logins shows false.
                    newRow["HasPassword"] = !string.IsNullOrWhiteSpace(user.PasswordHash);

                    // The profile is matched by email address rather than user ID; if several
                    // profiles share an address only the first is used, and a user with none keeps
                    // the empty strings below.
                    UserProfile userProfile = context.UserProfiles.Where(a => a.EmailAddress.Equals(user.Email)).FirstOrDefault();

                    string contactName = "";
                    string companyName = "";
                    string country = "";
                    string countryCode = "";
                    if (userProfile != null)
                    {
                        if (!string.IsNullOrWhiteSpace(userProfile.ContactName))
                        {
                            contactName = userProfile.ContactName;
                        }

                        if (!string.IsNullOrWhiteSpace(userProfile.CompanyName))
                        {
                            companyName = userProfile.CompanyName;
                        }

                        // Country name and code are filled together and only from a non-blank
                        // code; for example, a profile with a code but a blank company name gets
                        // both country fields and an empty CompanyName.
                        if (!string.IsNullOrWhiteSpace(userProfile.CountryCode))
                        {
                            country = CountrySelectionHelper.GetInstance().GetCountryNameFromISOCode(userProfile.CountryCode);
                            countryCode = userProfile.CountryCode;
                        }
                    }

                    newRow["ContactName"] = contactName;
                    newRow["CompanyName"] = companyName;
                    newRow["Country"] = country;
                    newRow["CountryCode"] = countryCode;

                    if (user.LockoutEndDateUtc.HasValue)
                    {
                        newRow["LockoutEndDateUtc"] = user.LockoutEndDateUtc;
                    }
                    newRow["LockoutEnabled"] = user.LockoutEnabled;
                    newRow["AccessFailedCount"] = user.AccessFailedCount;

                    // This nested table lists Name before Id, the reverse of the table built in
                    // ReturnUserRoles.
                    DataTable rolesTable = new DataTable();
                    rolesTable.Columns.Add("Name", typeof(string));
                    rolesTable.Columns.Add("Id", typeof(string));

                    string[] userRoleIds = user.Roles.Select(a => a.RoleId).ToArray();
                    for (int i = 0; i < userRoleIds.Length; i++)
                    {
                        var userRoleId = userRoleIds[i];
                        // One query per role ID; IDs with no matching role are skipped rather than
                        // added as empty rows.
                        var role = context.Roles.Where(a => a.Id == userRoleId).FirstOrDefault();

                        if (role != null)
                        {
                            var roleRow = rolesTable.Rows.Add();
                            roleRow["Name"] = role.Name;
                            roleRow["Id"] = role.Id;
                        }
                    }

                    newRow["Roles"] = rolesTable;

                    DataTable loginsTable = new DataTable();
                    loginsTable.Columns.Add("Name", typeof(string));
                    loginsTable.Columns.Add("Value", typeof(string));

                    // Each external login becomes a row pairing its provider name with the
                    // provider key.
                    foreach (var login in user.Logins)
                    {
                        var loginRow = loginsTable.Rows.Add();
                        loginRow["Name"] = login.LoginProvider;
                        loginRow["Value"] = login.ProviderKey;
                    }

                    newRow["Logins"] = loginsTable;

                    if (Global.TeamcenterApiAvailable)
                    {
                        // TcAccess is true unless the user's ID appears in the blocklist, so users
                        // who are absent from the list have access.
                        bool tcAccess = !context.TeamcenterUserBlocklist.Where(a => a.UserId == user.Id).Any();
                        newRow["TcAccess"] = tcAccess;

                        string tcUserId = context.TeamcenterUserIds.Where(a => a.UserId == user.Id).Select(a => a.TcUserId).FirstOrDefault();
                        if (tcUserId != null)
                        {
                            newRow["TcUserId"] = tcUserId;
                        }
                    }

                    // AcceptChanges marks the row Unchanged inside the DataTable only; nothing is
                    // written back to the database.
                    newRow.AcceptChanges();
                }
            }

            if (contentType.Contains("application/json"))
            {
                string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            }
            else
            {
                // Same format choice as in ReturnUserRoles, with "User" passed in place of "Role"
                // for this table.
                string xmlString = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(dt, "User", false), Encoding.UTF8);

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(xmlString, Encoding.UTF8, "application/xml");
            }

            return response;
        }
    }
}
