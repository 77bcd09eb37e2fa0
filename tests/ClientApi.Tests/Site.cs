// Test fixture until 010 can be served in-process: a loopback HTTP server answering only what each client call needs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

sealed class Site : IDisposable
{
    public static readonly Encoding L1 = Encoding.GetEncoding(28591);
    public readonly string Url;
    public readonly List<(HttpListenerRequest R, string Body)> Seen = new List<(HttpListenerRequest, string)>();
    readonly HttpListener l = new HttpListener();
    static readonly Dictionary<string, string> Xml = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["/models"] = "<ArrayOfCADFile><CADFile><Id>m1</Id><Name>a.bin</Name><FileSize>3</FileSize><ModifiedDate>2020-01-01</ModifiedDate><Folder>Self</Folder><FolderId>u1</FolderId><Permission>ReadWrite</Permission></CADFile></ArrayOfCADFile>",
        ["/projects"] = "<ArrayOfProject><Project><Id>p1</Id><Name>P</Name><Description>d</Description><ModelCount>1</ModelCount><Permission>Read</Permission></Project></ArrayOfProject>",
        ["/nonproc"] = "<ArrayOfNonProcFile><NonProcFile><Id>n1</Id><Name>a.pdf</Name><FileSize>3</FileSize><Type>pdf</Type><ModifiedDate>2020-01-01</ModifiedDate><Folder>Self</Folder><FolderId>u1</FolderId><Permission>Read</Permission></NonProcFile></ArrayOfNonProcFile>",
        ["/FileConversion/TpmProcessConfigs"] = "<ArrayOfTpmProcessConfiguration><TpmProcessConfiguration><Id>c1</Id><Name>C</Name><Description>d</Description><OptionsString>-x</OptionsString></TpmProcessConfiguration></ArrayOfTpmProcessConfiguration>",
        ["/FileConversion/InputFormats"] = "<InputFormats><Format><Name>STEP</Name></Format></InputFormats>",
        ["/FileConversion/OutputFormats"] = "<OutputFormats><Format><Name>FBX</Name></Format></OutputFormats>",
        ["/UserData/Roles"] = "<ArrayOfRole><Role><Id>r1</Id><Name>Admin</Name><Description>d</Description></Role></ArrayOfRole>",
        ["/Slices/Outputs/s1"] = "<ArrayOfSliceOutput><SliceOutput><Id>o1</Id><Name>a.fbx</Name><Type>FBX</Type><Size>3</Size><ModifiedDate>2020-01-01</ModifiedDate><ModelId>m1</ModelId></SliceOutput></ArrayOfSliceOutput>",
    };

    public Site()
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/";
        t.Stop();
        l.Prefixes.Add(Url);
        l.Start();
        new Thread(() => { try { while (true) Answer(l.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
    }

    void Answer(HttpListenerContext c)
    {
        string body = new StreamReader(c.Request.InputStream, L1).ReadToEnd(), path = c.Request.Url.AbsolutePath, reply;
        lock (Seen) Seen.Add((c.Request, body));
        if (path == "/unlicensed") { c.Response.Redirect(Url + "Error/Unlicensed"); reply = ""; }
        else if (Regex(path, "^/(oidc)?signin$") && (body.Contains("Password=pw") || body.Contains("id_token=")))
        { c.Response.AddHeader("Set-Cookie", ".AspNet.ApplicationCookie=c1; path=/; HttpOnly"); reply = "Login successful"; }
        else if (Regex(path, "/upload$")) reply = "[{\"jobId\":7,\"modelId\":\"m1\"}]";
        else if (!Xml.TryGetValue(path, out reply))
        { c.Response.AddHeader("Content-Disposition", "attachment; filename=\"file.bin\""); reply = c.Request.RawUrl; }
        var bytes = L1.GetBytes(reply);
        if ((c.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
        {
            var z = new MemoryStream();
            using (var g = new GZipStream(z, CompressionMode.Compress)) g.Write(bytes, 0, bytes.Length);
            bytes = z.ToArray();
            c.Response.AddHeader("Content-Encoding", "gzip");
        }
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.Close();
    }

    static bool Regex(string s, string re) => System.Text.RegularExpressions.Regex.IsMatch(s, re, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public void Dispose() => l.Close();
}
