/*
 * Adds admin-only bulk edit and bulk delete endpoints to the user-data API controller, plus
 * endpoints that serve and store per-user avatar images. The two admin methods accept either
 * multipart form data or JSON, reduce it to a name/value collection, and read repeated keys such
 * as "UserId" and "Roles" from it. Edits go to user profiles, Identity roles and a Teamcenter
 * blocklist. Deletions remove the Identity account and then the user's rows in related tables.
 * Avatar files live in one folder as "<avatarId>_<size>.png": the upload method writes that name
 * and points the profile's Avatar at the user id, which is the name the download method then
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using OtpNet;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.SystemData;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Controllers
{
    public partial class UserDataController : ApiController
    {
        /// <summary>
        /// Applies the same country, role additions and Teamcenter access flag to every listed
        /// user, and writes one usage-log entry per user it finds. It always answers 200, even when
        /// none of the ids match a profile.
        /// </summary>
        [HttpPost]
        [Route("EditMany")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditManyUsers(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // A non-null response from either helper ends the request before the body is parsed.
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) return response;

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection fields = null;

            // If the body is neither form data nor "application/json", fields stays null and is
            // still passed to the readers below.
            if (request.Content.IsFormData())
            {
                // Multipart form data, i.e. from jQuery AJAX post
                fields = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                //JSON form data, i.e. from Angular POST
                fields = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // "UserId" and "Roles" may repeat, so all of their values are kept; only the first
            // "Country" and "TcAccess" values are used.
            string[] userIdsRaw = WebApiHelper.GetValuesFromNvc(fields, "UserId");
            string[] roleIds = WebApiHelper.GetValuesFromNvc(fields, "Roles");
            string countryCode = WebApiHelper.GetValuesFromNvc(fields, "Country").FirstOrDefault();
            string tcAccessRaw = WebApiHelper.GetValuesFromNvc(fields, "TcAccess").FirstOrDefault();
            bool tcAccess = false;
            // Accepts "true"/"false" through bool.TryParse, then treats a checkbox-style "on" as
            // true; for example "on" gives true, while "yes" or a missing value gives false.
            if (!bool.TryParse(tcAccessRaw, out tcAccess) && !string.IsNullOrEmpty(tcAccessRaw))
            {
                tcAccess = tcAccessRaw.ToLower() == "on";
            }

            string editMessage = "";

            // Rewrites each role id in its canonical Guid string form and blanks entries that are
            // not Guids, so they cannot match a stored role below.
            for (int i = 0; i < roleIds.Length; i++)
            {
                Guid parsedRoleId;
                if (Guid.TryParse(roleIds[i], out parsedRoleId))
                {
                    roleIds[i] = parsedRoleId.ToString();
                }
                else roleIds[i] = null;
            }

            // Normalises user ids the same way before they are used in the profile query.
            for (int k = 0; k < userIdsRaw.Length; k++)
            {
                Guid parsedUserId;
                if (Guid.TryParse(userIdsRaw[k], out parsedUserId))
                {
                    userIdsRaw[k] = parsedUserId.ToString();
                }
                else userIdsRaw[k] = null;
            }

            using (var _db = new ApplicationDbContext())
            {
                var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

                // ToList loads the matching profiles first, because SaveChanges is called while
                // the loop is still running.
                foreach (var user in _db.UserProfiles.Where(a => userIdsRaw.Contains(a.Id)).ToList())
                {
                    // A country is only written when one was sent; a whitespace-only value clears
                    // the country instead of storing the blanks.
                    if (!string.IsNullOrEmpty(countryCode))
                    {
                        if (!string.IsNullOrWhiteSpace(countryCode))
                        {
                            user.CountryCode = countryCode;
                            _db.SaveChanges();
                        }
                        else
                        {
                            user.CountryCode = null;
                            _db.SaveChanges();
                        }
                    }
                    // Add all the supplied roles
                    // Does not remove existing roles that are not in the list.
                    foreach (var rid in roleIds)
                    {
                        // Each role is looked up by id to get its name, because the user manager
                        // adds and checks roles by name.
                        var roleTran = _db.Roles.Where(a => a.Id == rid).FirstOrDefault();

                        if (roleTran != null)
                        {
                            // Roles the user already has are skipped, so sending a role twice, or
                            // to a user who has it, adds nothing.
                            if (!userManager.IsInRole(user.Id, roleTran.Name))
                                userManager.AddToRole(user.Id, roleTran.Name);
                        }
                    }

                    // A blocklist row means "no Teamcenter access": access false adds a row if
                    // none exists, access true removes the existing row, and in other cases
                    // nothing changes.
                    if (Global.TeamcenterApiAvailable)
                    {
                        var blockLink = _db.TeamcenterUserBlocklist.Where(a => a.UserId == user.Id).FirstOrDefault();
                        if (tcAccess == false && blockLink == null)
                        {
                            _db.TeamcenterUserBlocklist.Add(new EFModels.Teamcenter.TeamcenterUserBlocklist { UserId = user.Id });
                            _db.SaveChanges();
                        }
                        else if (tcAccess == true && blockLink != null)
                        {
                            _db.TeamcenterUserBlocklist.Remove(blockLink);
                            _db.SaveChanges();
                        }
                    }

                    editMessage += string.Format("{0}, ", user.EmailAddress);
                    string userDetails = string.Format("Email={0} {1} {2}", user.EmailAddress,
                        (countryCode != null ? ". Set country to " + CountrySelectionHelper.GetInstance().GetCountryNameFromISOCode(countryCode) : null),
                        (roleIds.Length > 0 ? ". Added to roles " + string.Join(",", roleIds) : null));
                    if (Global.TeamcenterApiAvailable)
                    {
                        userDetails += string.Format(" TcAccess={0}", tcAccess);

                    }
                    // The entry is attributed to the calling admin, not to the edited user.
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "Edit", true, 2, User.Identity.GetUserId(), userDetails);
                }


            }

            response = new HttpResponseMessage(HttpStatusCode.OK);
            var content = new StringContent("Multi-user edit successful", Encoding.UTF8);
            response.Content = content;
            return response;
        }

        [HttpPost]
        [Route("DeleteUser")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteUsersPost(HttpRequestMessage request)
        {
            // Lets clients that cannot send a DELETE request with a body use POST for the same
            // operation.
            return DeleteUsers(request);
        }

        [HttpDelete]
        [Route("DeleteUser")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteUsers(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) return response;

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection fields = null;

            if (request.Content.IsFormData())
            {
                // Multipart form data, i.e. from jQuery AJAX post
                fields = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                //JSON form data, i.e. from Angular POST
                fields = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Deny self-deletion
            string[] userIds = WebApiHelper.GetValuesFromNvc(fields, "UserId");
            // An empty id list returns 400 and never opens a database context.
            int numUsers = userIds.Count();
            string callingUserId = User.Identity.GetUserId();
            if (numUsers > 0)
            {
                var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();
                using (var db = new ApplicationDbContext())
                {
                    foreach (var id in userIds)
                    {
                        // The caller's own id is skipped, so an admin cannot delete their own
                        // account.
                        if (id != callingUserId)
                        {
                            // Ids with no Identity user are ignored, so their profile and related
                            // rows are left untouched.
                            var delUser = userManager.FindById(id);
                            if (delUser != null)
                            {
                                var userName = delUser.UserName;
                                userManager.Delete(delUser);
                                // Only the first folder the user owns is removed, together with
                                // its contents; contents are removed before their folder.
                                var usrPrivateDetails = db.Folders.Where(c => c.Owner == id).FirstOrDefault();
                                if (usrPrivateDetails != null)
                                {
                                    var usrDetFolderContents = db.FolderContents.Where(c => c.FolderId == usrPrivateDetails.Id).ToArray();
                                    db.FolderContents.RemoveRange(usrDetFolderContents);
                                    db.Folders.Remove(usrPrivateDetails);
                                }

                                // These removals are only tracked here and are written by the
                                // single SaveChanges after the loop.
                                db.UserProfiles.RemoveRange(db.UserProfiles.Where(a => a.Id == id).ToArray());
                                db.TeamcenterUserBlocklist.RemoveRange(db.TeamcenterUserBlocklist.Where(a => a.UserId == id).ToArray());
                                db.TeamcenterUserIds.RemoveRange(db.TeamcenterUserIds.Where(a => a.UserId == id).ToArray());
                                db.UserPasswordHistory.RemoveRange(db.UserPasswordHistory.Where(a => a.UserId == id).ToArray());


                                var userDetails = string.Format("DeletedUserName={0}", userName);
                                // One log entry per deleted account, recording the user name read
                                // before deletion.
                                UsageLogHelper.AddUsageLogEntry("UserAccount", "Delete", true, 2, User.Identity.GetUserId(), userDetails);

                            }
                        }
                    }
                    // Commits all tracked removals together, after the user manager has already
                    // deleted the accounts.
                    db.SaveChanges();

                }
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("User deletion successful", Encoding.UTF8);
            }
            else
            {
                // Returned when no "UserId" value was supplied.
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }

            return response;

        }

        /// <summary>
        /// Download a user image from the server or serve up a default image
        /// </summary>
        /// <param name="request"></param>
        /// <param name="id"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("{id}/avatar{size}")]
        [Route("{id}/avatar{size}.png")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetUserImage(HttpRequestMessage request, string id, int size)
        {
            HttpResponseMessage response = null;
            // Any signed-in user may fetch any user's avatar; only anonymous callers are
            // redirected.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
                return response;

            string filename = null;

            // Convert avatar ID to file path
            using (var db = new ApplicationDbContext())
            {
                // A user with no profile, or a profile with no Avatar, falls back to the default
                // avatar id "n1".
                var avatarId = db.UserProfiles.Where(up => up.Id == id).Select(up => up.Avatar).FirstOrDefault();
                if (avatarId == null)
                    avatarId = "n1";
                // For example, size 64 with no stored avatar resolves to "n1_64.png" in the
                // avatars folder; a size that has no file yields 404.
                filename = Path.Combine(HttpContext.Current.Server.MapPath("~/Images/avatars"), string.Format("{0}_{1}.png", avatarId, size));

                if ((filename != null) && File.Exists(filename))
                {
                    byte[] file1content = File.ReadAllBytes(filename);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new ByteArrayContent(file1content);
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                }
                else filename = null;
            }
            // Set when the file is missing, so a missing size or avatar image returns 404 instead
            // of a default image.
            if (filename == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            return response;
        }

        [HttpPost]
        [Route("{id}/avatar{size}")]
        [Route("{id}/avatar{size}.png")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> SaveUserImage(HttpRequestMessage request, string id, int size)
        {
            // Stores an uploaded avatar for one user and size. Only that user or an admin may call
            // it.
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
                return response;
            // Non-admins may only replace their own avatar; any other id gets 403.
            if (User.Identity.GetUserId() != id && !User.IsInRole("Admin"))
            {
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }

            // The avatars folder, where the GET route of the same path reads the image.
            string userImageDir = HttpContext.Current.Server.MapPath("~/Images/avatars");

            string fileGuid = id;
            // The provider writes each uploaded file part to a temporary file in the avatars
            // folder as it reads the body.
            var streamProvider = new MultipartFormDataStreamProvider(userImageDir);

            // The continuation runs after the whole multipart body has been read, or has failed,
            // and its result becomes the HTTP response.
            return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(t =>
            {
                if (!t.IsFaulted && !t.IsCanceled)
                {
                    // Only the first uploaded file is used; a request without a file part gets
                    // 400.
                    if (streamProvider.FileData.Count > 0)
                    {
                        string filePath = streamProvider.FileData[0].LocalFileName;
                        // The target is named as the GET route reads it, e.g. "<id>_150.png" for
                        // size 150, and the profile's avatar is set to the id.
                        var targetFilePath = Path.Combine(userImageDir, string.Format("{0}_{1}.png", id, size));
                        // File.Copy with overwrite replaces any file already saved for this id and size.
                        File.Copy(filePath, targetFilePath, true);
                        // Removes the provider's temporary file once its bytes are under the final
                        // name.
                        File.Delete(filePath);
                        using (var db = new ApplicationDbContext())
                        {
                            var profile = db.UserProfiles.Find(id);
                            if (profile != null)
                            {
                                // Setting Avatar to the user id makes the GET route resolve
                                // "<id>_<size>.png" from now on; if no profile exists, the file is
                                // still saved but the GET route keeps serving the default.
                                profile.Avatar = id;
                                db.SaveChanges();
                            }
                        }
                        // fileGuid is the user id, so the log records which user's avatar was
                        // saved.
                        UsageLogHelper.AddUsageLogEntry("FileUpload", "FileSaved", true, 2, User.Identity.GetUserId(), string.Format("File {0} uploaded by {1} was saved with Id={2}.", Path.GetFileName(filePath), User.Identity.GetUserName(), fileGuid));
                        response = new HttpResponseMessage(HttpStatusCode.OK);
                        return response;
                    }
                    else
                    {
                        response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        response.Content = new StringContent("No files received", Encoding.UTF8);
                        return response;
                    }
                }
                else
                {
                    // The fault and cancel flags are added to the 500 message, and the exception
                    // and any temporary file name are logged.
                    string exMessage = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
                    ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                    UsageLogHelper.RecordFileUploadFailEvent(User.Identity.GetUserId(), fileGuid, streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : "" );
                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    response.Content = new StringContent("Upload failed." + exMessage, Encoding.UTF8);
                    return response;
                }
            });
        }
    }
}
