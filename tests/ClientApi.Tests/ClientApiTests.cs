using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using TDPManager.Experience;
using TpmMaster;
using Xunit;
using F = FennoRix.ExternalServer;
using N = TvpClientApi_NetStandard2.ExternalServer;

// The client libraries (001, 007) and 006's ExperienceServerModel against the web server's own code (tests/Shared/Site.cs),
// signed in through its /SignIn, on data each test makes through the same API. One class: the jobs share the site,
// its database and the TPM setting.
public partial class ClientApiTests
{
    static readonly Site site;
    static readonly TpmMasterServer tpm = new TpmMasterServer(0, "TpmJobs");
    const string Email = "admin@client.test", Pw = "Passw0rd!x";
    static readonly byte[] Data = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();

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
        // What the start's CreateManagers step makes: the health analyser through which uploads reach TPM (its stand-in).
        Global.HealthAnalyser = new HealthAnalyser();
        Environment.SetEnvironmentVariable("TPM_PORT_SERVER", tpm.Port + "@127.0.0.1");
        site = new Site();
    }

    static (N, F) SignedIn(int chunk = 200 * 1024 * 1024)
    {
        var n = new N(site.Url) { ChunkSizeBytes = chunk };
        var f = new F(site.Url) { ChunkSizeBytes = chunk };
        Assert.True(n.SignIn(Email, Pw) & f.SignIn(Email, Pw));
        return (n, f);
    }

    static byte[] Download(Func<Stream, bool> call)
    {
        var m = new MemoryStream();
        Assert.True(call(m));
        return m.ToArray();
    }

    static System.Collections.Generic.KeyValuePair<string, string> Pair(string k, string v) => new System.Collections.Generic.KeyValuePair<string, string>(k, v);

    // A project made through POST /Projects, as the signed-in user.
    static string Project(F f, string name)
    {
        var jar = new CookieContainer();
        foreach (var c in f.GetAuthCookies()) jar.Add(new Uri(site.Url), c);
        using (var http = new HttpClient(new HttpClientHandler { CookieContainer = jar }))
            Assert.Equal(HttpStatusCode.OK, http.PostAsync(site.Url + "Projects", new FormUrlEncodedContent(new[] { Pair("Name", name), Pair("Description", "d") })).Result.StatusCode);
        string e = null;
        return f.GetProjectList(ref e).Single(p => p.Name == name).Id;
    }

    [Fact]
    public void IsReady_SignIn_SignOut()
    {
        string e = null, j = null;
        var n = new N(site.Url); var f = new F(site.Url);
        for (int i = 0; i < 3; i++) Assert.True(n.IsReady() & f.IsReady());
        Assert.False(new F(site.Url + "none").IsReady());
        Assert.False(new N(site.Url + "none").IsReady());
        Assert.False(n.SignIn(Email, "wrong") | f.SignIn(Email, "wrong"));
        // An id token alone: /OidcSignIn asks for the provider's access token too (400), and 007 throws on it.
        Assert.Throws<WebException>(() => f.SignIn("id-token"));
        for (int i = 0; i < 2; i++)
        {
            e = null;
            Assert.True(n.SignIn(Email, Pw) & f.SignIn(Email, Pw));
            Assert.NotNull(n.GetProjectList(ref e));
            Assert.Equal("Admin", f.GetRoles(ref e).First().Name);
            Assert.Null(e);
            Assert.True(n.Signout() & f.SignOut());
            Assert.False(n.UploadFile(N.UploadFolder.Self, null, "a.bin", new MemoryStream(Data), ref e, ref j));
            Assert.Null(f.GetRoles(ref e));
            Assert.Null(f.GetJobStatus("1", ref e));
            Assert.Equal("Only signed in users can get file upload status", e);
        }
    }


    // What the converter leaves for a model that TPM was given (the stand-in converts nothing): the .bin, its thumbnail, an
    // FBX output and a slice of it.
    static void Convert(string modelId)
    {
        string dir = Path.Combine("SiteData", "VRData", modelId), output = Path.GetFullPath(Path.Combine(dir, "part.fbx"));
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "part.bin"), Data);
        File.WriteAllBytes(Path.Combine(dir, "part.png"), new byte[] { 1 });
        File.WriteAllBytes(output, new byte[] { 2 });
        using (var db = new ApplicationDbContext())
        {
            db.ModelFiles.Add(new DraroTra.EFModels.FileConversion.ModelFile { Id = modelId, Name = "part", FileSize = Data.Length, CreatedDate = DateTime.Now, ModifiedDate = DateTime.Now });
            db.SaveChanges();
        }
        FileConversionHelper.SaveModelOutputFileInfo(modelId, "part", output, "FBX");
        FileConversionHelper.SaveModelSliceOutputFileInfo(modelId, "part", output, "FBX", "S-" + modelId);
    }

    static string ModelOfJob(string jobStatus) => System.Xml.Linq.XDocument.Parse(jobStatus).Descendants("ModelId").Single().Value;

    sealed class Unseekable : MemoryStream { public Unseekable(byte[] data) : base(data) { } public override bool CanSeek => false; public override int Read(byte[] b, int o, int c) => base.Read(b, o, Math.Min(c, 300)); }

    // Chunked uploads (Content-Range above ChunkSizeBytes) sent to TPM, the job's status (001 from the conversion log, 007 asking
    // TPM first; an unknown job is not found), and the converted model listed, in the user's folder or the project, and downloaded
    // with its outputs, thumbnail and QR codes.
    [Fact]
    public void ModelUpload_JobStatus_List_Downloads()
    {
        string e = null, j = null, fn = null;
        var (n, f) = SignedIn(1000);
        string project = Project(f, "P1");
        Assert.True(n.UploadFile(N.UploadFolder.Self, null, "self.stp", new MemoryStream(Data), ref e, ref j));
        Assert.True(f.UploadFile(F.UploadFolder.Project, project, "proj.stp", new MemoryStream(Data), new[] { "FBX" }, ref e));
        Assert.Null(e);
        var jobs = Enumerable.Reverse(tpm.Jobs).Take(2).ToArray();
        Assert.Equal(new[] { "proj.stp", "self.stp" }, jobs.Select(t => Path.GetFileName(t.FileName)));
        Assert.All(jobs, t => Assert.Equal(Data, File.ReadAllBytes(t.FileName)));
        string self = ModelOfJob(n.GetJobStatus(j, ref e)), proj = ModelOfJob(f.GetJobStatus(jobs[0].Id.ToString(), ref e));
        Assert.Equal("", f.GetJobStatus("999999", ref e));
        Assert.Contains("(404)", e);
        e = null;
        Assert.Empty(n.GetModelList(null, ref e));
        Convert(self);
        Convert(proj);
        Assert.Equal(self, n.GetModelList(null, ref e).Single(m => m.Id != proj).Id);
        Assert.Equal(N.PermissionLevel.ReadWrite, n.GetModelList(project, ref e).Single().Permission);
        Assert.Equal(proj, f.GetModelList(ref e, project).Single().Id);
        Assert.Empty(new F(site.Url).GetModelList(ref e));
        Assert.Equal(Data, Download(m => n.DownloadModel(m, self, ref fn, ref e)));
        Assert.Equal(Data, Download(m => f.DownloadModel(m, proj, ref fn, ref e)));
        Assert.False(n.DownloadModel(new MemoryStream(), "none", ref fn, ref e));
        Assert.Contains("(404)", e);
        e = null;
        Assert.Equal(new byte[] { 1 }, Download(m => f.DownloadThumbnail(m, proj, ref fn, ref e)));
        Assert.Equal(new byte[] { 2 }, Download(m => n.DownloadOutput(m, self, "FBX", ref fn, ref e)));
        Assert.Equal(new byte[] { 2 }, Download(m => f.DownloadOutput(m, proj, "FBX", ref fn, ref e)));
        string output = f.GetOutputsBySliceUid("S-" + proj, ref e).Single().Id;
        Assert.Equal(new byte[] { 2 }, Download(m => f.DownloadOutput(m, output, ref fn, ref e)));
        var png = F.QrCodeImageFormat.PNG;
        foreach (var qr in new Func<Stream, bool>[] { m => f.DownloadQrcodeForSliceLoad(m, proj, output, png, ref fn, ref e), m => f.DownloadQrcodeForSliceLoad(m, "S-" + proj, png, ref fn, ref e),
            m => f.DownloadQrcodeForSliceLoad(m, "S-" + proj, png, ref fn, ref e, DateTime.UtcNow), m => f.DownloadQrcodeForSliceLoad(m, "S-" + proj, png, ref fn, ref e, "t1") })
            Assert.Equal(0x89, Download(qr)[0]);
        Assert.Null(e);
    }

    // Uploads from a stream that cannot seek, and that answers reads with fewer bytes than asked before its end, go in
    // pieces whose size is known at the last: each is one whole file, one TPM job.
    [Fact]
    public void ModelUploadFromUnseekableStream()
    {
        string e = null, j = null;
        var (n, f) = SignedIn(1000);
        int before = tpm.Jobs.Count;
        Assert.True(n.UploadFile(N.UploadFolder.Self, null, "stream1.stp", new Unseekable(Data), ref e, ref j));
        Assert.True(f.UploadFile(F.UploadFolder.Self, null, "stream7.stp", new Unseekable(Data), null, ref e));
        Assert.Null(e);
        var jobs = tpm.Jobs.Skip(before).ToArray();
        Assert.Equal(new[] { "stream1.stp", "stream7.stp" }, jobs.Select(t => Path.GetFileName(t.FileName)));
        Assert.All(jobs, t => Assert.Equal(Data, File.ReadAllBytes(t.FileName)));
        Assert.Equal(jobs[0].Id.ToString(), j);
    }

    // Documents (non-processed files), chunked and whole, to the common folder and a project: listed and downloaded.
    [Fact]
    public void NonProcUpload_List_Download()
    {
        string e = null, fn = null;
        var (n, f) = SignedIn(1000);
        string project = Project(f, "P2");
        Assert.True(n.UploadNonProcFile(N.UploadFolder.Common, null, "common.pdf", new MemoryStream(Data), ref e, "pdf"));
        f.ChunkSizeBytes = 1 << 20;
        Assert.True(f.UploadNonProcFile(F.UploadFolder.Project, project, "proj.pdf", new MemoryStream(Data), ref e, "pdf"));
        Assert.Null(e);
        var common = n.GetNonProcList(null, ref e).Single(d => d.Folder == "Common");
        // Both clients send the projectId of their non-proc list: only the project's documents come back.
        Assert.Equal(n.GetNonProcList(project, ref e).Select(d => d.Id), f.GetNonProcList(project, ref e).Select(d => d.Id));
        var proj = f.GetNonProcList(project, ref e).Single();
        Assert.Equal(("proj.pdf", Data.Length), (proj.Name, proj.FileSize));
        Assert.Equal(Data, Download(m => n.DownloadNonProc(m, proj.Id, ref fn, ref e)));
        Assert.Equal(Data, Download(m => f.DownloadNonProc(m, common.Id, ref fn, ref e)));
        Assert.Null(e);
    }

    // Processing configurations, projects and formats: the formats are those the licence allows, none while unlicensed.
    [Fact]
    public void Lists()
    {
        string e = null;
        var (n, f) = SignedIn();
        string project = Project(f, "P3");
        Assert.Contains("Default", n.GetConfigList(ref e).Select(c => c.Name));
        Assert.Equal(n.GetConfigList(ref e).Select(c => c.OptionsString), f.GetConfigList(ref e).Select(c => c.OptionsString));
        // An error that the caller starts empty and the request leaves empty: both clients still read the list.
        string e1 = "", e7 = "";
        Assert.Equal(n.GetConfigList(ref e1).Select(c => c.Name), f.GetConfigList(ref e7).Select(c => c.Name));
        Assert.Contains(project, n.GetProjectList(ref e).Select(p => p.Id));
        Assert.Empty(f.GetInputFormatList(ref e));
        Assert.Empty(f.GetOutputFormatList(ref e));
        Assert.Null(e);
    }

    // Roles, and new users made with them: with a password (who can then sign in) or with a generated one.
    [Fact]
    public void Roles_NewUsers()
    {
        string e = null;
        var (_, f) = SignedIn();
        var roles = f.GetRoles(ref e).Where(r => r.Name == "CadFileUploader").ToArray();
        string role = roles[0].Id;
        Assert.True(f.CreateNewUser("C", "Co", "new@client.test", "Passw0rd!y", true, roles, ref e));
        Assert.True(new N(site.Url).SignIn("new@client.test", "Passw0rd!y"));
        Assert.True(f.CreateNewUser("D", "Co", "gen@client.test", true, roles, ref e));
        using (var db = new ApplicationDbContext())
            Assert.Equal(2, db.Users.Count(u => (u.Email == "new@client.test" || u.Email == "gen@client.test") && u.Roles.Any(r => r.RoleId == role)));
        Assert.Null(e);
    }

    // 006's sign-in, package upload and sign-out (its URL from TDP_EXPERIENCE_URL).
    [Fact]
    public void ExperienceServerModel_SignIn_Upload_SignOut()
    {
        Environment.SetEnvironmentVariable("TDP_EXPERIENCE_URL", site.Url.TrimEnd('/'));
        var server = ExperienceServerModel.Instance;
        var pw = new SecureString();
        foreach (char c in Pw) pw.AppendChar(c);
        Assert.True(server.SignIn(Email, pw, out string reply));
        Assert.Equal("Login successful", reply);
        string file = Path.Combine("SiteData", "pack.tdp");
        using (var zip = new System.IO.Compression.ZipArchive(File.Create(file), System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("manifest.xml").Open())) w.Write("<TDP_Contents><FileEntry Name=\"part.stp\" RootFlag=\"true\" AttachFlag=\"false\" /></TDP_Contents>");
            using (var w = zip.CreateEntry("part.stp").Open()) w.Write(Data, 0, Data.Length);
        }
        Assert.True(server.Upload(file, out string result), result);
        Assert.Contains("\"pack.tdp\"", result);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(tpm.Jobs.Last().FileName));
        // Its bodiless POST /SignOut goes without Content-Length under Mono (.NET sends 0), and the listener answers 411 as IIS
        // does; SignOut ignores the answer.
        server.SignOut();
    }
}
