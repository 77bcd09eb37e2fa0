using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

// The WebForms pages, built by the ASP.NET runtime and served through its pipeline in PageHost, behind the
// licence check (refused at Application_Start; Global's request gate is not part of this host).
public class PagesTests
{
    const string Password = "Passw0rd!x";
    static bool adminSignedIn;

    // What a page answers here instead of rendering, and why.
    static readonly Dictionary<string, string> NotRendered = new Dictionary<string, string>
    {
        { "Default.aspx", "302 /ARWebServer/" },                           // the root forwards to ARWebServer
        { "Account/RegisterExternalLogin.aspx", "302 /Account/Manage" },   // no external sign-in in progress
        { "ARWebServer/Data/Teamcenter.aspx", "404 " },                    // no Teamcenter API here
        { "Error/PageNotFound.aspx", "404 " },
        { "Error/ErrorTest.aspx", "500 " },                                // throws on purpose
    };

    public static IEnumerable<object[]> Pages()
    {
        string src = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(src, "010_DraroTra", "src"))) src = Path.GetDirectoryName(src.TrimEnd('/'));
        src = Path.Combine(src, "010_DraroTra", "src");
        return Directory.GetFiles(src, "*.aspx", SearchOption.AllDirectories).Select(f => f.Substring(src.Length + 1))
            .OrderBy(p => p).Select(p => new object[] { p });
    }

    static PageHost Admin()
    {
        var host = PageHost.Start();
        if (!adminSignedIn)
        {
            host.SignOut();
            Assert.Equal(302, host.Post("Account/Login.aspx", "Log in", "Email", host.CreateUser(true, Password), "Password", Password).Status);
            adminSignedIn = true;
        }
        return host;
    }

    // Each page for a signed-in user with every role: it renders, with the navigation that Site.Master.cs builds
    // for the Admin role (the item query values let the viewer, editor and error pages show an item).
    [Theory, MemberData(nameof(Pages))]
    public void PageRendersForSignedInUser(string page)
    {
        var answer = Admin().Get(page + "?id=1&type=T&msg=M");
        string expected;
        if (NotRendered.TryGetValue(page, out expected))
        {
            Assert.Equal(expected, answer.Status + " " + answer.Location);
            return;
        }
        Assert.True(answer.Status == 200, answer.Status + " " + answer.Location + " " + answer.Body);
        Assert.Contains("<li><a href='/ARWebServer/Manage/Users'>Manage Users</a></li>", answer.Body);
    }

    // Actions that need the hosted runtime, as a signed-in Admin: an upload through api/VRData is stored and named
    // (no TPM master here: no job); a session saved with that model gives a session file with its download links;
    // a project is made with its owner's permission; the default avatar is served at its one size, and an uploaded
    // one in its place at the size it was uploaded for; ServerSoftware
    // reports this build's date (as About shows it) and the session server's build files.
    [Fact]
    public void HostedOnlyActionsAnswerWhatTheyComputed()
    {
        var host = Admin();
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PagesSiteData");
        Func<string, string, PageHost.Answer> post = (path, form) => host.Send("POST", path, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(form));
        var upload = new MultipartFormDataContent { { new StringContent("Self"), "UploadFolder" }, { new ByteArrayContent(new byte[] { 1, 2, 3 }), "files[]", "gear.stp" } };
        var file = JObject.Parse(host.Send("POST", "api/VRData", upload.Headers.ContentType.ToString(), upload.ReadAsByteArrayAsync().Result).Body)["files"].Single();
        Assert.Equal("gear.stp 3 -1", file["name"] + " " + file["size"] + " " + file["jobId"]);
        Assert.Contains("File Format: STEP", (string)file["infoMsg"]);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(data, "DataDir", "InputData", (string)file["id"], "gear.stp")));

        Assert.Equal(200, post("MultiUserSessions/Save", "SessionName=Review&ExperienceName=Walk&ModelId=" + file["modelId"]).Status);
        var session = host.Get("MultiUserSessions/DownloadSessionInfo/Review");
        Assert.Equal("application/octet-stream", session.Type);
        Assert.Contains("<Name>Review</Name>", session.Body);
        Assert.Contains($"/models/{file["modelId"]}</DownloadModelUrl>", session.Body);
        Assert.Contains($"/experiences/{file["modelId"]}/Walk</DownloadExperienceUrl>", session.Body);

        var project = post("Projects", "Name=Bridge&Description=Deck").Body;
        Assert.StartsWith("Created project 'Bridge'.\nSet user '", project);
        Assert.EndsWith("' ReadWriteManage permission", project);

        var avatar = host.Get("UserData/any/avatar150");
        Assert.Equal("200 image/png", avatar.Status + " " + avatar.Type);
        Assert.Equal(404, host.Get("UserData/any/avatar64").Status);
        string profile = XDocument.Parse(host.Get("UserData/UserProfiles").Body).Descendants("Id").First().Value;
        var image = new MultipartFormDataContent { { new ByteArrayContent(Encoding.ASCII.GetBytes("own picture")), "file", "me.png" } };
        Assert.Equal(200, host.Send("POST", $"UserData/{profile}/avatar150", image.Headers.ContentType.ToString(), image.ReadAsByteArrayAsync().Result).Status);
        Assert.Equal("own picture", host.Get($"UserData/{profile}/avatar150").Body);

        string server = Path.Combine(data, "InstDir", "TPM", "Utilities", "MultiUserSession");
        Directory.CreateDirectory(server);
        File.WriteAllText(Path.Combine(server, "BuildDate.txt"), "2024-05-01\n");
        File.WriteAllText(Path.Combine(server, "VersionNumber.txt"), "3.2.1\n");
        var software = XDocument.Parse(host.Get("ClientApp/ServerSoftware").Body).Root.Elements().ToDictionary(e => (string)e.Element("Name"));
        Assert.Equal("Wed, 01 May 2024 00:00:00 GMT 3.2.1", software["XRServer"].Element("BuildDate").Value + " " + software["XRServer"].Element("Version").Value);
        string built = software["WebApplication"].Element("BuildDate").Value;
        Assert.InRange(DateTime.Parse(built).ToUniversalTime(), File.GetLastWriteTimeUtc(typeof(DraroTra.Global).Assembly.Location).AddHours(-1), DateTime.UtcNow);
        Assert.Contains(built, host.Get("About.aspx").Body);
    }

    // With Global.asax, as on the site: the refused licence sends pages to Error/Unlicensed (a redirect where
    // Server.TransferRequest is unsupported, as under Mono) and answers API routes with 403 Unlicensed.
    [Fact]
    public void UnlicensedGateSendsPagesToUnlicensedAndRefusesApi()
    {
        var host = PageHost.Start(withGlobal: true);
        foreach (var answer in new[] { "Default.aspx", "Account/Login.aspx", "ARWebServer/Data/Models.aspx" }.Select(host.Get))
            Assert.Equal("302 /Error/Unlicensed.aspx", answer.Status + " " + answer.Location);
        Assert.Contains("Cannot connect to license server", host.Get("Error/Unlicensed.aspx").Body);
        Assert.Equal(403, host.Get("License/Features").Status);
    }

    // Reset without e-mail (AllowResetNoSmtp): a visitor who is not signed in is not shown a new password for an
    // account, whose password stays; the user signed in, or the Admin, gets the new password shown.
    [Fact]
    public void ResetWithoutEmailShowsNewPasswordToUserOrAdminOnly()
    {
        var host = PageHost.Start();
        string email = host.CreateUser(false, Password);
        Func<PageHost.Answer> reset = () => host.Post("Account/ForgotPassword.aspx", "Reset password", "Email", email);
        host.SignOut();
        adminSignedIn = false;
        Assert.DoesNotContain("new password is", reset().Body);
        Assert.Equal("/", host.Post("Account/Login.aspx", "Log in", "Email", email, "Password", Password).Location);
        Assert.Contains("new password is", reset().Body);
        host.SignOut();
        Admin();
        Assert.Contains("new password is", reset().Body);
    }

    // Register (the account starts disabled), log in while disabled, then with a wrong and the right password,
    // change the password (a wrong current one is refused), and log in with the new one: all through the pages' own handlers.
    [Fact]
    public void RegisterLogInAndChangePassword()
    {
        var host = PageHost.Start();
        host.SignOut();
        adminSignedIn = false;
        string email = Guid.NewGuid().ToString("N").Substring(0, 10) + "@t.test", newPassword = "N3wPassw0rd!y";
        Func<string, PageHost.Answer> logIn = password => host.Post("Account/Login.aspx", "Log in", "Email", email, "Password", password);

        var registered = host.Post("Account/Register.aspx", "Register", "Name", "Reg", "Company", "Co", "Email", email, "Password", Password, "ConfirmPassword", Password);
        Assert.Equal("/Account/RegisterConfirmation", registered.Location);
        Assert.Contains("currently disabled", logIn(Password).Body);

        host.Enable(email);
        Assert.Contains("Invalid user/password", logIn("Wr0ngPassw0rd!").Body);
        Assert.Equal("/", logIn(Password).Location);

        Func<string, PageHost.Answer> change = current => host.Post("Account/ManagePassword.aspx", "Change password", "CurrentPassword", current, "NewPassword", newPassword, "ConfirmNewPassword", newPassword);
        Assert.Contains("Incorrect password.", change("Wr0ngPassw0rd!").Body);
        Assert.Equal("/Account/Manage?m=ChangePwdSuccess", change(Password).Location);
        host.SignOut();
        Assert.Contains("Invalid user/password", logIn(Password).Body);
        Assert.Equal("/", logIn(newPassword).Location);
        host.SignOut();
    }
}
