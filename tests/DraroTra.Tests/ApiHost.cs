// Test helper: the web server's own Web API configuration (SetupConfig.Register) served in memory on the
// test SQLite database (App.config), with a signed-in Identity user of the given role. It starts behind
// the licence check: nothing here passes or fakes it.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;

public sealed class ApiHost : IDisposable
{
    static readonly object DbLock = new object();
    static bool dbReady;
    public const string TpmPortServer = "17007@127.0.0.1";
    readonly HttpServer server;
    public readonly HttpClient Client;
    public readonly string UserId;
    public readonly ClaimsPrincipal Principal;

    /// <summary>Creates the database as the start does (initializer and seeding), once per test run.</summary>
    public static void EnsureDatabase()
    {
        lock (DbLock)
        {
            if (dbReady) return;
            // Mono's HttpUtility reads its encoder from the web configuration on first use, which swaps the test's App.config out.
            System.Web.Util.HttpEncoder.Current = System.Web.Util.HttpEncoder.Default;
            Directory.CreateDirectory("DraroTraTestData");
            // The tests' own TPM port (where ConversionApiTests starts the TPM stand-in), never TPM's default 7007.
            Environment.SetEnvironmentVariable("TPM_PORT_SERVER", TpmPortServer);
            var helper = new DatabaseConnectionHelper();
            helper.SetDbConfiguration();
            if (!helper.InitializeDatabase()) throw new InvalidOperationException(helper.LastConnectionError);
            using (var context = new ApplicationDbContext()) // the start-up's required data step adds the other roles
                new DatabaseSeedHelper().SeedAspNetRoles(context, new System.Collections.Generic.List<string>());
            // The licence manager as Application_Start makes it: check-out refused by the FlexLM stand-in, features read.
            var licences = new FlexLmLicenseManager(System.Configuration.ConfigurationManager.AppSettings["DataDir"]);
            typeof(Global).GetField("_FlexLicManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, licences);
            licences.CheckoutWebApplicationLicense();
            int count = 0;
            licences.CheckFeatureCounts(ref count);
            licences.GetLicensableFeatures();
            dbReady = true;
        }
    }

    public ApiHost(string role)
    {
        EnsureDatabase();
        string name = Guid.NewGuid().ToString("N").Substring(0, 12) + "@t.test";
        ClaimsIdentity identity;
        using (var context = new ApplicationDbContext())
        using (var manager = new ApplicationUserManager(new UserStore<ApplicationUser>(context)))
        {
            var user = new ApplicationUser { UserName = name, Email = name, EmailConfirmed = true };
            var created = manager.Create(user, "Passw0rd!x");
            if (!created.Succeeded) throw new InvalidOperationException(string.Join("; ", created.Errors));
            manager.AddToRole(user.Id, role);
            UserProfileHelper.SetupNewUser(user, "", ""); // folder, customer and profile, as registration makes them
            identity = manager.CreateIdentity(user, DefaultAuthenticationTypes.ApplicationCookie);
            UserId = user.Id;
        }

        var config = new HttpConfiguration();
        SetupConfig.Register(config);
        server = new HttpServer(config);
        Principal = new ClaimsPrincipal(identity);
        Client = new HttpClient(new SignedIn(Principal, config) { InnerHandler = server }) { BaseAddress = new Uri("http://127.0.0.1/") };
    }

    public void Dispose() { Client.Dispose(); server.Dispose(); }

    // Puts the signed-in user on each request, as the OWIN cookie sign-in does for the hosted site.
    sealed class SignedIn : DelegatingHandler
    {
        readonly ClaimsPrincipal principal; readonly HttpConfiguration config;
        public SignedIn(ClaimsPrincipal principal, HttpConfiguration config) { this.principal = principal; this.config = config; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.SetRequestContext(new HttpRequestContext { Principal = principal, Configuration = config, IsLocal = true });
            if (request.Content == null) request.Content = new ByteArrayContent(new byte[0]); // as the web host gives every request, a GET too
            // Startup's per-request OWIN objects (database context, user manager), on the request (no System.Web context: under Mono, HttpContext.Current switches ConfigurationManager to web.config).
            var owin = new Microsoft.Owin.OwinContext();
            owin.Authentication.User = principal;
            owin.Set(new ApplicationDbContext());
            owin.Set(ApplicationUserManager.Create(new IdentityFactoryOptions<ApplicationUserManager>(), owin));
            request.SetOwinContext(owin);
            Thread.CurrentPrincipal = principal; // as System.Web keeps it in step with the request's user
            return base.SendAsync(request, cancellationToken);
        }
    }
}
