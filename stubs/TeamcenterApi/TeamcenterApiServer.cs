// Stand-in for the Teamcenter API server (plain stand-in): serves Teamcenter nodes and their files from a folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace TeamcenterApi
{
    /// <summary>
    /// Answers the calls of TeamcenterHelper: GET api/tc/ptme/data[/{uid}] with the node held in store/nodes/{uid}.json
    /// (all nodes as an array without a uid), and POST api/tc/ptme/files (UserCdsid, Id, FileUid) by copying
    /// store/files/{FileUid}/* to store/downloads/{Id}/ and answering {"location": path of the copy}.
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
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            if (context.Request.HttpMethod == "GET" && path.EndsWith("/api/tc/ptme/data"))
            {
                var nodes = Directory.Exists(Path.Combine(store, "nodes")) ? Directory.GetFiles(Path.Combine(store, "nodes"), "*.json") : new string[0];
                status = 200;
                body = "[" + string.Join(",", nodes.Select(File.ReadAllText)) + "]";
            }
            else if (context.Request.HttpMethod == "GET" && path.Contains("/api/tc/ptme/data/"))
            {
                string node = Path.Combine(store, "nodes", Path.GetFileName(path) + ".json");
                if (File.Exists(node)) { status = 200; body = File.ReadAllText(node); }
            }
            else if (context.Request.HttpMethod == "POST" && path.EndsWith("/api/tc/ptme/files"))
            {
                // Parsed here: under Mono, HttpUtility.ParseQueryString switches the hosting process to the web configuration.
                var form = new System.Collections.Specialized.NameValueCollection();
                foreach (var pair in new StreamReader(context.Request.InputStream).ReadToEnd().Split('&').Select(p => p.Split(new[] { '=' }, 2)))
                    form.Add(Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "");
                string source = Path.Combine(store, "files", Path.GetFileName(form["FileUid"] ?? ""));
                if (Directory.Exists(source) && !string.IsNullOrEmpty(form["Id"]))
                {
                    string target = Path.Combine(store, "downloads", Path.GetFileName(form["Id"]));
                    Directory.CreateDirectory(target);
                    string copy = null;
                    foreach (string file in Directory.GetFiles(source))
                        File.Copy(file, copy = Path.Combine(target, Path.GetFileName(file)), true);
                    status = 200;
                    body = "{\"location\":" + HttpUtility.JavaScriptStringEncode(copy, true) + "}";
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() { listener.Close(); }
    }
}
