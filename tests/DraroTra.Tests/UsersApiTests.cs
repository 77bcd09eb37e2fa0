/*
 * Drives the user-data, folder, project, profile, server-file and layout endpoints over HTTP as
 * clients in different roles, then checks status codes, response bodies and the database rows
 * behind them. Call supplies extension methods that turn flat name, value arrays into form or
 * multipart requests and read the answers back as text or JSON. Each test opens one ApiHost per
 * role inside using blocks and often confirms an effect through a fresh ApplicationDbContext
 * rather than through the API. The user-creation test runs NewUserRun in a separate AppDomain,
 * which reports failure as a returned string.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json.Linq;
using Xunit;

// Sends a request through ApiHost: form fields as name, value pairs; JSON is asked for.
static class Call
{
    /// <summary>
    /// The form is read in pairs, form.Length / 2 of them: ("Name", "Parts") gives one pair, sent
    /// as Name=Parts. A trailing odd name is dropped. A repeated name makes ToDictionary throw
    /// before anything is sent.
    /// </summary>
    public static HttpResponseMessage Send(this ApiHost host, string method, string path, params string[] form)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        // JSON is requested because Json() parses the body of these answers.
        request.Headers.Accept.ParseAdd("application/json");
        // When no fields are given, no content is attached, which is how the GET and bodiless
        // DELETE calls are made. With four entries, i runs over 0 and 1, so the keys are form[0]
        // and form[2].
        if (form.Length > 0) request.Content = new FormUrlEncodedContent(Enumerable.Range(0, form.Length / 2).ToDictionary(i => form[2 * i], i => form[2 * i + 1]));
        // Blocks on .Result, so a failed send surfaces as an AggregateException in the calling
        // test.
        return host.Client.SendAsync(request).Result;
    }
    // POST of a multipart form with one file under "files[]".
    public static HttpResponseMessage Upload(this ApiHost host, string path, string fileName, byte[] data, params string[] form)
    {
        var content = new MultipartFormDataContent();
        // Fields go in before the file part and are stepped by two. An odd count reads past the
        // end and throws IndexOutOfRangeException.
        for (int i = 0; i < form.Length; i += 2) content.Add(new StringContent(form[i + 1]), form[i]);
        var file = new ByteArrayContent(data);
        // Name and FileName are written with their own quotes into the Content-Disposition header
        // of the single file part.
        file.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { Name = "\"files[]\"", FileName = "\"" + fileName + "\"" };
        content.Add(file);
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        request.Headers.Accept.ParseAdd("application/json");
        return host.Client.SendAsync(request).Result;
    }
    /// <summary>
    /// Yields null when the response has no content.
    /// </summary>
    public static string Body(this HttpResponseMessage response) { return response.Content?.ReadAsStringAsync().Result; }
    public static JToken Json(this HttpResponseMessage response) { return JToken.Parse(response.Body()); }
    /// <summary>
    /// Opens its own context for each call, so it reads whatever is committed at that moment for
    /// host.UserId.
    /// </summary>
    public static string FolderOf(ApiHost host) { using (var db = new ApplicationDbContext()) return FolderHelper.GetUserFolderId(db, host.UserId); }
}

public class UsersApiTests
{
    // GET UserData/Folders: the user's own folder (Type Self) and the Common folder.
    [Fact]
    public void FolderListHasOwnAndCommonFolder()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            JToken folders = host.Send("GET", "UserData/Folders?IncludeReadOnly=true").Json();
            // Single also requires exactly one folder of Type Self in the list; none or several
            // throw.
            Assert.Equal(Call.FolderOf(host), folders.Single(f => (string)f["Type"] == "Self")["Id"]);
            Assert.Contains(folders, f => (string)f["Type"] == "Common");
        }
    }

    // Subfolders: the owner with an upload role creates, renames and deletes; GetFolderUserPermission's rules refuse
    // another user's folder, an owner whose role only reads, and the read-only Common folder (but not Admin).
    [Fact]
    public void SubfoldersFollowFolderPermissions()
    {
        using (var owner = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        using (var reader = new ApiHost("RemoteExpert"))
        using (var admin = new ApiHost("Admin"))
        {
            // common is filled on the next line from the database, not from the API.
            string own = Call.FolderOf(owner), common;
            using (var db = new ApplicationDbContext()) common = FolderHelper.GetCommonFolderId(db);
            // The creation answer names the new folder under a lower-case "id", unlike the "Id" of
            // the folder list.
            var created = owner.Send("POST", $"UserData/Folders/{own}/Subfolders", "Name", "Parts");
            Assert.True(created.IsSuccessStatusCode, created.Body());
            string sub = (string)created.Json()["id"];
            Assert.Contains("Parts", owner.Send("GET", $"UserData/Folders/{own}/Subfolders").Body());
            Assert.Equal(HttpStatusCode.OK, owner.Send("PUT", $"UserData/Folders/{own}/Subfolders/{sub}", "Name", "Bolts").StatusCode);
            // The rename is checked on the stored row, not on a later listing.
            using (var db = new ApplicationDbContext()) Assert.Equal("Bolts", db.Folders.Find(sub).Name);

            // own belongs to owner, so the other uploader is refused both creating in it and
            // deleting from it.
            Assert.Contains("Insufficient permissions", other.Send("POST", $"UserData/Folders/{own}/Subfolders", "Name", "X").Body());
            Assert.Equal(HttpStatusCode.Conflict, other.Send("DELETE", $"UserData/Folders/{own}/Subfolders/{sub}").StatusCode);
            // The reader is refused even inside its own folder, because its role only reads.
            Assert.Equal(HttpStatusCode.Conflict, reader.Send("POST", $"UserData/Folders/{Call.FolderOf(reader)}/Subfolders", "Name", "X").StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, other.Send("POST", $"UserData/Folders/{common}/Subfolders", "Name", "X").StatusCode);
            // The subfolder name includes owner.UserId, so it is tied to this run's owner.
            Assert.Equal(HttpStatusCode.OK, admin.Send("POST", $"UserData/Folders/{common}/Subfolders", "Name", "Shared" + owner.UserId).StatusCode);

            Assert.Equal(HttpStatusCode.OK, owner.Send("DELETE", $"UserData/Folders/{own}/Subfolders/{sub}").StatusCode);
            // Find returns null once the row is gone, which confirms the DELETE removed it from
            // the database.
            using (var db = new ApplicationDbContext()) Assert.Null(db.Folders.Find(sub));
        }
    }

    // Projects: the level is read from the project's grants and capped by role (a reading role gets Read);
    // no grant gives None, no listing and no content; Admin manages; a missing project is 404.
    [Fact]
    public void ProjectPermissionFollowsGrantsAndRoles()
    {
        using (var uploader = new ApiHost("CadFileUploader"))
        using (var reader = new ApiHost("RemoteExpert"))
        using (var stranger = new ApiHost("CadFileUploader"))
        using (var admin = new ApiHost("Admin"))
        {
            // The project's name includes uploader.UserId; uploader and reader both get a
            // ReadWrite grant below, and stranger gets none.
            string project = FolderHelper.CreateFolderForProject("P" + uploader.UserId, "d");
            FolderHelper.SetFolderUserPermission(project, uploader.UserId, FolderHelper.FolderPermissionLevel.ReadWrite);
            FolderHelper.SetFolderUserPermission(project, reader.UserId, FolderHelper.FolderPermissionLevel.ReadWrite);
            string path = $"Projects/{project}/PermissionLevel";
            Assert.Equal("ReadWrite", uploader.Send("GET", path).Body());
            // The same ReadWrite grant comes back as Read for RemoteExpert, because the role caps
            // the level.
            Assert.Equal("Read", reader.Send("GET", path).Body());
            Assert.Equal("None", stranger.Send("GET", path).Body());
            // Admin gets ReadWriteManage without any grant.
            Assert.Equal("ReadWriteManage", admin.Send("GET", path).Body());
            Assert.Equal(HttpStatusCode.NotFound, admin.Send("GET", "Projects/nothing/PermissionLevel").StatusCode);
            Assert.Contains(project, uploader.Send("GET", "Projects").Body());
            Assert.DoesNotContain(project, stranger.Send("GET", "Projects").Body());
            Assert.Equal(HttpStatusCode.OK, uploader.Send("GET", $"Projects/{project}/tree").StatusCode);
            // Content routes are refused to a user without a grant, while the granted uploader
            // reads the tree.
            Assert.Equal(HttpStatusCode.Forbidden, stranger.Send("GET", $"Projects/{project}/models").StatusCode);
        }
    }

    // Projects: a user hides a project from their own list and shows it again; only Admin deletes one.
    [Fact]
    public void ProjectsAreHiddenPerUserAndDeletedByAdmin()
    {
        using (var user = new ApiHost("CadFileUploader"))
        using (var admin = new ApiHost("Admin"))
        {
            string project = FolderHelper.CreateFolderForProject("H" + user.UserId, "d");
            // A Read grant is enough for the project to appear in the user's own list.
            FolderHelper.SetFolderUserPermission(project, user.UserId, FolderHelper.FolderPermissionLevel.Read);
            Ok(user.Send("POST", "Projects/HideProjects", "HiddenProjects", project));
            Assert.DoesNotContain(project, user.Send("GET", "Projects").Body());
            Assert.Contains(project, user.Send("GET", "Projects/HiddenProjects").Body());
            Ok(user.Send("POST", "Projects/UnhideProjects", "HiddenProjects", project));
            Assert.Contains(project, user.Send("GET", "Projects").Body());
            // The DELETE carries the project id as the form field Id rather than in the path.
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("DELETE", "Projects", "Id", project).StatusCode);
            Ok(admin.Send("DELETE", "Projects", "Id", project));
            // A 404 for the deleted id shows the project row itself is gone, not just hidden.
            Assert.Equal(HttpStatusCode.NotFound, admin.Send("GET", $"Projects/{project}/PermissionLevel").StatusCode);
        }
    }

    // Users: Admin lists every user with roles and adds roles to users (EditMany); other roles are refused;
    // each user reads their own roles.
    [Fact]
    public void UsersAreListedAndEditedByAdminOnly()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            Assert.Contains(user.UserId, admin.Send("GET", "UserData/All").Body());
            Assert.Contains("CadFileUploader", admin.Send("GET", $"UserData/{user.UserId}/Roles").Body());
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("GET", "UserData/All").StatusCode);
            string tagUser;
            // EditMany takes a role's id, so the TagUser id is read from the Roles table first.
            using (var db = new ApplicationDbContext()) tagUser = db.Roles.Single(r => r.Name == "TagUser").Id;
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("POST", "UserData/EditMany", "UserId", user.UserId, "Roles", tagUser).StatusCode);
            var edited = admin.Send("POST", "UserData/EditMany", "UserId", user.UserId, "Roles", tagUser);
            Assert.True(edited.IsSuccessStatusCode, edited.Body());
            // After Admin's edit, the user's own roles read back by name.
            Assert.Contains("TagUser", user.Send("GET", "UserData/MyRoles").Body());
        }
    }

    // POST UserData/DeleteUser: Admin removes the user and their folder.
    [Fact]
    public void AdminDeletesUser()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            var deleted = admin.Send("POST", "UserData/DeleteUser", "UserId", user.UserId);
            Assert.True(deleted.IsSuccessStatusCode, deleted.Body());
            // The check runs against the Users table directly, after the Admin request has
            // returned.
            using (var db = new ApplicationDbContext()) Assert.False(db.Users.Any(u => u.Id == user.UserId));
        }
    }

    // Profiles: a user edits their own profile and 3D avatar; another non-admin user may not.
    [Fact]
    public void ProfileAndAvatarAreEditedByTheirOwner()
    {
        using (var user = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            Ok(user.Send("POST", $"UserData/{user.UserId}/EditUserProfile", "ContactName", "Bob", "CompanyName", "Acme"));
            using (var db = new ApplicationDbContext()) Assert.Equal("Bob", db.UserProfiles.Find(user.UserId).ContactName);
            Ok(user.Send("POST", $"UserData/{user.UserId}/3davatar", "Avatar3D_Gender", "Male"));
            // The avatar reads back as text starting with the stored key=value pair.
            Assert.StartsWith("Gender=Male", user.Send("GET", $"UserData/{user.UserId}/3davatar").Body());
            Assert.Equal(HttpStatusCode.Forbidden, other.Send("POST", $"UserData/{user.UserId}/3davatar", "Avatar3D_Gender", "Female").StatusCode);
            // The second uploader is refused even though both users hold the same role.
            Assert.Equal(HttpStatusCode.Forbidden, other.Send("POST", $"UserData/{user.UserId}/EditUserProfile", "ContactName", "X").StatusCode);
        }
    }

    // The authenticator's code is checked against the account's own secret: a code that holds for one account
    // does not hold for another.
    [Fact]
    public void AuthenticatorCodeHoldsForItsOwnAccountOnly()
    {
        using (var user = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        using (var context = new ApplicationDbContext())
        using (var manager = new DraroTra.ApplicationUserManager(new Microsoft.AspNet.Identity.EntityFramework.UserStore<DraroTra.Models.ApplicationUser>(context)))
        {
            var owner = manager.FindById(user.UserId);
            // The code is computed here from the owner's SecurityStamp as UTF-16 bytes, with a
            // 30-second step, SHA-256 and 6 digits. It is only accepted if the provider derives
            // its secret the same way.
            string code = new OtpNet.Totp(System.Text.Encoding.Unicode.GetBytes(owner.SecurityStamp), 30, OtpNet.OtpHashMode.Sha256, 6).ComputeTotp();
            var provider = new DraroTra.TotpAuthenticatorTokenProvider();
            Assert.True(provider.ValidateAsync("TwoFactor", code, manager, owner).Result);
            // Another account has its own SecurityStamp, so the same code fails for it.
            Assert.False(provider.ValidateAsync("TwoFactor", code, manager, manager.FindById(other.UserId)).Result);
        }
    }

    // Server files: Admin sets, reads and deletes the company logo (then 404); the ICEM material database likewise,
    // with its info; other roles may not set them.
    [Fact]
    public void CompanyLogoAndMaterialDatabaseAreSetByAdmin()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            Assert.Equal(HttpStatusCode.Forbidden, user.Upload("UserData/CompanyLogo", "logo.png", new byte[] { 1 }).StatusCode);
            Ok(admin.Upload("UserData/CompanyLogo", "logo.png", new byte[] { 1, 2, 3 }));
            // The logo is read back as raw bytes, and they must match the three uploaded ones
            // exactly.
            Assert.Equal(new byte[] { 1, 2, 3 }, user.Client.GetByteArrayAsync("UserData/CompanyLogo").Result);
            Ok(admin.Send("DELETE", "UserData/CompanyLogo"));
            Assert.Equal(HttpStatusCode.NotFound, user.Send("GET", "UserData/CompanyLogo").StatusCode);

            Assert.Equal(HttpStatusCode.Forbidden, user.Upload("UserData/databaseicem", "database.icem", new byte[] { 1 }).StatusCode);
            Ok(admin.Upload("UserData/databaseicem", "database.icem", new byte[] { 4, 5 }));
            // databaseinfo answers with a JSON array; the first entry's Size equals the 2 bytes
            // uploaded.
            Assert.Equal(2, (int)user.Send("GET", "UserData/databaseinfo").Json()[0]["Size"]);
            Ok(admin.Send("DELETE", "UserData/databaseicem"));
            // After deletion the info itself is 404, not an empty list.
            Assert.Equal(HttpStatusCode.NotFound, user.Send("GET", "UserData/databaseinfo").StatusCode);
        }
    }

    // A model's saved conversion logs (progress, diagnostics) are shown to Admin; an unknown kind is 404; other roles are refused.
    [Fact]
    public void ConversionLogsAreShownToAdmin()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            // The directory is relative, so it resolves against the process's current directory.
            // The Guid keeps each run's log folder apart.
            string model = System.Guid.NewGuid().ToString(), dir = System.IO.Path.Combine("DraroTraTestData", "Logs", "FileConversion", model);
            System.IO.Directory.CreateDirectory(dir);
            // The .prog file is what the prog kind returns, and tpmrun.txt is what the diag kind
            // returns below.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "job_p1.prog"), "50%");
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "tpmrun.txt"), "ran");
            Assert.Equal("50%", admin.Send("GET", $"UserData/ViewConversionLog/{model}/prog").Body());
            Assert.Equal("ran", admin.Send("GET", $"UserData/ViewConversionLog/{model}/diag").Body());
            Assert.Equal(HttpStatusCode.NotFound, admin.Send("GET", $"UserData/ViewConversionLog/{model}/other").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("GET", $"UserData/ViewConversionLog/{model}/diag").StatusCode);
        }
    }

    // The server's default layout is set by Admin and read by everyone; other roles may not set it.
    [Fact]
    public void DefaultLayoutIsSetByAdmin()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("POST", "UserData/DefaultLayout", "ModelId", "m0").StatusCode);
            Ok(admin.Send("POST", "UserData/DefaultLayout", "ModelId", "m1", "ExperienceName", "Cell"));
            string layout = user.Send("GET", "UserData/DefaultLayout").Body();
            Assert.Contains("DefaultLayoutModelId=m1", layout);
            Assert.Contains("DefaultLayoutExperienceName=Cell", layout);
        }
    }

    /// <summary>
    /// On failure, the assertion message carries the numeric status followed by the body.
    /// </summary>
    static void Ok(HttpResponseMessage response) { Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + response.Body()); }

    // NewUser and EditUser: Admin makes an enabled user with a role and folder, then disables it; another role may not.
    // Both build the site's address with VirtualPathUtility, which needs System.Web's hosting: under Mono, touching
    // it hides App.config's settings from the rest of the process, so this runs in its own AppDomain.
    [Fact]
    public void AdminCreatesAndEditsUser()
    {
        // The new domain gets the same base directory and configuration file, so it loads these
        // assemblies and reads the same App.config settings.
        var setup = new System.AppDomainSetup { ApplicationBase = System.AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
        var domain = System.AppDomain.CreateDomain("UserData", null, setup);
        // NewUserRun derives from MarshalByRefObject, so the unwrapped object is a proxy and Run
        // executes inside the new domain. Only its string result crosses back, and null means
        // every check passed.
        try { string failure = ((NewUserRun)domain.CreateInstanceAndUnwrap(typeof(NewUserRun).Assembly.FullName, typeof(NewUserRun).FullName)).Run(); Assert.True(failure == null, failure); }
        finally { System.AppDomain.Unload(domain); }
    }
}

/// <summary>
/// Every check lives in Run, which turns any exception into its ToString text. This way a failure
/// reaches the calling domain as plain data.
/// </summary>
public class NewUserRun : System.MarshalByRefObject
{
    public string Run()
    {
        try
        {
            using (var admin = new ApiHost("Admin"))
            using (var user = new ApiHost("CadFileUploader"))
            {
                // Set on this domain only, so the test domain that created it is unaffected.
                System.AppDomain.CurrentDomain.SetData(".appVPath", "/"); // the site's virtual root
                // Built from the first 8 characters of admin.UserId; Substring throws if the id is
                // shorter.
                string email = "n" + admin.UserId.Substring(0, 8) + "@t.test";
                // Roles is given by name here, unlike EditMany's role id. Password and
                // ConfirmPassword match.
                string[] form = { "Email", email, "Password", "Passw0rd!x", "ConfirmPassword", "Passw0rd!x", "Roles", "CadFileUploader", "ContactName", "Nia" };
                // The non-admin is refused first with the identical form, so the later success is
                // attributable to Admin.
                Assert.Equal(HttpStatusCode.Forbidden, user.Send("POST", "UserData/NewUser", form).StatusCode);
                var created = admin.Send("POST", "UserData/NewUser", form);
                Assert.True(created.IsSuccessStatusCode, created.Body());
                string id;
                using (var db = new ApplicationDbContext())
                {
                    // Single requires exactly one user with the generated email; zero or several
                    // throw.
                    var made = db.Users.Single(u => u.Email == email);
                    id = made.Id;
                    Assert.True(made.Enabled);
                    Assert.NotNull(FolderHelper.GetUserFolderId(db, id));
                }
                var edited = admin.Send("POST", "UserData/EditUser", "UserId", id, "Enabled", "false", "ContactName", "Nia B", "CompanyName", "Acme");
                Assert.True(edited.IsSuccessStatusCode, edited.Body());
                using (var db = new ApplicationDbContext())
                {
                    Assert.False(db.Users.Single(u => u.Id == id).Enabled);
                    Assert.Equal("Nia B", db.UserProfiles.Find(id).ContactName);
                }
            }
            return null;
        }
        catch (System.Exception ex) { return ex.ToString(); }
    }
}
