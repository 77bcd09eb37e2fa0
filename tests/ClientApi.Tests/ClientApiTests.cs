using System;
using System.IO;
using System.Linq;
using Xunit;
using F = FennoRix.ExternalServer;
using N = TvpClientApi_NetStandard2.ExternalServer;

public class ClientApiTests
{
    static readonly byte[] Data = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();

    class OneWay : MemoryStream { public OneWay() : base(Data) { } public override bool CanSeek => false; }

    static (N, F) SignedIn(Site s, int chunk = 200 * 1024 * 1024)
    {
        var n = new N(s.Url) { ChunkSizeBytes = chunk };
        var f = new F(s.Url) { ChunkSizeBytes = chunk };
        Assert.True(n.SignIn("a@b.c", "pw") & f.SignIn("a@b.c", "pw"));
        return (n, f);
    }

    // The file bytes of each multipart upload posted to path, joined.
    static string Sent(Site s, string path) => string.Concat(s.Seen.Where(h => h.R.Url.AbsolutePath == path)
        .Select(h => { int i = h.Body.IndexOf("octet-stream\r\n\r\n") + 16; return h.Body.Substring(i, h.Body.LastIndexOf("\r\n--") - i); }));

    static string[] Ranges(Site s, string path) => s.Seen.Where(h => h.R.Url.AbsolutePath == path).Select(h => h.R.Headers["Content-Range"]).ToArray();

    [Fact]
    public void IsReady_TrueWhenServed_FalseOnAnErrorPage_AndNeverHangs()
    {
        using var s = new Site();
        var n = new N(s.Url); var f = new F(s.Url);
        for (int i = 0; i < 3; i++) Assert.True(n.IsReady() & f.IsReady());
        Assert.False(new N(s.Url + "unlicensed").IsReady() | new F(s.Url + "unlicensed").IsReady());
    }

    [Fact]
    public void SignIn_KeepsTheCookie_SignOutDropsIt()
    {
        using var s = new Site();
        string e = null, j = null;
        var n = new N(s.Url); var f = new F(s.Url);
        Assert.False(n.SignIn("a@b.c", "bad") | f.SignIn("a@b.c", "bad"));
        Assert.True(n.SignIn("a@b.c", "pw") & f.SignIn("a@b.c", "pw"));
        n.GetProjectList(ref e); f.GetProjectList(ref e);
        Assert.Equal(new[] { ".AspNet.ApplicationCookie=c1", ".AspNet.ApplicationCookie=c1" }, s.Seen.Where(h => h.R.Url.AbsolutePath == "/projects").Select(h => h.R.Headers["Cookie"]));
        for (int i = 0; i < 2; i++)
        {
            Assert.True(n.Signout() & f.SignOut());
            Assert.False(n.UploadFile(N.UploadFolder.Self, null, "a.stp", new MemoryStream(Data), ref e, ref j));
            Assert.Equal("Only signed in users can upload files", e);
            Assert.Null(f.GetRoles(ref e));
            e = null;
            Assert.True(n.SignIn("a@b.c", "pw") & f.SignIn("token"));
            Assert.Equal("Admin", f.GetRoles(ref e).Single().Name);
        }
        Assert.Equal("id_token=token", s.Seen.Last(h => h.R.Url.AbsolutePath == "/oidcsignin").Body);
    }

    [Fact]
    public void UploadFile_SendsContentRangeChunksAboveChunkSize_AndReadsTheJobId()
    {
        using var s = new Site();
        string e = null, j = null;
        var (n, f) = SignedIn(s, 1000);
        Assert.True(n.UploadFile(N.UploadFolder.Project, "p1", "a.stp", new MemoryStream(Data), ref e, ref j));
        Assert.Equal("7", j);
        Assert.True(f.UploadFile(F.UploadFolder.Project, "p1", "a.stp", new MemoryStream(Data), new[] { "FBX" }, ref e));
        Assert.True(f.UploadFile(F.UploadFolder.Self, null, "a.stp", new OneWay(), null, ref e));
        Assert.Null(e);
        var whole = new[] { "bytes 0-999/2500", "bytes 1000-1999/2500", "bytes 2000-2499/2500" };
        Assert.Equal(whole.Concat(whole).Concat(new[] { "bytes 0-1000/*", "bytes 1000-2000/*", "bytes 2000-2500/2500" }), Ranges(s, "/models/upload"));
        Assert.Equal(string.Concat(Enumerable.Repeat(Site.L1.GetString(Data), 3)), Sent(s, "/models/upload"));
        Assert.Contains("name=\"UploadToProject\"\r\n\r\np1", s.Seen.Last(h => h.Body.Contains("FBX")).Body);
    }

    [Fact]
    public void UploadNonProcFile_PostsTheDocument()
    {
        using var s = new Site();
        string e = null;
        var (n, f) = SignedIn(s);
        Assert.True(n.UploadNonProcFile(N.UploadFolder.Common, null, "a.pdf", new MemoryStream(Data), ref e, "pdf"));
        Assert.True(f.UploadNonProcFile(F.UploadFolder.Project, "p1", "a.pdf", new MemoryStream(Data), ref e));
        Assert.True(f.UploadNonProcFile(F.UploadFolder.Common, null, "a.pdf", new MemoryStream(Data), ref e, "pdf"));
        f.ChunkSizeBytes = 1000;
        Assert.True(f.UploadNonProcFile(F.UploadFolder.Common, null, "a.pdf", new MemoryStream(Data), ref e, "pdf"));
        Assert.True(f.UploadNonProcFile(F.UploadFolder.Common, null, "a.pdf", new OneWay(), ref e, "pdf"));
        Assert.Null(e);
        Assert.Equal(new[] { null, null, null, "bytes 0-999/2500", "bytes 1000-1999/2500", "bytes 2000-2499/2500", "bytes 0-1000/*", "bytes 1000-2000/*", "bytes 2000-2500/2500" }, Ranges(s, "/nonproc/upload"));
        Assert.Equal(string.Concat(Enumerable.Repeat(Site.L1.GetString(Data), 5)), Sent(s, "/nonproc/upload"));
        Assert.Contains("name=\"UploadToProject\"\r\n\r\np1\r\n--", s.Seen[3].Body);
        Assert.All(s.Seen.Skip(4), h => Assert.Contains("name=\"UploadFolder\"\r\n\r\nCommon\r\n--", h.Body));
    }

    [Fact]
    public void Lists_AreReadFromTheServersXml()
    {
        using var s = new Site();
        string e = null;
        var (n, f) = SignedIn(s);
        Assert.Equal(new[] { "m1", "p1", "n1", "-x" }, new[] { n.GetModelList("p1", ref e).Single().Id, n.GetProjectList(ref e).Single().Id, n.GetNonProcList(null, ref e).Single().Id, n.GetConfigList(ref e).Single().OptionsString });
        Assert.Equal(new[] { "m1", "p1", "n1", "-x", "STEP", "FBX", "m1" }, new[] { f.GetModelList(ref e, "p1").Single().Id, f.GetProjectList(ref e).Single().Id, f.GetNonProcList(null, ref e).Single().Id,
            f.GetConfigList(ref e).Single().OptionsString, f.GetInputFormatList(ref e).Single().Name, f.GetOutputFormatList(ref e).Single().Name, f.GetOutputsBySliceUid("s1", ref e).Single().ModelId });
        Assert.Null(e);
        Assert.Equal(N.PermissionLevel.ReadWrite, n.GetModelList(null, ref e)[0].Permission);
        Assert.Equal(F.PermissionLevel.Read, f.GetProjectList(ref e)[0].Permission);
        Assert.Contains(s.Seen, h => h.R.RawUrl == "/models?Images=false&projectId=p1&sort=ModifiedDate&order=desc");
    }

    [Fact]
    public void Downloads_WriteTheBodyAndTakeTheFileName()
    {
        using var s = new Site();
        string e = null, fn = null;
        var m = new MemoryStream();
        var (n, f) = SignedIn(s);
        var png = F.QrCodeImageFormat.PNG;
        Assert.True(n.DownloadModel(m, "m1", ref fn, ref e) & n.DownloadOutput(m, "m1", "FBX", ref fn, ref e) & n.DownloadNonProc(m, "n1", ref fn, ref e)
            & f.DownloadModel(m, "m1", ref fn, ref e) & f.DownloadOutput(m, "m1", "FBX", ref fn, ref e) & f.DownloadOutput(m, "o1", ref fn, ref e)
            & f.DownloadThumbnail(m, "m1", ref fn, ref e) & f.DownloadNonProc(m, "n1", ref fn, ref e) & f.DownloadQrcodeForSliceLoad(m, "m1", "o1", png, ref fn, ref e)
            & f.DownloadQrcodeForSliceLoad(m, "s1", png, ref fn, ref e) & f.DownloadQrcodeForSliceLoad(m, "s1", png, ref fn, ref e, DateTime.UtcNow) & f.DownloadQrcodeForSliceLoad(m, "s1", png, ref fn, ref e, "t1"));
        Assert.Null(e);
        Assert.Equal("file.bin", fn);
        Assert.Equal("/Models/m1/Output/m1/FBX/NonProc/n1/Models/m1/Output/m1/FBX/Output/o1/Models/m1/Thumbnail/NonProc/n1/QrCodes/CreateDeeplinkUrl/PNG?model=m1&output=o1"
            + "/Slices/s1/QrCode/PNG/Slices/s1/QrCode/PNG/Slices/s1/QrCode/PNG", Site.L1.GetString(m.ToArray()));
        Assert.Equal("\"t1\"", s.Seen.Last().R.Headers["If-None-Match"]);
    }

    [Fact]
    public void GetJobStatus_ReturnsTheServersText()
    {
        using var s = new Site();
        string e = null;
        Assert.Null(new N(s.Url).GetJobStatus("42", ref e));
        Assert.Equal("Only signed in users can get file upload status", e);
        e = null;
        var (n, f) = SignedIn(s);
        Assert.Equal("/FileConversion/JobStatusFromConversionLog/42", n.GetJobStatus("42", ref e));
        Assert.StartsWith("/Tpm/JobStatus/", f.GetJobStatus("42", ref e));
        Assert.Null(e);
    }

    [Fact]
    public void Roles_AndNewUsers()
    {
        using var s = new Site();
        string e = null;
        var (_, f) = SignedIn(s);
        var roles = f.GetRoles(ref e);
        Assert.Equal("Admin", roles.Single().Name);
        for (int i = 0; i < 2; i++)
            Assert.True(f.CreateNewUser("C", "Co", "x@y.z", "pw2", true, roles, ref e) & f.CreateNewUser("D", "Co", "d@y.z", false, roles, ref e));
        Assert.True(f.IsReady());
        Assert.Null(e);
        Assert.Equal(new[] { "ContactName=C&CompanyName=Co&Email=x@y.z&Password=pw2&ConfirmPassword=pw2&EmailConfirmed=True&PasswordExpired=true&Roles=r1",
            "ContactName=D&CompanyName=Co&Email=d@y.z&EmailConfirmed=False&GenerateRandomPassword=true&PasswordExpired=true&Roles=r1" },
            s.Seen.Where(h => h.R.Url.AbsolutePath == "/UserData/NewUser").Select(h => h.Body).Distinct());
    }
}
