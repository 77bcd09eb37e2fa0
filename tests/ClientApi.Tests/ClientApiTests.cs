using System;
using System.IO;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra;
using DraroTra.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Xunit;
using F = FennoRix.ExternalServer;
using N = TvpClientApi_NetStandard2.ExternalServer;

public class ClientApiTests
{
    static readonly Site site;
    const string Email = "admin@client.test", Pw = "Passw0rd!x";

    static ClientApiTests()
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        if (Directory.Exists("SiteData")) Directory.Delete("SiteData", true);
        Directory.CreateDirectory("SiteData");
        System.Web.Util.HttpEncoder.Current = System.Web.Util.HttpEncoder.Default;
        var helper = new DatabaseConnectionHelper();
        helper.SetDbConfiguration();
        if (!helper.InitializeDatabase()) throw new InvalidOperationException(helper.LastConnectionError);
        using (var context = new ApplicationDbContext())
        using (var manager = new ApplicationUserManager(new UserStore<ApplicationUser>(context)))
        {
            var user = new ApplicationUser { UserName = Email, Email = Email, EmailConfirmed = true, Enabled = true };
            manager.Create(user, Pw);
            manager.AddToRole(user.Id, "Admin");
        }
        site = new Site();
    }

    [Fact]
    public void Smoke()
    {
        string e = null;
        var n = new N(site.Url); var f = new F(site.Url);
        Assert.True(n.IsReady() && f.IsReady());
        Assert.True(n.SignIn(Email, Pw), "n");
        Assert.True(f.SignIn(Email, Pw), "f");
        var p = f.GetProjectList(ref e);
        Assert.Null(e);
    }
}
