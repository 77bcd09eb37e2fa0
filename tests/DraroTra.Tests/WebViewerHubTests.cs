using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.Hubs;
using DraroTra.Logic;
using DraroTra.Logic.Networking;
using Microsoft.AspNet.SignalR;
using TpmMaster;
using Xunit;

// The web viewer's hub reached in-process through the SignalR stand-in, registered as Startup registers it, with the
// TPM master stand-in as the conversion server. Behind the licence check: nothing passes or fakes it. Each test runs in
// its own AppDomain: once any code calls System.Web's HttpUtility (an upload's answer does), Mono swaps in the web
// configuration system, which hides the test's settings.
public class WebViewerHubTests
{
    static void Run(string test)
    {
        var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
        var run = (HubRun)AppDomain.CreateDomain(test, null, setup).CreateInstanceAndUnwrap(typeof(HubRun).Assembly.FullName, typeof(HubRun).FullName);
        string error = run.Run(test);
        Assert.True(error == null, error);
    }

    [Fact] public void CommandFileGoesToConversionServerAndCompletionReachesOnlyItsViewer() { Run(nameof(HubRun.CommandFileAndCompletion)); }
    [Fact] public void HubRefusesWithoutSignInRoleOrFolderAccessAndUnlicensedOutputs() { Run(nameof(HubRun.Refusals)); }
}

public class HubRun : MarshalByRefObject
{
    TpmMasterServer tpm;

    public string Run(string test)
    {
        try
        {
            // What the start does, outside System.Web: Startup.Configuration's SignalR registration (its ConfigureAuth
            // needs the ASP.NET host), Application_Start's ServerUrlForTpm setting and its health analyser.
            ApiHost.EnsureDatabase();
            GlobalHost.DependencyResolver.Register(typeof(IUserIdProvider), () => Activator.CreateInstance(typeof(Startup).Assembly.GetType("DraroTra.MyIdProvider"), true));
            GlobalHost.HubPipeline.AddModule(new ErrorHandlingPipelineModule());
            typeof(Global).GetField("_ServerUrlForTpm", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "http://127.0.0.1/");
            Global.HealthAnalyser = new HealthAnalyser();
            using (tpm = new TpmMasterServer(0, "TpmJobs"))
            {
                Environment.SetEnvironmentVariable("TPM_PORT_SERVER", tpm.Port + "@127.0.0.1");
                GetType().GetMethod(test).Invoke(this, null);
            }
            return null;
        }
        catch (Exception e) { return (e.InnerException ?? e).ToString(); }
    }

    sealed class Viewer { public LocalHubConnection Hub; public readonly List<string> Calls = new List<string>(); }

    static Viewer Connect(IPrincipal user)
    {
        var v = new Viewer();
        v.Hub = LocalHubConnection.Connect("webViewerHub", new ServerRequest(new Uri("http://127.0.0.1/signalr"), user), (m, a) => { lock (v.Calls) v.Calls.Add(m + " " + string.Join(" ", a)); }).Result;
        return v;
    }

    static ServerMethodResponseBase Call(Viewer v, string method, params object[] args) { return (ServerMethodResponseBase)v.Hub.Invoke(method, args).Result; }

    // The user's own folder, made as for every signed-in user.
    static string FolderOf(ApiHost user)
    {
        using (var context = new ApplicationDbContext())
        {
            UserUploadHelper.EnsureUserFolderExists(context, user.UserId);
            return FolderHelper.GetUserFolderId(context, user.UserId);
        }
    }

    // A model in the owner's folder, with the converted data the optimiser starts from.
    static string Model(ApiHost owner)
    {
        string id = Guid.NewGuid().ToString();
        using (var context = new ApplicationDbContext())
            FolderHelper.SetAsFolderContent(context, id, new[] { FolderOf(owner) });
        Directory.CreateDirectory(Path.Combine("DraroTraTestData", "VRData", id));
        File.WriteAllText(Path.Combine("DraroTraTestData", "VRData", id, "part.bellelin"), "model");
        return id;
    }

    static HttpStatusCode Notify(ApiHost host, string route, string outputId)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "JobId", "1" }, { "OutputId", outputId }, { "Status", "Complete" }, { "OutputFormat", "OBJ" } });
        return host.Client.PostAsync(route, form).Result.StatusCode;
    }

    // Two viewers connected (by their user ids); the owner's command file goes to the conversion server, and the
    // controller's push on the job's completion reaches that viewer only; after a reconnect the other is still reached;
    // a disconnect clears up.
    public void CommandFileAndCompletion()
    {
        using (var owner = new ApiHost("CadFileUploader"))
        using (var admin = new ApiHost("Admin"))
        {
            string modelId = Model(owner);
            Viewer a = Connect(owner.Principal), b = Connect(admin.Principal);
            string temp = Path.Combine("DraroTraTestData", "Temp", "WebViewer", a.Hub.ConnectionId);
            Assert.True(Directory.Exists(temp));
            Assert.Equal(owner.UserId, a.Hub.UserId);

            var sent = Call(a, "receiveCommandFileString", modelId, "hide all");
            Assert.True(sent.Ok, sent.Message);
            TpmMasterServer.Job job = tpm.Jobs.Last();
            Assert.Equal("WebViewerOptimizationBackend", job.Process);
            Assert.Equal("hide all", File.ReadAllText(job.FileName));
            Assert.Contains($"ModelId {modelId} OutputId {a.Hub.ConnectionId}", job.Options);
            Assert.Contains(a.Calls, c => c.StartsWith("logMessage") && c.Contains($"Created TPM job {job.Id}"));

            a.Calls.Clear();
            File.WriteAllText(Path.Combine(temp, "1_draco.glb"), "glb");
            Assert.Equal(HttpStatusCode.OK, Notify(owner, "WebViewer/OptimizationJobCompleted", a.Hub.ConnectionId));
            Assert.Equal(new[] { $"loadOptGltf {a.Hub.ConnectionId} AfterCommandFileOptimization", "showTimings System.Collections.Generic.List`1[DraroTra.Hubs.ProcessStepTiming]" }, a.Calls);
            Assert.Empty(b.Calls);

            // The same command file again, with the optimiser's copy of it beside its result: the result is reused.
            a.Calls.Clear();
            File.WriteAllText(Path.Combine(temp, "1.commandfile"), "hide all");
            Assert.True(((ApplyOptimizationResponse)Call(a, "receiveCommandFileString", modelId, "hide all")).ExistingDataFound);
            Assert.Equal(new[] { $"loadOptGltf {modelId} AfterCommandFileOptimization" }, a.Calls.Skip(1));
            Assert.Equal(job, tpm.Jobs.Last());
            // The same command file for another model is that model's own job, not the first model's result.
            string otherModelId = Model(owner);
            Assert.False(Call(a, "receiveCommandFileString", otherModelId, "hide all") is ApplyOptimizationResponse);
            Assert.Contains($"ModelId {otherModelId} OutputId {a.Hub.ConnectionId}", tpm.Jobs.Last().Options);

            b.Hub.Reconnect().Wait();
            Assert.Equal(HttpStatusCode.OK, Notify(owner, "WebViewer/OutputJobCompleted/OBJ", b.Hub.ConnectionId));
            Assert.Equal(new[] { "showError Failed to create OBJ output" }, b.Calls);

            a.Hub.Disconnect().Wait();
            Assert.False(Directory.Exists(temp));
            b.Hub.Disconnect().Wait();
        }
    }

    // The hub's rules: signed in, one of the uploader roles, read access to the model's folder, a plain model id;
    // and no output format while the licence is refused. Nothing reaches the conversion server.
    public void Refusals()
    {
        using (var owner = new ApiHost("CadFileUploader"))
        using (var stranger = new ApiHost("SubAdmin"))
        using (var expert = new ApiHost("RemoteExpert"))
        {
            string modelId = Model(owner);
            FolderOf(stranger);
            int jobs = tpm.Jobs.Count;
            Assert.Equal("User signin is missing or expired.", Call(Connect(new GenericPrincipal(new GenericIdentity(""), null)), "receiveCommandFileString", modelId, "x").Message);
            Assert.Equal("User lacks required role.", Call(Connect(expert.Principal), "receiveCommandFileString", modelId, "x").Message);
            Viewer s = Connect(stranger.Principal), o = Connect(owner.Principal);
            Assert.Equal("User lacks read access for model.", Call(s, "receiveCommandFileString", modelId, "x").Message);
            Assert.Equal("Invalid model id.", Call(o, "receiveCommandFileString", "..", "x").Message);
            var results = Call(o, "requestResults", modelId, "OBJ", "r");
            Assert.False(results.Ok);
            Assert.Equal("Requested format 'OBJ' isn't supported.", results.Message);
            Assert.Equal(jobs, tpm.Jobs.Count);
        }
    }
}
