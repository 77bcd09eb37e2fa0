/*
 * Drives the /License API through an in-memory ApiHost. Each test first runs the shared start-up
 * once through Start, then sends form or JSON requests with Send and reads the answers as text or
 * JSON arrays. Every customer, machine and e-mail is built from a random ten-character Id, so
 * tests on the same database don't collide and each finds its own rows by those values. Some
 * checks read ApplicationDbContext directly to see what the API stored. One test swaps Global's
 * licence manager for a user-based one by reflection and puts the device-based one back in
 * finally, so the other tests keep device-based licensing.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using Newtonsoft.Json.Linq;
using Xunit;

// /License: customers, machines, licences and requests (device-based, the default), and user feature
// check-out (user-based). The FlexLM stand-in refuses every feature, so licences are capped to zero devices.
public class LicensingApiTests
{
    /// <summary>
    /// Flags that reach private static and instance members; Start and the user-based test use them
    /// to call or set Global's and FlexLmLicenseManager's hidden members.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// Shared by every call to Start, so two callers at once cannot both run the start-up steps.
    /// </summary>
    static readonly object StartLock = new object();

    // The start's licence and manager steps as Application_Start and RunStartupStepsIfNecessary run them:
    // the app's own FlexLmLicenseManager asks FlexLM (refused), the managers are created and the
    // feature check completes. Nothing here grants a licence.
    public static void Start()
    {
        lock (StartLock)
        {
            // A set MultiUserSessionManager means the steps already ran. It is assigned only after
            // EnsureDatabase returns, so if EnsureDatabase throws it stays null and the next call
            // tries again.
            if (Global.MultiUserSessionManager != null) return;
            ApiHost.EnsureDatabase(); // sets the licence manager as Application_Start does
            Global.MultiUserSessionManager = new MultiUserSessionManager();
            // The step is marked complete only when the feature check returns true.
            // SetCompletedStep is private and static, hence the reflection and the null target.
            if (new Global().CheckFlexLmLicenseFeatures())
                typeof(Global).GetMethod("SetCompletedStep", Hidden).Invoke(null, new object[] { Global.StartupSteps.CheckFlexLmLicenses });
        }
    }

    // A request as the site's host hands it on: a body (empty for GET), an OWIN context, JSON wanted.
    public static HttpResponseMessage Send(ApiHost host, string method, string url, HttpContent content = null)
    {
        // Even a GET carries Content (an empty string), so the request always has a body.
        var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = content ?? new StringContent("") };
        request.Headers.Accept.ParseAdd("application/json");
        // Each request gets its own new, empty OwinContext; no context is shared between requests.
        request.SetOwinContext(new Microsoft.Owin.OwinContext());
        // Waits on the task, so the tests stay synchronous.
        return host.Client.SendAsync(request).Result;
    }

    public static HttpContent Form(string query)
    {
        // Splits on '&', then on the first '=' only, so a value may itself hold '='. For example,
        // "a=1&b=x=y" gives a=1 and b=x=y. Every pair must contain '=', because p[1] is read.
        // FormUrlEncodedContent does the encoding, so an '@' in an e-mail can be written as is.
        return new FormUrlEncodedContent(query.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Select(p => new System.Collections.Generic.KeyValuePair<string, string>(p[0], p[1])));
    }

    /// <summary>
    /// A null Content reads as "", so callers can compare with "[]" or parse without checking for
    /// null.
    /// </summary>
    public static string Text(HttpResponseMessage response) { return response.Content == null ? "" : response.Content.ReadAsStringAsync().Result; }

    /// <summary>
    /// The first ten hex digits of a new GUID, used to make names and e-mail addresses unique for
    /// each test.
    /// </summary>
    static string Id() { return Guid.NewGuid().ToString("N").Substring(0, 10); }

    [Fact]
    public void CustomersAreAddedEditedAndDeleted()
    {
        Start();
        using (var host = new ApiHost("LicenceCutter"))
        {
            string email = Id() + "@co.test";
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "License/NewCustomer", Form("ContactName=Ann&CompanyName=Co&EmailAddress=" + email)).StatusCode);
            // Looks up the new customer by its unique e-mail; Single fails if that address is
            // found zero times or twice.
            string id = JArray.Parse(Text(Send(host, "GET", "License/Customers"))).Single(c => (string)c["EmailAddress"] == email)["CustomerId"].ToString();
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "License/EditCustomer/" + id, Form("ContactName=Bo&CompanyName=Co&EmailAddress=" + email)).StatusCode);
            Assert.Equal("Bo", (string)JArray.Parse(Text(Send(host, "GET", "License/Customer/" + id)))[0]["ContactName"]);
            // Without CompanyName and EmailAddress the edit answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(host, "POST", "License/EditCustomer/" + id, Form("ContactName=Bo")).StatusCode);
            // Prefixing 'x' gives an id that no customer has, so the edit answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "POST", "License/EditCustomer/x" + id, Form("ContactName=Bo&CompanyName=Co&EmailAddress=" + email)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "License/DeleteCustomer", Form("CustomerId=" + id)).StatusCode);
            // After the delete, the lookup answers an empty JSON array, not 404.
            Assert.Equal("[]", Text(Send(host, "GET", "License/Customer/" + id)));
        }
    }

    [Fact]
    public void MachinesAreAddedEditedAndDeleted()
    {
        Start();
        using (var host = new ApiHost("LicenceCutter"))
        {
            string machine = "m" + Id(), email = Id() + "@co.test";
            Send(host, "POST", "License/NewCustomer", Form("ContactName=Ann&CompanyName=Co&EmailAddress=" + email));
            string customer = JArray.Parse(Text(Send(host, "GET", "License/Customers"))).Single(c => (string)c["EmailAddress"] == email)["CustomerId"].ToString();
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "License/NewMachine", Form("MachineId=" + machine + "&Description=d&MachineType=PC")).StatusCode);
            // This edit links the machine to the customer. That link is why the Machines listing
            // below reports the customer's e-mail and the new type.
            Send(host, "POST", "License/EditMachine/" + machine, Form("MachineType=HoloLens&Description=e&CustomerId=" + customer));
            Assert.Equal(HttpStatusCode.NotFound, Send(host, "POST", "License/EditMachine/x" + machine, Form("MachineType=PC&CustomerId=" + customer)).StatusCode);
            var row = JArray.Parse(Text(Send(host, "GET", "License/Machines"))).Single(m => (string)m["MachineId"] == machine);
            Assert.Equal(email, (string)row["EmailAddress"]);
            Assert.Equal("HoloLens", (string)row["Type"]);
            // This delete uses the DELETE verb with a form body, where the customer delete uses
            // POST.
            Send(host, "DELETE", "License/DeleteMachine", Form("MachineId=" + machine));
            Assert.Equal("[]", Text(Send(host, "GET", "License/Machine/" + machine)));
        }
    }

    // A licence is granted, then disabled at once: FlexLM allows no devices. The machine gets no licence file.
    [Fact]
    public void NewLicenceIsDisabledByTheRefusedDeviceCountAndSendsNoFile()
    {
        Start();
        using (var host = new ApiHost("LicenceCutter"))
        {
            string machine = "m" + Id();
            // Dates are sent as yyyy-MM-dd: issued today, expiring 30 days later.
            var granted = Send(host, "POST", "License/NewCustomerLicense", Form("ContactName=Ann&CompanyName=Co&EmailAddress=" + Id() + "@co.test&MachineId=" + machine
                + "&MachineType=PC&LicenseDesc=d&LicenseFeatures=ProductionBuildExp&IssueDate=" + DateTime.Today.ToString("yyyy-MM-dd") + "&ExpiryDate=" + DateTime.Today.AddDays(30).ToString("yyyy-MM-dd")));
            Assert.Contains("Disabled 1 license(s)", Text(granted));
            string licence;
            using (var context = new ApplicationDbContext())
            {
                // Reads the licence row directly, both to check Enabled and to get the licence id
                // for the later calls.
                var cml = context.CustomerMachineLicences.Single(l => l.MachineId == machine);
                Assert.False(cml.Enabled);
                licence = cml.Id;
            }
            Assert.Equal("ProductionBuildExp", (string)JArray.Parse(Text(Send(host, "GET", "License/License/" + licence)))[0]["LicenseFeatures"]);
            string dates = "&IssueDate=" + DateTime.Today.ToString("yyyy-MM-dd") + "&ExpiryDate=" + DateTime.Today.AddDays(60).ToString("yyyy-MM-dd");
            // The edit asks for Enabled=true and reports success, yet the row read just after is
            // still disabled.
            Assert.Contains("Edited 1 licenses", Text(Send(host, "POST", "License/EditLicenses", Form("LicenseId=" + licence + "&Enabled=true" + dates))));
            using (var context = new ApplicationDbContext())
                Assert.False(context.CustomerMachineLicences.Single(l => l.Id == licence).Enabled);
            // Both the POST route and the GET route answer 202 for this machine, not 200.
            Assert.Equal(HttpStatusCode.Accepted, Send(host, "POST", "License/GetMachineLicenseFile", Form("MachineId=" + machine + "&LicenceType=pro&MachineType=PC")).StatusCode);
            Assert.Equal(HttpStatusCode.Accepted, Send(host, "GET", "License/GetLicenseFile/" + machine).StatusCode);
            string moved = "m" + Id(), email;
            using (var context = new ApplicationDbContext())
                email = context.Customers.Single(c => c.Id == context.CustomerMachineLicences.FirstOrDefault(l => l.Id == licence).CustomerId).EmailAddress;
            Assert.Equal("Licence updated", Text(Send(host, "POST", "License/MachineChange", Form("LicenseId=" + licence + "&EmailAddress=" + email + "&MachineId=" + machine + "&NewMachineId=" + moved))));
            // The licence now reports the new machine id.
            Assert.Equal(moved, (string)JArray.Parse(Text(Send(host, "GET", "License/License/" + licence)))[0]["MachineId"]);
            Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "License/DeleteLicenses", Form("LicenseId=" + licence)).StatusCode);
            using (var context = new ApplicationDbContext())
                Assert.False(context.CustomerMachineLicences.Any(l => l.Id == licence));
        }
    }

    // An unknown machine asking for a licence file is refused and leaves a request, which can be looked up and accepted.
    [Fact]
    public void LicenceRequestIsRecordedLookedUpAndAccepted()
    {
        Start();
        using (var host = new ApiHost("LicenceCutter"))
        {
            string machine = "m" + Id();
            var refused = Send(host, "POST", "License/GetMachineLicenseFile", Form("MachineId=" + machine + "&LicenceType=pro&MachineType=PC"));
            Assert.Equal(HttpStatusCode.Accepted, refused.StatusCode);
            string requestId = JArray.Parse(Text(Send(host, "GET", "License/Requests"))).Single(r => (string)r["MachineId"] == machine)["RequestId"].ToString();
            // The refusal text contains the request id without its first two characters.
            Assert.Contains(requestId.Substring(2), Text(refused));
            Assert.Equal(machine, (string)JArray.Parse(Text(Send(host, "GET", "License/Request/" + requestId)))[0]["MachineId"]);
            var accepted = Send(host, "POST", "License/AcceptRequest", Form("RequestId=" + requestId + "&ContactName=Bo&CompanyName=Co&EmailAddress=" + Id() + "@co.test&MachineId=" + machine
                + "&Description=d&LicenseFeatures=ProductionBuildExp&IssueDate=" + DateTime.Today.ToString("yyyy-MM-dd") + "&ExpiryDate=" + DateTime.Today.AddDays(30).ToString("yyyy-MM-dd")));
            Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
            // Once accepted, the request is listed under RequestsComp.
            Assert.Contains(JArray.Parse(Text(Send(host, "GET", "License/RequestsComp"))), r => (string)r["RequestId"] == requestId);
            Send(host, "POST", "License/DeleteRequests", Form("RequestId=" + requestId));
            Assert.Equal("[]", Text(Send(host, "GET", "License/Request/" + requestId)));
            // A request id that matches no request is refused with 400, even though the other
            // fields are filled.
            Assert.Equal(HttpStatusCode.BadRequest, Send(host, "POST", "License/AcceptRequest", Form("RequestId=AR9999999999&ContactName=Bo&CompanyName=Co&EmailAddress=b@co.test&MachineId=x&IssueDate=2030-01-01&ExpiryDate=2030-02-01")).StatusCode);
        }
    }

    // FlexLM's refusal as the usage tables and the feature file show it.
    [Fact]
    public void FlexLmUsageShowsNoFeatureAndNoFeatureFileIsSent()
    {
        Start();
        using (var host = new ApiHost("LicenceCutter"))
        {
            // Assert.All also passes on an empty array, so this checks only the features that are
            // listed.
            Assert.All(JArray.Parse(Text(Send(host, "GET", "License/FlexLmForServer"))), f => Assert.False((bool)f["Available"]));
            Assert.All(JArray.Parse(Text(Send(host, "GET", "License/FeatureUsageTable"))), f => Assert.Equal(0, (int)f["Total"]));
            var feature = Send(host, "POST", "License/GetMachineLicenseFeatureFile", Form("MachineId=m" + Id() + "&Feature=ProductionBuildExp"));
            Assert.Equal(HttpStatusCode.Accepted, feature.StatusCode);
            // The feature-file refusal names a RegistrationRequestId in its answer.
            Assert.Contains("RegistrationRequestId", Text(feature));
            Assert.Equal(HttpStatusCode.BadRequest, Send(host, "POST", "License/GetMachineLicenseFeatureFile", Form("MachineId=m1&Feature=NoSuchFeature")).StatusCode);
            // The failure text for m1/1 ends with DateExpired.
            Assert.EndsWith("DateExpired", Text(Send(host, "GET", "License/GetLicenseFailure/m1/1")));
        }
    }

    // User-based licensing (the UserBasedLicensing setting): a check-out needs a FlexLM count, and a user limit of 0 forbids it.
    [Fact]
    public void UserFeatureCheckoutIsRefusedAndUserLimitsApply()
    {
        Start();
        // Keeps the device-based manager so finally can restore it for the other tests.
        var deviceBased = Global.FlexLicManager;
        var userBased = new FlexLmLicenseManager(ConfigurationManager.AppSettings["DataDir"]);
        // Sets the private mode flags directly: user-based on, device-based off.
        typeof(FlexLmLicenseManager).GetField("_UserBasedLicensing", Hidden).SetValue(userBased, true);
        typeof(FlexLmLicenseManager).GetField("_DeviceBasedLicensing", Hidden).SetValue(userBased, false);
        // Loads the manager's feature list before it is installed in Global.
        userBased.GetLicensableFeatures();
        // Installs the manager through Global's private static field, which is why the target is
        // null.
        typeof(Global).GetField("_FlexLicManager", Hidden).SetValue(null, userBased);
        try
        {
            using (var host = new ApiHost("LicenceCutter"))
            {
                var checkout = Form("MachineId=m1&Feature=ProductionBuildExp");
                // FlexLM grants no count, so the check-out is refused with this exact text.
                Assert.Equal("Insufficient 'ProductionBuildExp' features.", Text(Send(host, "POST", "License/CheckoutUserLicenseFeatureFile", checkout)));
                // A JSON body that sets a limit of 0 on ProductionBuildExp for the host's own
                // user.
                var limits = new StringContent("{\"set\":[{\"userId\":\"" + host.UserId + "\",\"feature\":\"ProductionBuildExp\",\"limit\":0}]}", System.Text.Encoding.UTF8, "application/json");
                Assert.Equal(HttpStatusCode.OK, Send(host, "POST", "License/UserFeatureLimits", limits).StatusCode);
                Assert.Contains(JArray.Parse(Text(Send(host, "GET", "License/AllUserFeatureLimits"))), l => (string)l["UserId"] == host.UserId);
                // With that limit in place, the refusal changes to "not permitted".
                Assert.Contains("not permitted", Text(Send(host, "POST", "License/CheckoutUserLicenseFeatureFile", Form("MachineId=m1&Feature=ProductionBuildExp"))));
                Assert.Equal("[]", Text(Send(host, "GET", "License/UserCheckouts")));
                Assert.Equal(HttpStatusCode.NotFound, Send(host, "POST", "License/RetainCheckout", Form("MachineId=m1&Feature=ProductionBuildExp")).StatusCode);
                // In user-based mode the device listing answers 501.
                Assert.Equal(HttpStatusCode.NotImplemented, Send(host, "GET", "License/Machines").StatusCode);
            }
        }
        finally { typeof(Global).GetField("_FlexLicManager", Hidden).SetValue(null, deviceBased); }
    }

    [Fact]
    public void LicensingNeedsLicenceCutterRoleItsModeAndValidInput()
    {
        Start();
        using (var admin = new ApiHost("Admin"))
        {
            // The Admin role without LicenceCutter gets 403, on reads and on writes alike.
            Assert.Equal(HttpStatusCode.Forbidden, Send(admin, "GET", "License/Customers").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(admin, "POST", "License/NewMachine", Form("MachineId=x")).StatusCode);
            // With device-based licensing, user check-out answers 501 here rather than 403.
            Assert.Equal(HttpStatusCode.NotImplemented, Send(admin, "POST", "License/CheckoutUserLicenseFeatureFile", Form("MachineId=m1&Feature=ProductionBuildExp")).StatusCode);
            // The unknown licence type "gold" is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(admin, "POST", "License/GetMachineLicenseFile", Form("MachineId=m1&LicenceType=gold&MachineType=PC")).StatusCode);
        }
    }
}
