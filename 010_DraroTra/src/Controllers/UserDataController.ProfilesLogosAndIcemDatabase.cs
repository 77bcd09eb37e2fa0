/*
 * Exposes Web API endpoints for five jobs: editing a user's profile, reading and writing a 3D
 * avatar descriptor, serving file-conversion logs to administrators, managing a single company
 * logo PNG, and serving an ICEM database file with its metadata. The profile and avatar setters
 * share one pipeline. They allow only the owner or an Admin, parse the body as form or JSON data
 * into a NameValueCollection, and rewrite the avatar into comma-separated Key=Value pairs with
 * Colour split into its own column. They then save to UserProfiles and write a usage-log entry.
 * The file endpoints build their paths under the DataDir app setting, and the logo upload and
 * delete update Global.CustomerLogoChangeDateTime.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Results;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.Logic;

namespace DraroTra.Controllers
{

    public partial class UserDataController : ApiController
    {
        //-----------------------------------------------

        [HttpPost]
        [Route("{id}/EditUserProfile")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditUserProfile(HttpRequestMessage request, string id)
        {
            // Each guard below returns early with its own response, so this variable only stays
            // null until one of them fires or the work finishes.
            HttpResponseMessage response = null;

            // A non-null result means the caller must be turned away; null means the request may
            // continue.
            response = WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null)
            {
                return response;
            }
            // Only the profile's owner or an Admin may edit it, and anyone else gets 403 before
            // the body is even read.
            if ((this.User.Identity.GetUserId() != id) && (!this.User.IsInRole("Admin")))
            {
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }
            // A missing Content-Type becomes an empty string. A body that is neither form data nor
            // JSON leaves formData null, so every field lookup below runs against a null
            // collection.
            string mimeType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection formData = null;
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mimeType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Only the first value is kept when a key repeats in the body.
            var vAvatar = WebApiHelper.GetValuesFromNvc(formData, "Avatar").FirstOrDefault();
            var vContactName = WebApiHelper.GetValuesFromNvc(formData, "ContactName").FirstOrDefault();
            var vCompanyName = WebApiHelper.GetValuesFromNvc(formData, "CompanyName").FirstOrDefault();
            var vDepartment = WebApiHelper.GetValuesFromNvc(formData, "Department").FirstOrDefault();
            var vAvatar3d = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D").FirstOrDefault();
            var vAvatar3dColour = WebApiHelper.GetValuesFromNvc(formData, "Avatar3DColour").FirstOrDefault();

            // TryParse leaves the flag false when the setting is absent or not a boolean, so
            // company names stay editable by default.
            var segregateUsersByCompanyString = System.Configuration.ConfigurationManager.AppSettings["SegregateUsersByCompany"];
            bool segregateUsersByCompany = false;
            Boolean.TryParse(segregateUsersByCompanyString, out segregateUsersByCompany);
            
            // Strips a trailing underscore, digits and .png from the avatar name, so for example
            // "n4_128.png" becomes "n4". The greedy group keeps everything before the last such
            // suffix.
            Regex pngRemover = new Regex(@"(.*)_\d+\.png");

            Match pngMatch = pngRemover.Match(vAvatar ?? "");
            if (pngMatch.Success)
            {
                vAvatar = pngMatch.Groups[1].Value;
            }

            // A blank avatar, including one that was only a suffix, falls back to "n1".
            if (string.IsNullOrWhiteSpace(vAvatar))
            {
                vAvatar = "n1";
            }

            // With no ready-made Avatar3D string, one is assembled from separate fields. Sending
            // only Avatar3D_Gender=Female yields "Gender=Female,Headwear=none,Eyewear=none".
            // Unlike SetUser3dAvatar, no Head or Body fields are read here.
            if (string.IsNullOrWhiteSpace(vAvatar3d))
            {
                vAvatar3d = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D_Gender").FirstOrDefault();
                string headWear = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D_Headwear").FirstOrDefault();
                string eyeWear = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D_Eyewear").FirstOrDefault();
                vAvatar3d = string.IsNullOrWhiteSpace(vAvatar3d) ? "Neutral" : vAvatar3d;
                headWear = string.IsNullOrWhiteSpace(headWear) ? "none" : headWear;
                eyeWear = string.IsNullOrWhiteSpace(eyeWear) ? "none" : eyeWear;

                vAvatar3d = $"Gender={vAvatar3d},Headwear={headWear},Eyewear={eyeWear}";
            }
            else
            {
                // A supplied string is parsed into key/value pairs so duplicates collapse and any
                // embedded Colour can be moved into its own column.
                NameValueCollection a3dData = new NameValueCollection();

                if (vAvatar3d != null)
                {
                    var tokenSplitters = new char[] { ',' };

                    // RemoveEmptyEntries drops the empty pieces produced by ",," or by a leading
                    // or trailing comma.
                    var tokens = vAvatar3d.Split(tokenSplitters, StringSplitOptions.RemoveEmptyEntries);

                    // Key and value are runs without '=' and the match is anchored at the token's
                    // end. So "a=b=c" yields key "b" and value "c", while tokens with no '=' or a
                    // trailing '=' are skipped.
                    Regex findKeyValueRegex = new Regex("([^=]+)=([^=]+)$");

                    foreach (string token in tokens)
                    {
                        Match isKeyValue = findKeyValueRegex.Match(token);

                        if (isKeyValue.Success)
                        {
                            var key = isKeyValue.Groups[1].Value;
                            var value = isKeyValue.Groups[2].Value;

                            // A repeated key overwrites the earlier value but keeps its first
                            // position in the collection.
                            if (!(a3dData.AllKeys.Contains(key)))
                                a3dData.Add(key, value);
                            else
                                a3dData[key] = value;
                        }
                    }

                }
                
                // If somehow the colour got into the a3dData values (Likely case for pre 2022.1.9107 clients), and the vAvatar3dColour wasn't passed, then lets try get the colour from the a3dData, then remove the colour if present.
                if ( string.IsNullOrWhiteSpace(vAvatar3dColour) && a3dData.AllKeys.Contains("Colour") )
                {
                    // An embedded Colour is only a fallback, so an explicit Avatar3DColour field
                    // takes precedence over it.
                    vAvatar3dColour = a3dData["Colour"];
                }

                // Rebuilds the string in first-seen key order and leaves out Colour. For example,
                // "Gender=Male,Colour=red,Gender=Female" becomes "Gender=Female", and the colour
                // becomes "red" when no separate colour was sent.
                vAvatar3d = "";
                for (int keyIndex = 0; keyIndex < a3dData.Count; keyIndex++)
                {
                    if (string.Compare(a3dData.AllKeys[keyIndex], "Colour") != 0)
                    {
                        if (vAvatar3d.Length > 0)
                        {
                            vAvatar3d += ",";
                        }
                        vAvatar3d = vAvatar3d + a3dData.AllKeys[keyIndex] + "=" + a3dData[keyIndex];
                    }
                }
            }


            // The profile row is updated only if it exists. The usage log and the 200 response
            // below happen either way.
            using (ApplicationDbContext dbCtx = new ApplicationDbContext())
            {

                var matchingProfile = dbCtx.UserProfiles.Where(p => p.Id == id).FirstOrDefault();
                if (matchingProfile != null)
                {
                    matchingProfile.Avatar = vAvatar;
                    matchingProfile.ContactName = vContactName;
                    // When segregation is on, the submitted company name is ignored for storage
                    // but still appears in the log message.
                    if (!segregateUsersByCompany)
                        matchingProfile.CompanyName = vCompanyName;
                    matchingProfile.Department = vDepartment;
                    matchingProfile.Avatar3D = vAvatar3d;
                    matchingProfile.Avatar3DColour = vAvatar3dColour;

                    dbCtx.SaveChanges();
                }

                // The email is looked up only for the log text and may be null when no user has
                // this id.
                var userEmail = dbCtx.Users.Where(u => u.Id == id).Select(u => u.Email).FirstOrDefault();

                var logMessage = $"Profile for {userEmail} was updated. Avatar={vAvatar} ContactName={vContactName} CompanyName={vCompanyName} Department={vDepartment}, a3d=\"{vAvatar3d}\" a3dc={vAvatar3dColour}";
                // The entry is attributed to the caller, which may be an Admin editing someone
                // else's profile.
                UsageLogHelper.AddUsageLogEntry("UserProfile", "Edit", true, 2, this.User.Identity.GetUserId(), logMessage);

                response = new HttpResponseMessage(HttpStatusCode.OK);
            }

            return response;
        }

        [HttpGet]
        [Route("{id}/3davatar")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetUser3dAvatar(HttpRequestMessage request, string id)
        {
            HttpResponseMessage response = null;

            // Reading needs only a signed-in caller; unlike the setters, there is no owner or
            // Admin check.
            response = WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null)
            {
                return response;
            }

            // The variable stays null when there is no profile row, or when the row has no
            // Avatar3D and no colour. Both cases end in 404.
            string avatar3D = null;

            using (ApplicationDbContext dbCtx = new ApplicationDbContext())
            {

                var element = dbCtx.UserProfiles.Where(a => a.Id == id).FirstOrDefault();
                if (element != null)
                {
                    avatar3D = element.Avatar3D;
                    if (!string.IsNullOrWhiteSpace(element.Avatar3DColour))
                    {
                        // Re-attaches the separately stored colour, reversing the setters' split.
                        // "Gender=Male,Head=true" with colour "red" becomes
                        // "Gender=Male,Head=true,Colour=red", and an empty descriptor gives just
                        // "Colour=red".
                        avatar3D = $"{avatar3D}{(!string.IsNullOrWhiteSpace(avatar3D) ? "," : "")}Colour={element.Avatar3DColour}";
                    }
                }
            }

            if (avatar3D != null)
            {
                response = new HttpResponseMessage(HttpStatusCode.OK);
                // The descriptor is returned as plain UTF-8 text, not JSON.
                response.Content = new StringContent(avatar3D, Encoding.UTF8);
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return response;
        }


        [HttpPost]
        [Route("{id}/3davatar")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage SetUser3dAvatar(HttpRequestMessage request, string id)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null)
            {
                return response;
            }
            // This uses the same owner-or-Admin rule as EditUserProfile.
            if ((this.User.Identity.GetUserId() != id) && (!this.User.IsInRole("Admin")))
            {
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }
            string mimeType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection formData = null;
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mimeType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            var vAvatar3dColour = WebApiHelper.GetValuesFromNvc(formData, "Avatar3DColour").FirstOrDefault();
            var vAvatar3d = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D").FirstOrDefault();

            // This fallback also fills Head and Body, defaulting them to "false". Sending only
            // Avatar3D_Gender=Male gives
            // "Gender=Male,Head=false,Body=false,Headwear=none,Eyewear=none".
            if (string.IsNullOrWhiteSpace(vAvatar3d))
            {
                string gender = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D_Gender").FirstOrDefault();
                string head = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D_Head").FirstOrDefault();
                string body = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D_Body").FirstOrDefault();
                string headWear = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D_Headwear").FirstOrDefault();
                string eyeWear = WebApiHelper.GetValuesFromNvc(formData, "Avatar3D_Eyewear").FirstOrDefault();
                gender = string.IsNullOrWhiteSpace(gender) ? "Neutral" : gender;
                head = string.IsNullOrWhiteSpace(head) ? "false" : head;
                body = string.IsNullOrWhiteSpace(body) ? "false" : body;
                headWear = string.IsNullOrWhiteSpace(headWear) ? "none" : headWear;
                eyeWear = string.IsNullOrWhiteSpace(eyeWear) ? "none" : eyeWear;

                vAvatar3d = $"Gender={gender},Head={head},Body={body},Headwear={headWear},Eyewear={eyeWear}";
            }
            else
            {
                // This parse and rebuild is the same as in EditUserProfile: later duplicates win,
                // first-seen order is kept, and Colour is moved out of the string.
                NameValueCollection a3dData = new NameValueCollection();
                
                if (vAvatar3d != null)
                {
                    var tokenSplitters = new char[] { ',' };

                    var tokens = vAvatar3d.Split(tokenSplitters, StringSplitOptions.RemoveEmptyEntries);

                    Regex findKeyValueRegex = new Regex("([^=]+)=([^=]+)$");
                    
                    foreach (string token in tokens)
                    {
                        Match isKeyValue = findKeyValueRegex.Match(token);

                        if (isKeyValue.Success)
                        {
                            var key = isKeyValue.Groups[1].Value;
                            var value = isKeyValue.Groups[2].Value;

                            if (!(a3dData.AllKeys.Contains(key)))
                                a3dData.Add(key, value);
                            else
                                a3dData[key] = value;
                        }
                    }

                }

                // If somehow the colour got into the a3dData values (Likely case for pre 2022.1.9107 clients), and the vAvatar3dColour wasn't passed, then lets try get the colour from the a3dData, then remove the colour if present.
                if ( string.IsNullOrWhiteSpace(vAvatar3dColour) && a3dData.AllKeys.Contains("Colour") )
                {
                    vAvatar3dColour = a3dData["Colour"];
                }

                vAvatar3d = "";
                for (int keyIndex = 0; keyIndex < a3dData.Count; keyIndex++)
                {
                    if (string.Compare(a3dData.AllKeys[keyIndex], "Colour") != 0)
                    {
                        if (vAvatar3d.Length > 0)
                        {
                            vAvatar3d += ",";
                        }
                        vAvatar3d = vAvatar3d + a3dData.AllKeys[keyIndex] + "=" + a3dData[keyIndex];
                    }
                }

            }

            // Only the two avatar columns are written, leaving the other profile fields untouched.
            using (ApplicationDbContext dbCtx = new ApplicationDbContext())
            {
                var matchingProfile = dbCtx.UserProfiles.Where(p => p.Id == id).FirstOrDefault();
                if (matchingProfile != null)
                {
                    matchingProfile.Avatar3D = vAvatar3d;
                    matchingProfile.Avatar3DColour = vAvatar3dColour;

                    dbCtx.SaveChanges();
                }

                var userEmail = dbCtx.Users.Where(u => u.Id == id).Select(u => u.Email).FirstOrDefault();

                var logMessage = $"Profile for {userEmail} was updated. a3d=\"{vAvatar3d}\" a3dc={vAvatar3dColour}";
                // This is logged under a separate action name so avatar-only changes can be told
                // apart from full profile edits.
                UsageLogHelper.AddUsageLogEntry("UserProfile", "Edit3DAvatar", true, 2, this.User.Identity.GetUserId(), logMessage);

                response = new HttpResponseMessage(HttpStatusCode.OK);
            }

            return response;
        }
        //-----------------------------------------------

        [HttpGet]
        [Route("ViewConversionLog/{modelId}/{type}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetSavedFileConversionLogFile(HttpRequestMessage request,string modelId, string type)
        {
            HttpResponseMessage response = null;

            // Only Admin or SubAdmin callers may read conversion logs.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(this.User, new String[] { "Admin", "SubAdmin" } );
            if (response != null)
            {
                return response;
            }

            String rawVideoResponse = null;
            // Lower-casing makes the type segment case-insensitive, so "PROG" works the same as
            // "prog".
            type = type.ToLower();
            // Each model's logs sit in their own folder under DataDir/Logs/FileConversion. If that
            // folder is missing, Directory.GetFiles throws for prog and screen, while diag falls
            // through to 404.
            var baseDir = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "Logs", "FileConversion",modelId );
            string targetFileName = null;
            switch( type)
            {
                case "prog":
                    // This takes the first file whose name ends in _p1.prog. Directory.GetFiles
                    // gives no ordering guarantee if several match.
                    targetFileName = Directory.GetFiles(baseDir).Where(a => a.EndsWith("_p1.prog")).FirstOrDefault();
                    break;
                case "screen":
                    targetFileName = Directory.GetFiles(baseDir).Where(a => a.EndsWith(".SCREEN.prog")).FirstOrDefault();
                    break;
                case "diag":
                    // The diagnostic log has a fixed name, so existence is checked below rather
                    // than by listing the folder.
                    targetFileName = Path.Combine(baseDir, "tpmrun.txt");
                    break;
                // Any other type leaves the name null, which produces 404.
                default:
                    targetFileName = null;
                    break;
            }

            if (targetFileName != null && File.Exists(targetFileName) )
            {
                // The whole file is read into memory as text and returned as UTF-8.
                rawVideoResponse = File.ReadAllText(targetFileName);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(rawVideoResponse, Encoding.UTF8);
                return response;
            }
            response = new HttpResponseMessage(HttpStatusCode.NotFound);
            return response;
        }



        //--------------------------

        [HttpHead]
        [HttpGet]
        [Route("CompanyLogo")]
        [Route("CompanyLogo.png")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetLogoImage(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // No sign-in check is made, so the logo is served to any caller. Its path is fixed
            // under DataDir/UserData/CompanyLogo.
            var targetFileName = Path.Combine(Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"],"UserData", "CompanyLogo"), "Logo.png");
            if ( targetFileName != null && File.Exists(targetFileName))
            {
                response = new HttpResponseMessage(HttpStatusCode.OK);
                // The response is publicly cacheable for 30 days, so clients may keep showing an
                // older logo that long after it changes.
                response.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { Private = false, MaxAge = new TimeSpan(30, 0, 0, 0) };
                // The GET branch sends the full PNG bytes.
                if (request.Method == HttpMethod.Get)
                {
                    Byte[] robj;
                    robj = File.ReadAllBytes(targetFileName);
                    response.Content = new ByteArrayContent(robj);
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                }
                else if (request.Method == HttpMethod.Head)
                {
                    // HEAD sends an empty body but sets Content-Length to the real file size, so
                    // clients can check for the logo without downloading it.
                    FileInfo fi = new FileInfo(targetFileName);
                    response.Content = new ByteArrayContent(new byte[0]);
                    response.Content.Headers.ContentLength = fi.Length;
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                }
            }
            else 
            {
                // With no logo on disk, both GET and HEAD return 404.
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return response;
        }


        [HttpPost]
        [Route("CompanyLogo")]
        [Route("CompanyLogo.png")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> SetLogoImage(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null)
            {
                return response;
            }
            // Only Admins may replace the logo, and this is checked after the sign-in check.
            if (!this.User.IsInRole("Admin"))
            {
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }

            //Check that the sent content is of correct MimeType.
            if (!request.Content.IsMimeMultipartContent())
            {
                //Otherwise return a 415: Unsupported Media Type (signalling HTTP/1.1 that something was wrong with the request data)
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }


            // The upload target is the same folder that GetLogoImage reads from.
            var dataDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];
            string logoDir = Path.Combine(dataDir,  "UserData", "CompanyLogo");

            // The folder is created first because the stream provider writes the uploaded parts
            // straight into it.
            if (!Directory.Exists(logoDir))
            {
                Directory.CreateDirectory(logoDir);
            }

            // The provider saves each file part to disk under a generated name in logoDir. The
            // part is renamed only after it has been received in full.
            var streamProvider = new MultipartFormDataStreamProvider(logoDir);
            // ContinueWith runs whether the read succeeded, failed or was cancelled. Errors are
            // therefore turned into responses inside the lambda, and the awaited value is the
            // lambda's response.
            return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(t =>
            {


                // On failure, the exception is written to the file log, an upload-fail event is
                // recorded with the first saved part's name if there is one, and 500 is returned.
                if (t.IsFaulted || t.IsCanceled)
                {
                    var responseString = $"Faulted = {t.IsFaulted}, Canceled = {t.IsCanceled}";
                    ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                    UsageLogHelper.RecordFileUploadFailEvent(this.User.Identity.GetUserId(), null, streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : "");
                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    response.Content = new StringContent("Upload failed."+ responseString, Encoding.UTF8 );
                    return response;
                }

                // A multipart body without any file parts is rejected with 400.
                if (streamProvider.FileData.Count <= 0)
                {
                    response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response.Content = new StringContent("No files received", Encoding.UTF8);
                    return response;
                }
                // Only the first file part becomes the logo.
                var newFile = streamProvider.FileData[0].LocalFileName;
                var targetLogoImage = Path.Combine(logoDir, "Logo.png");
                // The old logo is deleted first because the two-argument File.Copy throws when the
                // target already exists. It is only deleted if the new file is actually present,
                // so a missing upload does not remove the current logo.
                if (File.Exists(newFile) && File.Exists(targetLogoImage))
                {
                    File.Delete(targetLogoImage);
                }

                // The temporary part is copied to the fixed name and then removed, leaving only
                // Logo.png in the folder from this upload.
                File.Copy(newFile, targetLogoImage);
                File.Delete(newFile);

                // The change time is taken from the saved file's last-write time and stored
                // globally.
                Global.CustomerLogoChangeDateTime = File.GetLastWriteTime(targetLogoImage);

                // The log records the generated temporary name and the uploader's user name.
                UsageLogHelper.AddUsageLogEntry("CustomerLogo", "FileSaved", true, 2, this.User.Identity.GetUserId(), $"File {Path.GetFileName(newFile)} uploaded by {this.User.Identity.GetUserName()} was saved as logo.");

                response = new HttpResponseMessage(HttpStatusCode.OK);
                return response;
            });
        }


        [HttpDelete]
        [Route("CompanyLogo")]
        [Route("CompanyLogo.png")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteLogoImage(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // Deletion checks only for the Admin role.
            if (!this.User.IsInRole("Admin"))
            {
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }

            var userId = this.User.Identity.GetUserId();

            var targetFileName = Path.Combine(Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "UserData", "CompanyLogo"), "Logo.png");
            // If there is no logo to remove, the response is 404.
            if (targetFileName != null && File.Exists(targetFileName))
            {
                try
                {
                    // A failed delete is logged as DeleteFail but still answers 200. The global
                    // change time is updated only when the delete succeeds, using the current time
                    // because no file remains to read it from.
                    File.Delete(targetFileName);
                    UsageLogHelper.AddUsageLogEntry("CompanyLogo", "Deleted", true, 1, userId, "");
                    Global.CustomerLogoChangeDateTime = DateTime.Now;
                }
                catch
                {
                    UsageLogHelper.AddUsageLogEntry("CompanyLogo", "DeleteFail", true, 1, userId, "");
                }

                response = new HttpResponseMessage(HttpStatusCode.OK);
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return response;
        }


        //--------------------------

        //--------------------------

        [HttpHead]
        [HttpGet]
        [Route("databaseicem")]
        [Route("database.icem")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetIcemMaterialDatabaseFile(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // The ICEM database is served from a fixed path with no sign-in check.
            var targetFileName = Path.Combine(Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "UserData", "ICEM"), "database.icem");
            if (targetFileName != null && File.Exists(targetFileName))
            {

                response = new HttpResponseMessage(HttpStatusCode.OK);
                // HEAD gets a 200 status with no content headers, unlike the logo endpoint, which
                // reports the length.
                if (request.Method == HttpMethod.Get)
                {
                    Byte[] robj;
                    robj = File.ReadAllBytes(targetFileName);
                    response.Content = new ByteArrayContent(robj);
                    // The whole file is loaded into memory, and its byte count is sent as
                    // Content-Length.
                    response.Content.Headers.ContentLength = robj.LongLength;
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    // The attachment disposition makes browsers save the file as database.icem
                    // rather than display it.
                    response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = Path.GetFileName(targetFileName) // Optional: Specify the file name
                    };
                }
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return response;
        }

        [HttpGet]
        [Route("databaseinfo")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetIcemMaterialDatabaseFileInfo(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // This reads the same path as the download endpoint, so a 404 here matches a 404
            // there.
            var targetFileName = Path.Combine(Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "UserData", "ICEM"), "database.icem");
            if (targetFileName != null && File.Exists(targetFileName))
            {
                response = new HttpResponseMessage(HttpStatusCode.OK);
                if (request.Method == HttpMethod.Get)
                {
                    FileInfo fileInfo = new FileInfo(targetFileName);

                    // Builds a one-row table with the file's name, size in bytes and last write
                    // time, which DataTableToJsonResponse turns into the JSON reply.
                    DataTable damageInfoDataTable = new DataTable()
                    {
                        Columns = { { "Name", typeof(string) }, { "Size", typeof(long) },{ "Date", typeof(DateTime) } }
                    };
                    var fileRow = damageInfoDataTable.Rows.Add();
                    fileRow["Name"] = fileInfo.Name;
                    fileRow["Size"] = fileInfo.Length;
                    fileRow["Date"] = fileInfo.LastWriteTime;

                    response = WebApiHelper.DataTableToJsonResponse(damageInfoDataTable, false, 0, true);
                }
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return response;
        }

        //--------------------------

    }
}
