// Test helper: the site (010_DraroTra/src's markup and Web.config, the built assemblies in bin/) in an ASP.NET
// application domain made by System.Web.Hosting.ApplicationHost, on its own SQLite database. Requests run through
// HttpRuntime's pipeline (Web.config's modules: the OWIN start-up, cookie sign-in) and the runtime's own page
// building. For the pages Global.asax is left out: Application_Start runs and refuses the licence, but Global's
// request gate is not wired, as ApiHost serves the API without it. Nothing passes or fakes the licence check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

public sealed class PageHost : MarshalByRefObject
{
    static readonly Dictionary<bool, PageHost> started = new Dictionary<bool, PageHost>();
    readonly Dictionary<string, string> cookies = new Dictionary<string, string>();

    [Serializable]
    public sealed class Answer
    {
        public int Status; public string Location, Type, Body;
    }

    /// <summary>Copies the site beside the test output, once per run, and starts its application domain; withGlobal
    /// keeps Global.asax, so that the application (Application_Start, the request gate) runs as on the site.</summary>
    public static PageHost Start(bool withGlobal = false)
    {
        PageHost host;
        if (started.TryGetValue(withGlobal, out host)) return host;
        string outDir = AppDomain.CurrentDomain.BaseDirectory, src = outDir;
        while (!Directory.Exists(Path.Combine(src, "010_DraroTra", "src"))) src = Path.GetDirectoryName(src.TrimEnd('/'));
        src = Path.Combine(src, "010_DraroTra", "src");
        string site = Path.Combine(outDir, withGlobal ? "GateSite" : "PagesSite"), data = site + "Data";
        foreach (var dir in new[] { site, data }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string rel = file.Substring(src.Length + 1);
            if (rel.EndsWith(".cs") || rel.StartsWith("obj/") || rel == "Global.asax" && !withGlobal || rel.EndsWith("SQLite.Interop.dll")) continue;
            Copy(file, Path.Combine(site, rel));
        }
        foreach (var file in Directory.GetFiles(outDir).Where(f => !f.EndsWith("SQLite.Interop.dll"))) Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
        // One native SQLite in the process: both domains load the test output's (a second copy crashes in sqlite3_step).
        symlink(Path.Combine(outDir, "SQLite.Interop.dll"), Path.Combine(site, "bin", "SQLite.Interop.dll"));
        // Its own DataDir, and the screens that settings hide switched on (tags, subfolders, database, user licences, reset without e-mail).
        File.WriteAllText(Path.Combine(site, "Web.config"), File.ReadAllText(Path.Combine(src, "Web.config")).Replace("/var/tmp/drarotra/", data + "/")
            .Replace("\"UserBasedLicensing\" value=\"false\"", "\"UserBasedLicensing\" value=\"true\"").Replace("<appSettings>", "<appSettings><add key='EnableTags' value='true'/><add key='EnableSubFolders' value='true'/><add key='AllowManageDatabase' value='true'/><add key='AllowResetNoSmtp' value='true'/>"));
        Directory.CreateDirectory(Path.Combine(data, "DataDir"));
        host = (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", site);
        host.RunApplicationStart(withGlobal);
        return started[withGlobal] = host;
    }

    [DllImport("libc")] static extern int symlink(string target, string link);

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        File.Copy(from, to, true);
    }

    public override object InitializeLifetimeService() { return null; }

    // Application_Start (the licence refused, the database made and seeded, the routes), run by the first request
    // or, without Global.asax, called as the host calls it; then its start-up steps are awaited.
    void RunApplicationStart(bool withGlobal)
    {
        if (withGlobal) Get("Error/Unlicensed.aspx");
        else typeof(Global).GetMethod("Application_Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Global(), new object[] { null, EventArgs.Empty });
        for (int i = 0; i < 600 && !Global.ApplicationReady; i++) Thread.Sleep(100);
        if (!Global.ApplicationReady) throw new InvalidOperationException("start-up steps not completed: " + Global.ApplicationNotReadyText);
    }

    /// <summary>Makes an enabled user with every role (or none) as Register does (user manager, profile, own folder); returns its e-mail.</summary>
    public string CreateUser(bool allRoles, string password)
    {
        string email = Guid.NewGuid().ToString("N").Substring(0, 10) + "@t.test";
        using (var context = new ApplicationDbContext())
        using (var manager = new ApplicationUserManager(new UserStore<ApplicationUser>(context)))
        {
            var user = new ApplicationUser { UserName = email, Email = email, EmailConfirmed = true, Enabled = true };
            var created = manager.Create(user, password);
            if (!created.Succeeded) throw new InvalidOperationException(string.Join("; ", created.Errors));
            if (allRoles) manager.AddToRoles(user.Id, context.Roles.Select(r => r.Name).ToArray());
            UserProfileHelper.SetupNewUser(user, "Tester", "Test Co");
        }
        return email;
    }

    /// <summary>What an administrator does for a newly registered account.</summary>
    public void Enable(string email)
    {
        using (var context = new ApplicationDbContext())
        {
            context.Users.Single(u => u.Email == email).Enabled = true;
            context.SaveChanges();
        }
    }

    public void SignOut() { cookies.Clear(); }

    public Answer Get(string path) { return Send("GET", path, null, null); }

    /// <summary>Gets the page, fills its form (fields named by their control ID) and posts it with the submit button of the given text.</summary>
    public Answer Post(string path, string button, params string[] idsAndValues)
    {
        var form = new List<string>();
        foreach (Match input in Regex.Matches(Get(path).Body, "<input [^>]*>"))
        {
            string name = Attribute(input.Value, "name"), type = Attribute(input.Value, "type"), value = Attribute(input.Value, "value") ?? "";
            if (name == null || type == "checkbox" || type == "submit" && value != button) continue;
            for (int i = 0; i < idsAndValues.Length; i += 2)
                if (name.EndsWith("$" + idsAndValues[i])) value = idsAndValues[i + 1];
            form.Add(HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(value));
        }
        return Send("POST", path, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(string.Join("&", form)));
    }

    static string Attribute(string tag, string name)
    {
        var m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
        return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
    }

    /// <summary>A request with the cookies held, as a browser or an API client sends it.</summary>
    public Answer Send(string method, string path, string contentType, byte[] body)
    {
        var output = new StringWriter();
        string[] parts = path.Split('?');
        var request = new Request(parts[0], parts.Length > 1 ? parts[1] : "", output, string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value)), method, contentType, body);
        HttpRuntime.ProcessRequest(request);
        request.Done.WaitOne(TimeSpan.FromMinutes(2));
        foreach (var cookie in request.SetCookies)
        {
            string pair = cookie.Split(';')[0];
            int eq = pair.IndexOf('=');
            string name = pair.Substring(0, eq), value = pair.Substring(eq + 1);
            if (value == "" || cookie.Contains("expires=Mon, 01-Jan-1900") || cookie.Contains("expires=Thu, 01-Jan-1970")) cookies.Remove(name); else cookies[name] = value;
        }
        return new Answer { Status = request.Status, Location = request.Location, Type = request.Type, Body = output.ToString() };
    }

    // A browser's request: the verb, the form body and the cookies it holds; keeps the answer's status and headers.
    sealed class Request : SimpleWorkerRequest
    {
        readonly string path, cookie, method, contentType; readonly byte[] body;
        public int Status = 200; public string Location, Type;
        public readonly List<string> SetCookies = new List<string>();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public Request(string page, string query, TextWriter output, string cookie, string method, string contentType, byte[] body) : base(page, query, output)
        {
            this.path = "/" + page; this.cookie = cookie; this.method = method; this.contentType = contentType; this.body = body;
        }
        // the whole path names the page (SimpleWorkerRequest would take what follows its first folder as path info)
        public override string GetUriPath() { return path; }
        public override string GetFilePath() { return path; }
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return GetAppPathTranslated() + path.Substring(1); }
        public override string GetHttpVerbName() { return method; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderCookie) return cookie;
            if (body != null && index == HeaderContentType) return contentType;
            if (body != null && index == HeaderContentLength) return body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (name == "Location") Location = value;
            if (name == "Content-Type") Type = value;
            if (name == "Set-Cookie") SetCookies.Add(value);
        }
        public override void EndOfRequest() { Done.Set(); }
    }
}
