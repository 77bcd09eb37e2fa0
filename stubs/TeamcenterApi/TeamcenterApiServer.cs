// Stand-in for the Teamcenter API server (plain stand-in): serves Teamcenter nodes, their files and users' read access from a folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TeamcenterApi
{
    /// <summary>
    /// Answers the calls of TeamcenterHelper and TeamcenterSessionManager from a store folder: store/nodes/{uid}.json (a node),
    /// store/files/{fileUid}/* (its file), store/access/{cdsid}.txt (the uids a user may read, one a line), store/sessions/{id}.json.
    /// Single site: GET api/tc/ptme/data[/{uid}] (all nodes as an array without a uid), POST api/tc/ptme/files (UserCdsid, Id,
    /// FileUid: store/files/{FileUid}/* copied to store/downloads/{Id}/, answering {"location": path of the copy}),
    /// GET api/tc/ptme/fileaccess/{uid}?cdsid= (200 when the user may read it, else 403), POST api/tc/ptme/fileaccess
    /// ({"accessorID", "objectUIDs"}: {"status": {uid: bool}}). Multi-site: GET/POST api/Sessions (the sessions; a new one for
    /// {"SiteUrl", "UseFsc", "FscUrl"}) and, for a known session, GET api/Sessions/{id}/ObjectData/{uid}, GET .../Privileges/{uid},
    /// POST .../Privileges and POST .../DownloadFile (User, ImanFileUid, DownloadId), answered as their single-site forms.
    /// </summary>
    public sealed class TeamcenterApiServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string store;

        public TeamcenterApiServer(string prefix, string storeDir)
        {
            store = Path.GetFullPath(storeDir);
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public static void Main(string[] args)
        {
            using (new TeamcenterApiServer(args[0], args[1]))
            {
                Console.WriteLine("Teamcenter API stand-in on {0}, store {1}; Enter stops.", args[0], args[1]);
                Console.ReadLine();
            }
        }

        void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(OnRequest, null); }
            catch (Exception) { return; }
            int status = 404;
            string body = "";
            string method = context.Request.HttpMethod, path = context.Request.Url.AbsolutePath.TrimEnd('/'), cdsid = Form(context.Request.Url.Query.TrimStart('?'))["cdsid"];
            string input = new StreamReader(context.Request.InputStream).ReadToEnd();
            string[] session = path.Split('/').SkipWhile(s => s != "Sessions").ToArray(); // Sessions, id, call, uid
            if (session.Length > 2 && !File.Exists(Path.Combine(store, "sessions", Path.GetFileName(session[1]) + ".json")))
                session = new string[0]; // unknown session: 404
            if (method == "GET" && path.EndsWith("/api/tc/ptme/data"))
            {
                var nodes = Directory.Exists(Path.Combine(store, "nodes")) ? Directory.GetFiles(Path.Combine(store, "nodes"), "*.json") : new string[0];
                status = 200;
                body = "[" + string.Join(",", nodes.Select(File.ReadAllText)) + "]";
            }
            else if (method == "GET" && (path.Contains("/api/tc/ptme/data/") || session.Length == 4 && session[2] == "ObjectData"))
            {
                string node = Path.Combine(store, "nodes", Path.GetFileName(path) + ".json");
                if (File.Exists(node)) { status = 200; body = File.ReadAllText(node); }
            }
            else if (method == "POST" && (path.EndsWith("/api/tc/ptme/files") || session.Length == 3 && session[2] == "DownloadFile"))
            {
                var form = Form(input);
                bool single = session.Length == 0;
                string copy = Download(form[single ? "FileUid" : "ImanFileUid"], form[single ? "Id" : "DownloadId"]);
                if (copy != null) { status = 200; body = new JObject { ["location"] = copy }.ToString(); }
            }
            else if (method == "GET" && (path.Contains("/api/tc/ptme/fileaccess/") || session.Length == 4 && session[2] == "Privileges"))
                status = CanRead(cdsid, Path.GetFileName(path)) ? 200 : 403;
            else if (method == "POST" && (path.EndsWith("/api/tc/ptme/fileaccess") || session.Length == 3 && session[2] == "Privileges"))
            {
                var request = JObject.Parse(input);
                var access = new JObject();
                foreach (string uid in request["objectUIDs"])
                    access[uid] = CanRead((string)request["accessorID"], uid);
                status = 200;
                body = new JObject { ["status"] = access }.ToString();
            }
            else if (method == "GET" && session.Length == 1)
            {
                var sessions = Directory.Exists(Path.Combine(store, "sessions")) ? Directory.GetFiles(Path.Combine(store, "sessions"), "*.json") : new string[0];
                status = 200;
                body = "[" + string.Join(",", sessions.Select(File.ReadAllText)) + "]";
            }
            else if (method == "POST" && session.Length == 1)
            {
                var site = JObject.Parse(input);
                site["SessionId"] = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.Combine(store, "sessions"));
                File.WriteAllText(Path.Combine(store, "sessions", site["SessionId"] + ".json"), body = site.ToString());
                status = 200;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // Form and query parsed here: under Mono, HttpUtility.ParseQueryString switches the hosting process to the web configuration.
        static System.Collections.Specialized.NameValueCollection Form(string input)
        {
            var form = new System.Collections.Specialized.NameValueCollection();
            foreach (var pair in input.Split('&').Select(p => p.Split(new[] { '=' }, 2)))
                form.Add(Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "");
            return form;
        }

        // Copies the file uid's files to downloads/{id}/ and answers the path of the copy (null when there is no such file).
        string Download(string fileUid, string id)
        {
            string source = Path.Combine(store, "files", Path.GetFileName(fileUid ?? ""));
            if (!Directory.Exists(source) || string.IsNullOrEmpty(id))
                return null;
            string target = Path.Combine(store, "downloads", Path.GetFileName(id));
            Directory.CreateDirectory(target);
            string copy = null;
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, copy = Path.Combine(target, Path.GetFileName(file)), true);
            return copy;
        }

        bool CanRead(string cdsid, string uid)
        {
            string access = Path.Combine(store, "access", Path.GetFileName(cdsid ?? "") + ".txt");
            return !string.IsNullOrEmpty(cdsid) && File.Exists(access) && File.ReadAllLines(access).Contains(uid);
        }

        public void Dispose() { listener.Close(); }
    }
}
