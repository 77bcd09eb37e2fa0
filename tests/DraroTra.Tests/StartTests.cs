using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Routing;
using DraroTra;
using DraroTra.EFContext.Application;
using Xunit;

public class StartTests
{
    // Application_Start as the host calls it: the licence is refused by the FlexLM stand-in, the
    // database is created and seeded, the page and Web API routes are registered. It runs in its own
    // AppDomain: once System.Web's hosting is touched, Mono's ConfigurationManager reads the
    // (absent) web.config, which would hide the test's settings from the other tests.
    [Fact]
    public void ApplicationStartRefusesLicenceAndStillInitialisesDatabaseAndRoutes()
    {
        var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
        var domain = AppDomain.CreateDomain("Application_Start", null, setup);
        var run = (StartRun)domain.CreateInstanceAndUnwrap(typeof(StartRun).Assembly.FullName, typeof(StartRun).FullName);
        Assert.Null(run.Run());
    }
}

public class StartRun : MarshalByRefObject
{
    public string Run()
    {
        try
        {
            // The EF model is built while the test's connection strings are still readable.
            ApiHost.EnsureDatabase();
            typeof(Global).GetMethod("Application_Start", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new Global(), new object[] { null, EventArgs.Empty });

            Assert.False(Global.WebAppLicensed);
            Assert.False(Global.FlexLicManager.IsWebApplicationLicensed);
            Assert.False(string.IsNullOrEmpty(Global.FlexLicManager.WebApplicationLicenseError));

            var watch = Stopwatch.StartNew();
            while (!Global.HasCompletedStep(Global.StartupSteps.PopulateDatabase) && watch.Elapsed < TimeSpan.FromSeconds(60))
                Thread.Sleep(200);
            Assert.True(Global.HasCompletedStep(Global.StartupSteps.AccessDatabase), Global.ApplicationNotReadyText);
            Assert.True(Global.HasCompletedStep(Global.StartupSteps.PopulateDatabase), Global.ApplicationNotReadyText);
            using (var context = new ApplicationDbContext())
            {
                Assert.Contains("Admin", context.Roles.Select(r => r.Name).ToList());
                Assert.True(context.Folders.Any(f => f.Name == "Common"));
                Assert.True(context.TpmProcesses.Any());
            }

            // SetupConfig's Web API routes and RouteConfig's page routes in the host's route table; the
            // attribute routes inside are found through the host's BuildManager, so ApiTests checks them.
            Assert.Contains(RouteTable.Routes, r => (r as Route)?.Url == "api/{controller}/{id}");
            Assert.Contains(RouteTable.Routes, r => r.GetType().Name == "FriendlyUrlRoute");
            return null;
        }
        catch (Exception ex)
        {
            return ex.ToString();
        }
    }
}
