/*
 * Handles four multi-user-session HTTP endpoints: an anchor file upload, a machine connecting to a
 * session, a machine disconnecting from one, and a lookup of a user's 3D avatar choice. Each
 * session endpoint finds its session by name through Global.MultiUserSessionManager and answers
 * 404 when none matches. The upload path sets the session's ReceivingAnchor flag and then reads
 * the multipart body into a temporary file. It stores that file under the session's InstanceId and
 * clears the flag on every exit. The connection endpoints accept form or JSON bodies, record
 * usage-log entries, and add or remove user info on the session, keyed by MachineId. The avatar
 * endpoint reads the profile from the database and replies in JSON or XML, depending on the Accept
 * header.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using DraroTra.EFContext.Application;
using DraroTra.Logic;


namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {
        // Anchor receiving.
        [HttpPost] // POST prevents itself from being loaded by Chrome.
        [Route("Anchor/{SessionName}")]
        [Route("~/MultiUserSession/Anchor/{SessionName}")] // Restores backwards compatibility with UnityClient. 3/3/2025.
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> ReceiveAnchorForSession2(string SessionName, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // When the helper returns a response, the request is answered with it as is and
            // nothing below runs, so the session flag is not touched.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
                return response;

            #region Take care of users with wrong browser setting
            // Non-multipart bodies are rejected with 415 before the session lookup, so they never
            // set or clear ReceivingAnchor.
            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }
            #endregion

            MultiUserSession mus = Global.MultiUserSessionManager.GetSession(SessionName);
            if (mus == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                return response;
            }
            else
            {
                // If an upload for this session is already in progress, the reply is 202 Accepted
                // and this request's body is never read.
                if (mus.ReceivingAnchor)
                {
                    response = new HttpResponseMessage(HttpStatusCode.Accepted);
                    return response;
                }
            }
            // The flag is set before any disk I/O. Every exit below clears it: fault or cancel, no
            // file parts, success, and the catch block. Any new return path must also reset it, or
            // each later upload to this session gets 202.
            mus.ReceivingAnchor = true;
            #region Do upload. from https://code.msdn.microsoft.com/Receiving-MIME-Multipart-cc0b0e05
            try
            {
                // Create ...\MultiUserSessionData\ directory.
                string multiUserSessionDataDir = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData");
                // Creates the data folder on first use. A missing DataDir setting makes
                // Path.Combine above throw, which lands in the catch and gives 500.
                if (!String.IsNullOrEmpty(multiUserSessionDataDir) && !System.IO.Directory.Exists(multiUserSessionDataDir))
                {
                    System.IO.Directory.CreateDirectory(multiUserSessionDataDir);;
                }
                // Create ...\MultiUserSessionData\Anchors\ directory.
                string anchorDir = Path.Combine(multiUserSessionDataDir, "Anchors");
                if (!System.IO.Directory.Exists(anchorDir))
                {
                    System.IO.Directory.CreateDirectory(anchorDir);
                }
                // The provider writes each file part into anchorDir under a name it generates, and
                // keeps plain form fields in FormData.
                MultipartFormDataStreamProvider streamProvider = new MultipartFormDataStreamProvider(anchorDir);
                // The continuation runs once the body has been read, and its return value becomes
                // the HTTP response. Exceptions thrown inside it, such as a failing File.Copy,
                // come out of the await and reach the catch below.
                return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>((t) =>
                {
                    // A failed or cancelled read clears the flag, logs the exception and returns
                    // 500. The body shows both states, for example "Upload failed.Faulted = True,
                    // Canceled = False".
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        mus.ReceivingAnchor = false;
                        string s = $"Faulted = {t.IsFaulted}, Canceled = {t.IsCanceled}";
                        ExceptionUtility.LogExceptionToFile(t.Exception, $"upload fault/cancel");
                        UsageLogHelper.AddUsageLogEntry("MultiUserSessionAnchor", "FileUploadFailed", true, 1, User.Identity.GetUserId());
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent($@"Upload failed." + s, Encoding.UTF8);
                        return response;
                    }
                    else
                    {
                        System.Collections.Specialized.NameValueCollection formData = streamProvider.FormData;
                        var fileCount = streamProvider.FileData.Count;
                        // A multipart body holding only text fields has no file parts; it gets 400
                        // and the flag is cleared.
                        if (fileCount <= 0)
                        {
                            // Bad request. Not sure if we are going to reach inside this function
                            mus.ReceivingAnchor = false;
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent($@"No files received", Encoding.UTF8);
                            return response;
                        }

                        // do something with uploaded file
                        string LocalFileName = streamProvider.FileData[0].LocalFileName;

                        // Only the first file part is kept. It is stored under the session's
                        // InstanceId, so each session instance holds one anchor, and a new upload
                        // replaces the old one. The existing file is deleted first because
                        // File.Copy without an overwrite flag throws when the target exists.
                        string savedAnchorFilePath = Path.Combine(anchorDir, mus.InstanceId);
                        if (File.Exists(savedAnchorFilePath))
                        {
                            File.Delete(savedAnchorFilePath);
                        }
                        File.Copy(LocalFileName, savedAnchorFilePath);
                        // Removes the temporary file named by the provider once its content has
                        // been copied to the session's anchor path.
                        System.IO.File.Delete(LocalFileName);

                        // Success path: the flag is cleared, a usage entry naming the caller and
                        // session is logged, a session event is recorded and the reply body is
                        // "Ok".
                        mus.ReceivingAnchor = false;
                        string message = $"User {User.Identity.GetUserId()} uploaded an Anchor for MultiUserSession {SessionName}.";
                        UsageLogHelper.AddUsageLogEntry("MultiUserSessionAnchor", "FileUpload", true, 1, User.Identity.GetUserId(), message);
                        mus.LogAnEvent("Anchor", "Received", null);
                        string reply = $@"Ok";
                        response = new HttpResponseMessage(HttpStatusCode.OK);
                        response.Content = new StringContent(reply, Encoding.UTF8);
                        return response;// from .ContinueWith()
                    }
                });

            }
            catch (Exception e)
            {
                // Catches errors from directory creation, from reading the body and from the
                // continuation; it clears the flag, logs the full exception text and returns a
                // generic 500.
                mus.ReceivingAnchor = false;
                string exceptionStr = ExceptionUtility.WriteExceptionToString(e);
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionAnchor", "UploadError", true, 2, User.Identity.GetUserId(), $@"Exception raised during upload handling. {exceptionStr}");
                // if something goes wrong, strange POST requests are returning via here. 
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent("Server side error", Encoding.UTF8);
                return response;
            }
            #endregion



        }

        // AcceptUserConnectionConfirmation
        [HttpPost] // POST prevents itself from being loaded by Chrome.
        [Route("UserConnection")]
        [Route("~/MultiUserSession/UserConnection")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage AcceptConnectionConfirmation(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // Used to verify content type 
            // - if != null, then the caller should give content(-type) for the user info.

            var contentType = request.Content.Headers.ContentType;
            // A missing Content-Type header gives an empty media type, so such a body is neither
            // treated as JSON nor rejected here.
            string mediaType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";
            NameValueCollection formData = null;
            // The body is parsed as form data or as JSON. Any other content type leaves formData
            // null, and that null is passed as is to GetValuesFromNvc below.
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == @"application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            string UserName = WebApiHelper.GetValuesFromNvc(formData, "Name").FirstOrDefault();
            string Email = WebApiHelper.GetValuesFromNvc(formData, "Email").FirstOrDefault();
            if (Email != null)
            {
                Email = Email.ToLower().Trim().Trim(new char[] { '\uFEFF', '\u200B' });//remove Zero Width No-Break Space (U+FEFF). \uFEFF is often present at the beginning of a UTF-8 file as a "signature". \u200B is zero-with Whitespace https://www.compart.com/en/unicode/U+200B
            }
            string MachineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            string MachineType = WebApiHelper.GetValuesFromNvc(formData, "MachineType").FirstOrDefault();
            string SessionName = WebApiHelper.GetValuesFromNvc(formData, "SessionName").FirstOrDefault();

            bool validInput = true;
            // Only MachineId and SessionName are required; Name, Email and MachineType may be
            // absent or blank.
            if (String.IsNullOrWhiteSpace(MachineId) || String.IsNullOrWhiteSpace(SessionName))
            {
                validInput = false;
            }

            if (validInput)
            {
                MultiUserSession mus = Global.MultiUserSessionManager.GetSession(SessionName);
                if (mus != null)
                {

                    // The email from the body is replaced with the authenticated user's name
                    // before it is stored and logged. The body value is only seen in the not-found
                    // log entry below.
                    Email = User.Identity.GetUserName();

                    // Set the user info stuff.
                    mus.AddUserInfo(UserName, Email, MachineId, MachineType);

                    UsageLogHelper.AddUsageLogEntry("MultiUserSession", "UserConnection", true, 2, User.Identity.GetUserId(), $"MachineId={MachineId}, MachineType={MachineType}, SessionName={SessionName}, name={UserName}, email={Email}");
                    // The session event carries only the MachineId, which is also the key
                    // RemoveUserInfo uses on disconnect.
                    mus.LogAnEvent("UserConnection", "Connection", $"MachineId={MachineId}");
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent("Ok", Encoding.UTF8);

                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("MultiUserSession", "UserConnectionFail", true, 2, User.Identity.GetUserId(), $"SessionName={SessionName} not found. MachineId={MachineId}, MachineType={MachineType}, name={UserName}, email={Email}");
                    // An unknown session name gets 404 with no body.
                    response = new HttpResponseMessage(HttpStatusCode.NotFound);
                }
            }
            else
            {
                // Should give a reason...
                string clientResponse = $"Request was missing required form data: {(String.IsNullOrWhiteSpace(MachineId) ? " MachineId" : null)}{(String.IsNullOrWhiteSpace(MachineType) ? " MachineType" : null)}{(String.IsNullOrWhiteSpace(SessionName) ? " SessionName" : null)}";
                UsageLogHelper.AddUsageLogEntry("MultiUserSession", "UserConnectionFail", true, 2, User.Identity.GetUserId(), clientResponse);
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input. " + clientResponse);
            }
            return response;
        }

        // AcceptUserDisconnctionConfirmation
        [HttpDelete]
        [Route("UserConnection")]
        [Route("~/MultiUserSession/UserConnection")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage AcceptDisconnectionConfirmation(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // Used to verify content type 
            // - if != null, then the caller should give content(-type) for the user info.

            var contentType = request.Content.Headers.ContentType;
            string mediaType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";
            NameValueCollection formData = null;
            // Parses the body the same way as the connection endpoint, so the same form or JSON
            // field names apply.
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == @"application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            string UserName = WebApiHelper.GetValuesFromNvc(formData, "Name").FirstOrDefault();
            string Email = WebApiHelper.GetValuesFromNvc(formData, "Email").FirstOrDefault();
            if (Email != null)
            {
                // Same normalisation as on connect, but here the body's email is kept and goes
                // into the log entries unchanged.
                Email = Email.ToLower().Trim().Trim(new char[] { '\uFEFF', '\u200B' });//remove Zero Width No-Break Space (U+FEFF). \uFEFF is often present at the beginning of a UTF-8 file as a "signature". \u200B is zero-with Whitespace https://www.compart.com/en/unicode/U+200B
            }
            string MachineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            string MachineType = WebApiHelper.GetValuesFromNvc(formData, "MachineType").FirstOrDefault();
            string SessionName = WebApiHelper.GetValuesFromNvc(formData, "SessionName").FirstOrDefault();

            bool validInput = true;
            // As on connect, only MachineId and SessionName decide whether the request is valid.
            if (String.IsNullOrWhiteSpace(MachineId) || String.IsNullOrWhiteSpace(SessionName))
            {
                validInput = false;
            }

            if (validInput)
            {
                MultiUserSession mus = Global.MultiUserSessionManager.GetSession(SessionName);
                if (mus != null)
                {

                    // User info is removed by MachineId alone; the name, email and machine type in
                    // the body only appear in the log entry.
                    mus.RemoveUserInfo(MachineId);

                    UsageLogHelper.AddUsageLogEntry("MultiUserSession", "UserDisconnection", true, 2, User.Identity.GetUserId(), $"MachineId={MachineId}, MachineType={MachineType}, SessionName={SessionName}, name={UserName}, email={Email}");
                    mus.LogAnEvent("UserConnection", "Disconnection", $"MachineId={MachineId}");
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent("Ok", Encoding.UTF8);

                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("MultiUserSession", "UserDisconnectionFail", true, 2, User.Identity.GetUserId(), $"SessionName={SessionName} not found. MachineId={MachineId}, MachineType={MachineType}, name={UserName}, email={Email}");
                    response = new HttpResponseMessage(HttpStatusCode.NotFound);
                }
            }
            else
            {
                // Should give a reason...
                string clientResponse = $"Request was missing required form data: {(String.IsNullOrWhiteSpace(MachineId) ? " MachineId" : null)}{(String.IsNullOrWhiteSpace(SessionName) ? " SessionName" : null)}";
                // Bad disconnect requests are logged under the same "UserConnectionFail" action as
                // bad connect requests.
                UsageLogHelper.AddUsageLogEntry("MultiUserSession", "UserConnectionFail", true, 2, User.Identity.GetUserId(), clientResponse);
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input. " + clientResponse);
            }
            return response;
        }


        [HttpGet]
        [Route("Avatar")]
        [Route("~/MultiUserSession/Avatar")]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetUserAvatarChoice(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // The reply is XML by default. It becomes JSON when any Accept entry is exactly
            // application/json, whatever its position or quality value.
            string mimeType = "application/xml";
            if (request.Headers.Accept != null)
            {
                // dev note: request.Headers.Accept.FirstOrDefault().MediaType doesn't work. it still gives application/xml...

                if (request.Headers.Accept.Where(a => a.MediaType == @"application/json").Any())
                    mimeType = @"application/json";
            }

            // A one-row table with two string columns is used by both output formats; the XML
            // branch reads the columns in the order they are added here.
            DataTable user_avatarTable = new DataTable("Avatars");
            user_avatarTable.Columns.Add("Avatar", typeof(string));
            user_avatarTable.Columns.Add("Colour", typeof(string));

            // The query key is matched case-insensitively. When no email parameter is present,
            // FirstOrDefault yields a default pair, so Email is null.
            var Email = request.GetQueryNameValuePairs().Where(a => a.Key.ToLower() == "email").FirstOrDefault().Value;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Users with this email are joined to UserProfiles on the shared Id, and the first
                // profile is taken; despite its name, userId holds that profile.
                var userId = context.Users.Where(u => u.Email == Email).Join(context.UserProfiles, u => u.Id, p => p.Id, (u, p) => p).FirstOrDefault(); // only one should give back. Email registration... shouldn't allow you to register with an existing (User) email.

                if (userId != null)
                {
                    DataRow row_data = user_avatarTable.Rows.Add();

                    row_data["Avatar"] = userId.Avatar3D;
                    row_data["Colour"] = userId.Avatar3DColour;
                }
                // When userId is null, the check short-circuits, so Rows[0] is only read after a
                // row was added. No profile, or a blank Avatar3D, gives 204 with an explanatory
                // text body, and a usage entry is logged.
                if (userId == null || String.IsNullOrWhiteSpace(user_avatarTable.Rows[0]["Avatar"].ToString()))
                {
                    response = new HttpResponseMessage(HttpStatusCode.NoContent);
                    string reply = String.Format("Couldn't find 3D avatar choice for user.");
                    UsageLogHelper.AddUsageLogEntry("MultiUserSessionAvatarChoice", "GetFail", true, 1, User.Identity.GetUserId(), reply);
                    response.Content = new StringContent(reply, Encoding.UTF8);
                    return response;
                }
            }

            // Reached only when a row exists, so both branches can read Rows[0].
            if (mimeType.Contains("application/json"))
            {
                string reply = JsonHelper.SerializeDataTableAsJsonString(user_avatarTable, false, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(reply, Encoding.UTF8, "application/json");
            }
            else
            {
                // dataTable to xml 
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                // The XML has an AvatarInfo root, with one child per table column in column order
                // (Avatar, then Colour). Each child is built by XmlHelper.CreateElement from the
                // column name and the row's value.
                var elemMain = xDoc.CreateElement("AvatarInfo");
                xDoc.AppendChild(elemMain);


                foreach (DataColumn col in user_avatarTable.Columns)
                {
                    System.Xml.XmlElement el = XmlHelper.CreateElement(xDoc, col.ColumnName, user_avatarTable.Rows[0][col].ToString());

                    elemMain.AppendChild(el);

                }

                // The document is written out as UTF-8 text and sent with an application/xml
                // content type.
                string reply = XmlHelper.WriteXmlToString(xDoc, Encoding.UTF8);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(reply, Encoding.UTF8, "application/xml");
            }

            return response;
        }


    }
}
