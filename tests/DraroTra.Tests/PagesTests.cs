using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        // DataRetention manages the Windows service through WMI (System.Management), which Mono does not implement.
        return Directory.GetFiles(src, "*.aspx", SearchOption.AllDirectories).Select(f => f.Substring(src.Length + 1))
            .Where(p => !p.EndsWith("DataRetention.aspx")).OrderBy(p => p).Select(p => new object[] { p });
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
