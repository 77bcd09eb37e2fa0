/*
 * Exercises the /MultiUserSessions API through ApiHost clients, each made for one role, so several
 * users act on the same data within a test. Every test calls Start() first, then opens its hosts
 * in using blocks. Names get a fresh Id() suffix so tests sharing one database never find each
 * other's rows. Bodies are sent either through Form or as multipart through Multipart, and answers
 * are read with Text or parsed as JSON arrays. Where a call's status is not asserted, as with
 * deletes by users who may not delete, the outcome is checked afterwards by listing again or by
 * querying ApplicationDbContext directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using DraroTra.EFContext.Application;
using Newtonsoft.Json.Linq;
using Xunit;
using static LicensingApiTests;

// /MultiUserSessions: sessions, invitations, saves, comments, templates and checklists, settings. Starting a
// session needs a FlexLM session feature, which the stand-in refuses, so no session process ever runs here.
public class SessionsApiTests
{
    /// <summary>
    /// Ten hex digits from a GUID's "N" form (32 digits, no hyphens). Prefixed with a letter, it
    /// gives names like "s3f9a0c12be" that are new in the shared database on each run.
    /// </summary>
    static string Id() { return Guid.NewGuid().ToString("N").Substring(0, 10); }

    /// <summary>
    /// Turns a query-like string into multipart/form-data, with one text part per "&amp;"-separated
    /// pair, named by its key. Values are not URL-decoded, so Placement's "1,2,3" is sent as
    /// written. Every pair needs an "=", or p[1] is out of range and the call throws.
    /// </summary>
    static HttpContent Multipart(string query, byte[] file = null)
    {
        var form = new MultipartFormDataContent();
        // The split limit of 2 keeps any later "=" inside the value: "Value=a=b" gives a part
        // named Value holding "a=b".
        foreach (var p in query.Split('&').Select(p => p.Split(new[] { '=' }, 2))) form.Add(new StringContent(p[1]), p[0]);
        if (file != null)
        {
            var part = new ByteArrayContent(file);
            // The file part is always named "file" with file name f.zip, whatever its bytes. The
            // quotes are part of the header values, as content-disposition parameters are quoted
            // strings.
            part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"file\"", FileName = "\"f.zip\"" };
            form.Add(part);
        }
        return form;
    }

    /// <summary>
    /// Position and rotation fields that comment and checklist uploads carry. It begins with
    /// "&amp;", so it is only appended after other pairs, never used on its own.
    /// </summary>
    const string Placement = "&UserPosition=1,2,3&UserRotation=0,0,0&ModelPosition=0,0,0&ModelRotation=0,0,0";

    [Fact]
    public void StartIsRefusedAndActionsOnASessionThatIsNotRunningFindNone()
    {
        // A refused start must leave nothing behind. Each later action on the name then answers as
        // for a session that does not exist, mostly 404.
        Start();
        using (var host = new ApiHost("Admin"))
        {
            string name = "s" + Id();
            Assert.Equal(HttpStatusCode.Forbidden, Send(host, "POST", "MultiUserSessions/Start", Form("Name=" + name + "&Creator=me")).StatusCode);
            // Queried directly because the 403 alone would not show whether an instance row was
            // written before the refusal.
            using (var context = new ApplicationDbContext())
                Assert.False(context.MultiUserSessionInstances.Any(i => i.SessionName == name));
            // No session process runs in these tests, so the running list is the empty JSON array.
            Assert.Equal("[]", Text(Send(host, "GET", "MultiUserSessions/GetRunning")));
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "POST", "MultiUserSessions/Stop", Form("Name=" + name)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "GET", "MultiUserSessions/GetPort/" + name).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "GET", "MultiUserSessions/Anchor/" + name).StatusCode);
            // The anchor upload is refused with 404 even with a file part, so the session lookup
            // decides before the body is used.
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "POST", "MultiUserSessions/Anchor/" + name, Multipart("a=b", new byte[] { 1 })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "POST", "MultiUserSessions/UserConnection", Form("MachineId=m&SessionName=" + name)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "POST", "MultiUserSessions/Logs/" + name, Form("Category=c&Name=n")).StatusCode);
            // Without SessionName the answer is 400, not 404: the missing field is reported rather
            // than an unknown session.
            Assert.Equal(HttpStatusCode.BadRequest, Send(host, "POST", "MultiUserSessions/UserConnection", Form("MachineId=m")).StatusCode);
        }
    }

    [Fact]
    public void VersionIsReadFromTheSessionApplicationFolder()
    {
        Start();
        // A relative path, so it resolves against the test process's current directory.
        string dir = Path.Combine("DraroTraTestInst", "TPM", "Utilities", "MultiUserSession");
        Directory.CreateDirectory(dir);
        // Removed first so the first call finds no file even when an earlier run left one;
        // File.Delete does nothing if the file is absent.
        File.Delete(Path.Combine(dir, "VersionNumber.txt"));
        using (var host = new ApiHost("CadFileUploader"))
        {
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "GET", "MultiUserSessions/Version").StatusCode);
            // Two lines are written, but only the first is expected back: "2.5.1\r\nbuild 7"
            // answers "2.5.1".
            File.WriteAllText(Path.Combine(dir, "VersionNumber.txt"), "2.5.1\r\nbuild 7");
            Assert.Equal("2.5.1", Text(Send(host, "GET", "MultiUserSessions/Version")));
        }
    }

    [Fact]
    public void InvitationsAreListedForTheInviteeAndOnlyInviteesOrAdminsInvite()
    {
        Start();
        using (var admin = new ApiHost("Admin"))
        using (var invitee = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            string name = "s" + Id();
            // This user is neither an Admin nor invited to the session, so inviting anyone, even
            // themselves, is refused.
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, "POST", "MultiUserSessions/Invitations", Form("SessionName=" + name + "&InviteeUserId=" + other.UserId)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(admin, "POST", "MultiUserSessions/Invitations", Form("SessionName=" + name + "&InviteeUserId=" + invitee.UserId)).StatusCode);
            // The invitee's own session list includes the invitation; IsRunning is false because
            // nothing runs here.
            var invitation = JArray.Parse(Text(Send(invitee, "GET", "MultiUserSessions"))).Single(i => (string)i["Name"] == name);
            Assert.False((bool)invitation["IsRunning"]);
            // Once invited, the invitee may invite others, and the new invitee sees the session
            // too.
            Assert.Equal(HttpStatusCode.OK, Send(invitee, "POST", "MultiUserSessions/Invitations", Form("SessionName=" + name + "&InviteeUserId=" + other.UserId)).StatusCode);
            Assert.Contains(JArray.Parse(Text(Send(other, "GET", "MultiUserSessions"))), i => (string)i["Name"] == name);
            // A non-admin deleting the invitation's Id is not asserted by status; the next line
            // shows the invitation is still listed.
            Send(other, "DELETE", "MultiUserSessions/Invitations", Form("Id=" + invitation["Id"]));
            Assert.Contains(JArray.Parse(Text(Send(invitee, "GET", "MultiUserSessions"))), i => (string)i["Name"] == name);
            // The Admin's delete does remove it, so the session drops out of the invitee's list.
            Send(admin, "DELETE", "MultiUserSessions/Invitations", Form("Id=" + invitation["Id"]));
            Assert.DoesNotContain(JArray.Parse(Text(Send(invitee, "GET", "MultiUserSessions"))), i => (string)i["Name"] == name);
        }
    }

    [Fact]
    public void SavedSessionIsListedToAdminsAndDeletedByThem()
    {
        Start();
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            string name = "s" + Id();
            // A save without SessionName is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(user, "POST", "MultiUserSessions/Save", Form("ModelId=m1")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(user, "POST", "MultiUserSessions/Save", Form("SessionName=" + name + "&ModelId=m1&ExperienceName=e1")).StatusCode);
            Assert.Contains(JArray.Parse(Text(Send(admin, "GET", "MultiUserSessions/GetPrevious?savedonly=true"))), s => (string)s["Name"] == name);
            // A name ending in "<" is saved to test escaping in the XML form of the list.
            Send(user, "POST", "MultiUserSessions/Save", Form("SessionName=" + name + "<" + "&ModelId=m1"));
            // The plain client's answer is parsed as XML, which would throw on an unescaped "<".
            // The element's name attribute must hold the exact name, "<" included.
            Assert.Contains(System.Xml.Linq.XDocument.Parse(Text(admin.Client.GetAsync("MultiUserSessions/GetPrevious?savedonly=true").Result)).Root.Elements(), s => (string)s.Attribute("name") == name + "<");
            // The saver is not an Admin and does not get this saved session in the list, even
            // though they saved it.
            Assert.DoesNotContain(JArray.Parse(Text(Send(user, "GET", "MultiUserSessions/GetPrevious?savedonly=true"))), s => (string)s["Name"] == name);
            Assert.Equal(HttpStatusCode.Forbidden, Send(user, "DELETE", "MultiUserSessions/Save", Form("SessionName=" + name)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(admin, "DELETE", "MultiUserSessions/Save", Form("SessionName=" + name)).StatusCode);
            Assert.DoesNotContain(JArray.Parse(Text(Send(admin, "GET", "MultiUserSessions/GetPrevious?savedonly=true"))), s => (string)s["Name"] == name);
            // Saved again after the delete so that the bulk delete below has exactly one row to
            // remove, hence "Deleted 1".
            Send(user, "POST", "MultiUserSessions/Save", Form("SessionName=" + name + "&ModelId=m1"));
            Assert.Equal("Deleted 1 previous sessions.", Text(Send(admin, "DELETE", "MultiUserSessions", Form("SessionName=" + name))));
            // Only rows with the exact name are checked; the separate name + "<" save is not
            // touched by this assertion.
            using (var context = new ApplicationDbContext())
                Assert.False(context.MultiUserSessionSaves.Any(a => a.SessionName == name));
        }
    }

    [Fact]
    public void CommentIsStoredDownloadedEditedAndDeletedByItsAuthor()
    {
        Start();
        using (var author = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            string name = "s" + Id();
            // Without ModelId and Type the comment is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(author, "POST", "MultiUserSessions/Comment", Multipart("SessionName=" + name + "&Author=me")).StatusCode);
            // The answer's body is the new comment's id; the two bytes are its attached file.
            string id = Text(Send(author, "POST", "MultiUserSessions/Comment", Multipart("SessionName=" + name + "&Author=me&ModelId=m1&Type=Audio&CommentText=hi" + Placement, new byte[] { 7, 8 })));
            // Any signed-in user can download the attachment, not just its author.
            Assert.Equal(new byte[] { 7, 8 }, Send(other, "GET", "MultiUserSessions/Comment/" + id).Content.ReadAsByteArrayAsync().Result);
            Assert.Equal(HttpStatusCode.OK, Send(author, "PUT", "MultiUserSessions/Comment/" + id, Multipart("SessionName=" + name + "&Author=me&CommentText=edited")).StatusCode);
            // Not asserted by status. The check below proves the other user's delete left the
            // comment, and that the author's edit was stored.
            Send(other, "POST", "MultiUserSessions/DeleteComments", Form("Id=" + id));
            using (var context = new ApplicationDbContext())
                Assert.Equal("edited", context.MultiUserSessionComments.Single(c => c.Id == id).Text);
            Send(author, "POST", "MultiUserSessions/DeleteComments", Form("Id=" + id));
            // A second, text-only comment is added so that the session-wide delete has a comment
            // without a file to remove as well.
            Send(author, "POST", "MultiUserSessions/Comment", Multipart("SessionName=" + name + "&Author=me&ModelId=m1&Type=Text&CommentText=hi" + Placement));
            Send(author, "DELETE", "MultiUserSessions/CommentList/Session/" + name);
            // Neither the id-deleted comment nor any comment of the session may remain.
            using (var context = new ApplicationDbContext())
                Assert.False(context.MultiUserSessionComments.Any(c => c.Id == id || c.SessionName == name));
        }
    }

    // A checklist comment that is already its template instance's file is overwritten in place.
    [Fact]
    public void ChecklistCommentIsOverwritten()
    {
        Start();
        using (var host = new ApiHost("CadFileUploader"))
        {
            string name = "t" + Id();
            // The template's Name doubles as the session name below, which is unique through Id().
            Send(host, "POST", "MultiUserSessions/Templates", Multipart("Name=" + name + "&Type=Checklist&Description=d", new byte[] { 5 }));
            string template = (string)JArray.Parse(Text(Send(host, "GET", "MultiUserSessions/Templates"))).Single(t => (string)t["Name"] == name)["Id"];
            // The answer's body is the new instance id, which the checklist comment then refers
            // to.
            string instance = Text(Send(host, "POST", "MultiUserSessions/NewTemplateInstance/" + template, Form("Name=i&SessionName=" + name)));
            string comment = "SessionName=" + name + "&Author=me&ModelId=m1&Type=Checklist&TemplateInstanceId=" + instance + Placement;
            string id = Text(Send(host, "POST", "MultiUserSessions/Comment", Multipart(comment, new byte[] { 1 })));
            // The same fields, plus Overwrite and the first comment's Id, replace its file: byte 1
            // becomes byte 2.
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "MultiUserSessions/Comment", Multipart(comment + "&Overwrite=true&Id=" + id, new byte[] { 2 })).StatusCode);
        }
    }

    // Another user's edit, overwrite or session-wide delete leaves a comment as its author wrote it.
    [Fact]
    public void CommentIsKeptFromOtherUsersEditAndSessionDelete()
    {
        Start();
        using (var author = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            string name = "s" + Id();
            // The author's comment; the other user then tries three ways to change or remove it.
            string id = Text(Send(author, "POST", "MultiUserSessions/Comment", Multipart("SessionName=" + name + "&Author=me&ModelId=m1&Type=Text&CommentText=hi" + Placement)));
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, "PUT", "MultiUserSessions/Comment/" + id, Multipart("SessionName=" + name + "&Author=x&CommentText=edited")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, "POST", "MultiUserSessions/Comment", Multipart("SessionName=" + name + "&Author=x&ModelId=m1&Type=Text&CommentText=edited&Overwrite=true&Id=" + id + Placement)).StatusCode);
            // Not asserted by status; the stored text is checked instead.
            Send(other, "DELETE", "MultiUserSessions/CommentList/Session/" + name);
            using (var context = new ApplicationDbContext())
                Assert.Equal("hi", context.MultiUserSessionComments.Single(c => c.Id == id).Text);
        }
    }

    // The comment PDF report is made by the TPM's 3D PDF output, which needs a FlexLM licence.
    [Fact]
    public void CommentPdfReportNeedsTheLicensed3DPdfOutput()
    {
        Start();
        using (var host = new ApiHost("Admin"))
        {
            // With no licensed 3D PDF output here, both report routes answer 501 rather than
            // failing.
            Assert.Equal(HttpStatusCode.NotImplemented, Send(host, "GET", "MultiUserSessions/CommentList/Session/s1/newpdf").StatusCode);
            Assert.Equal(HttpStatusCode.NotImplemented, Send(host, "GET", "MultiUserSessions/CommentList/Session/s1/pdf").StatusCode);
            // A result for the unknown job "x" is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(host, "POST", "MultiUserSessions/CommentList/Session/PdfResult", Form("JobId=x&Status=Done")).StatusCode);
        }
    }

    [Fact]
    public void TemplateIsUploadedDownloadedInstantiatedAndDeleted()
    {
        Start();
        using (var host = new ApiHost("CadFileUploader"))
        {
            string name = "t" + Id();
            // The upload's single byte is the template file, read back unchanged two lines down.
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "MultiUserSessions/Templates", Multipart("Name=" + name + "&Type=Checklist&Description=d", new byte[] { 5 })).StatusCode);
            string id = (string)JArray.Parse(Text(Send(host, "GET", "MultiUserSessions/Templates"))).Single(t => (string)t["Name"] == name)["Id"];
            Assert.Equal(new byte[] { 5 }, Send(host, "GET", "MultiUserSessions/Templates/" + id).Content.ReadAsByteArrayAsync().Result);
            // A fresh GUID names no template, so no instance can be made from it.
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "POST", "MultiUserSessions/NewTemplateInstance/" + Guid.NewGuid(), Form("Name=i")).StatusCode);
            string instance = Text(Send(host, "POST", "MultiUserSessions/NewTemplateInstance/" + id, Form("Name=i&SessionName=" + name)));
            Assert.Equal(HttpStatusCode.OK, Send(host, "PUT", "MultiUserSessions/TemplateInstances/" + instance, Form("Name=i2&SessionName=" + name)).StatusCode);
            // The session name is unique, so [0] is the one instance, now renamed i2.
            Assert.Equal("i2", (string)JArray.Parse(Text(Send(host, "GET", "MultiUserSessions/TemplateInstances?SessionName=" + name)))[0]["Name"]);
            Send(host, "DELETE", "MultiUserSessions/TemplateInstances", Form("Id=" + instance));
            Send(host, "DELETE", "MultiUserSessions/Templates", Form("Id=" + id));
            // After both deletes the session has no instances and the template's download answers
            // 404.
            Assert.Equal("[]", Text(Send(host, "GET", "MultiUserSessions/TemplateInstances?SessionName=" + name)));
            Assert.DoesNotContain(JArray.Parse(Text(Send(host, "GET", "MultiUserSessions/Templates"))), t => (string)t["Id"] == id);
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "GET", "MultiUserSessions/Templates/" + id).StatusCode);
        }
    }

    [Fact]
    public void AdhocChecklistAndChecklistTemplateAreCreated()
    {
        Start();
        // The archive writes its entries and directory when disposed. leaveOpen (true) keeps the
        // MemoryStream usable afterwards, so zip.ToArray() below holds the complete file.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("checklist.xml").Open()))
            writer.Write("<Checklist><Name>Wing</Name><Summary>sum</Summary><Description>d</Description></Checklist>");
        using (var host = new ApiHost("CadFileUploader"))
        using (var licensor = new ApiHost("LicenceCutter"))
        {
            string name = "s" + Id();
            // A LicenceCutter user is refused with 403 before any field is checked; the form has
            // no Author and no file.
            Assert.Equal(HttpStatusCode.Forbidden, Send(licensor, "POST", "MultiUserSessions/UploadAdhocChecklist", Multipart("SessionName=" + name)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "MultiUserSessions/UploadAdhocChecklist", Multipart("SessionName=" + name + "&Author=me&ModelId=m1" + Placement, zip.ToArray())).StatusCode);
            // The instance takes its name from checklist.xml's Name element, "Wing".
            var instance = JArray.Parse(Text(Send(host, "GET", "MultiUserSessions/TemplateInstances?SessionName=" + name))).Single();
            Assert.Equal("Wing", (string)instance["Name"]);
            // The instance's download is the uploaded zip, byte for byte.
            Assert.Equal(zip.ToArray(), Send(host, "GET", "MultiUserSessions/TemplateInstances/" + instance["Id"]).Content.ReadAsByteArrayAsync().Result);
            // A checklist template made from form fields only, with no file, is listed under its
            // name.
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "MultiUserSessions/NewChecklistTemplate", Form("Name=" + name + "&Description=d")).StatusCode);
            Assert.Contains(JArray.Parse(Text(Send(host, "GET", "MultiUserSessions/Templates"))), t => (string)t["Name"] == name);
        }
    }

    [Fact]
    public void DefaultSettingsAreKeptByAdminsOnly()
    {
        Start();
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("SubAdmin"))
        {
            string name = "n" + Id();
            // A SubAdmin is refused; only Admins keep the default settings.
            Assert.Equal(HttpStatusCode.Forbidden, Send(user, "POST", "MultiUserSessions/Settings", Form("Name=" + name + "&Value=v")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(admin, "POST", "MultiUserSessions/Settings", Form("Name=" + name + "&Value=v")).StatusCode);
            // An empty Value is refused with 400 even for an Admin.
            Assert.Equal(HttpStatusCode.BadRequest, Send(admin, "POST", "MultiUserSessions/Settings", Form("Name=" + name + "&Value=")).StatusCode);
            string id = (string)JArray.Parse(Text(Send(admin, "GET", "MultiUserSessions/Settings"))).Single(s => (string)s["Name"] == name)["Id"];
            Assert.Equal(HttpStatusCode.OK, Send(admin, "PUT", "MultiUserSessions/Settings", Form("Id=" + id + "&Name=" + name + "&Value=w")).StatusCode);
            Assert.Equal("w", (string)JArray.Parse(Text(Send(admin, "GET", "MultiUserSessions/Settings"))).Single(s => (string)s["Name"] == name)["Value"]);
            // Prefixing "x" makes an Id that matches no setting, so the update answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Send(admin, "PUT", "MultiUserSessions/Settings", Form("Id=x" + id + "&Name=a&Value=b")).StatusCode);
            Send(admin, "DELETE", "MultiUserSessions/Settings", Form("Id=" + id));
            Assert.DoesNotContain(JArray.Parse(Text(Send(admin, "GET", "MultiUserSessions/Settings"))), s => (string)s["Name"] == name);
        }
    }

    [Fact]
    public void SessionLogIsDeletedByAdminsOnly()
    {
        Start();
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            // A full GUID string, unlike Id()'s ten digits.
            string id = Guid.NewGuid().ToString();
            using (var context = new ApplicationDbContext())
            {
                // Written straight to the database because no session runs here to log events.
                context.MultiUserSessionEventLogs.Add(new DraroTra.EFModels.MultiUserSession.MultiUserSessionEventLog { Id = id, SessionName = "s" + Id(), Category = "c", Name = "n", DateTime = DateTime.Now });
                context.SaveChanges();
            }
            Assert.Equal(HttpStatusCode.Forbidden, Send(user, "DELETE", "MultiUserSessions/Logs", Form("Id=" + id)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(admin, "DELETE", "MultiUserSessions/Logs", Form("Id=" + id)).StatusCode);
            using (var context = new ApplicationDbContext())
                Assert.False(context.MultiUserSessionEventLogs.Any(l => l.Id == id));
        }
    }

    [Fact]
    public void AvatarChoiceIsSavedForTheUsersOwnEmailOnly()
    {
        Start();
        using (var user = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            string email, otherEmail;
            using (var context = new ApplicationDbContext())
            {
                // The profile that registration (or the start's integrity check) gives every user.
                DraroTra.Logic.UserProfileHelper.EnsureUserProfileForUser(context, user.UserId);
                email = context.Users.Single(u => u.Id == user.UserId).Email;
                otherEmail = context.Users.Single(u => u.Id == other.UserId).Email;
            }
            // The email names another user, so changing that avatar is refused.
            Assert.Equal(HttpStatusCode.Forbidden, Send(user, "PUT", "MultiUserSessions/Avatar?email=" + otherEmail, Form("Avatar=robot&Colour=red")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(user, "PUT", "MultiUserSessions/Avatar?email=" + email, Form("Avatar=robot&Colour=red")).StatusCode);
            // Another user can read the saved choice; the answer is an array whose first entry
            // holds it.
            Assert.Equal("robot", (string)JArray.Parse(Text(Send(other, "GET", "MultiUserSessions/Avatar?email=" + email)))[0]["Avatar"]);
        }
    }

    [Fact]
    public void RendererRecommendationsAreSetForASessionInstanceByAdmins()
    {
        Start();
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            // The instance is a fresh GUID with no session row written in this test. The
            // _Name_0/_Value_0 fields give one recommendation, "Axis Rotation" set to "90,0,0".
            string instance = Guid.NewGuid().ToString(), form = "RemoveExisting=true&RendererRecommendation_Name_0=Axis Rotation&RendererRecommendation_Value_0=90,0,0";
            Assert.Equal(HttpStatusCode.Forbidden, Send(user, "POST", "MultiUserSessions/" + instance + "/RendererRecommendations", Form(form)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(admin, "POST", "MultiUserSessions/" + instance + "/RendererRecommendations", Form(form)).StatusCode);
            // The non-admin, refused when setting, can still read the recommendation back.
            Assert.Contains(JArray.Parse(Text(Send(user, "GET", "MultiUserSessions/" + instance + "/RendererRecommendations"))), r => (string)r["Value"] == "90,0,0");
        }
    }
}
