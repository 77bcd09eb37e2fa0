using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Host.SystemWeb;

// The web server's own Web API (SetupConfig.Register) on a loopback listener, each request first through the app's own
// OWIN start-up (Startup.Configuration: Identity per request, cookie sign-in), as the site's OWIN host runs it, so
// /SignIn's cookie comes back and later requests carry the user. Behind the licence check: Global's 403 gate is in the
// ASP.NET request pipeline, which this host does not run. "/" answers as the site's start page does.
sealed class Site : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly HttpConfiguration config = new HttpConfiguration();
    readonly HttpMessageInvoker api;
    readonly Func<IOwinContext, Task> owin;
    public readonly string Url;

    public Site(string url = null)
    {
        // Mono's HttpUtility would otherwise set up System.Web's configuration, and the test's appSettings vanish.
        System.Web.Util.HttpEncoder.Current = System.Web.Util.HttpEncoder.Default;
        // The application's virtual path, as ASP.NET's host gives it (the start-up's cookie paths are made from it).
        AppDomain.CurrentDomain.SetData(".appVPath", "/");
        // Mono's VirtualPathUtility sets up System.Web's configuration, and the test's App.config would vanish: it is kept,
        // as the site keeps its Web.config.
        var configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
        object appConfig = configSystem.GetValue(null);
        var app = new AppBuilder();
        new DraroTra.Startup().Configuration(app);
        configSystem.SetValue(null, appConfig);
        owin = app.Build();
        DraroTra.SetupConfig.Register(config);
        api = new HttpMessageInvoker(new HttpServer(config));
        if (url == null)
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/";
            t.Stop();
        }
        Url = url;
        listener.Prefixes.Add(url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch (Exception) { return; }
            new Thread(() =>
            {
                // A response already sent or closed (Mono's listener answers a POST without Content-Length 411 itself) keeps its status.
                try { Answer(c.Request, c.Response); } catch (Exception e) { Console.Error.WriteLine(e); try { c.Response.StatusCode = 500; } catch (InvalidOperationException) { } }
                c.Response.Close();
            }) { IsBackground = true }.Start();
        }
    }

    void Answer(HttpListenerRequest r, HttpListenerResponse to)
    {
        var ctx = new OwinContext();
        ctx.Request.Method = r.HttpMethod;
        ctx.Request.Path = new PathString(r.Url.AbsolutePath);
        ctx.Request.QueryString = r.Url.Query.TrimStart('?');
        ctx.Request.LocalPort = r.Url.Port;
        foreach (string k in r.Headers) ctx.Request.Headers[k] = r.Headers.GetValues(k);
        var http = new HttpContext(new HttpRequest("", r.Url.ToString(), ctx.Request.QueryString), new HttpResponse(TextWriter.Null));
        http.Items[OwinEnvironment.ItemKey] = ctx.Environment;
        HttpContext.Current = http;
        owin(ctx).Wait();
        var user = ctx.Request.User ?? new GenericPrincipal(new GenericIdentity(""), new string[0]);
        http.User = Thread.CurrentPrincipal = user;

        HttpResponseMessage res;
        if (r.Url.AbsolutePath == "/") res = new HttpResponseMessage(HttpStatusCode.OK);
        else
        {
            var req = new HttpRequestMessage(new HttpMethod(r.HttpMethod), r.Url) { Content = new StreamContent(r.InputStream) };
            foreach (string k in r.Headers)
                if (!req.Headers.TryAddWithoutValidation(k, r.Headers.GetValues(k))) req.Content.Headers.TryAddWithoutValidation(k, r.Headers.GetValues(k));
            req.SetRequestContext(new HttpRequestContext { Principal = user, Configuration = config, IsLocal = true });
            req.SetOwinContext(ctx);
            res = api.SendAsync(req, CancellationToken.None).Result;
        }
        to.StatusCode = (int)res.StatusCode;
        foreach (var h in ctx.Response.Headers) foreach (string v in h.Value) to.AddHeader(h.Key, v);
        var headers = new List<KeyValuePair<string, IEnumerable<string>>>(res.Headers);
        if (res.Content != null) headers.AddRange(res.Content.Headers);
        foreach (var h in headers)
            if (h.Key == "Content-Type") to.ContentType = string.Join(",", h.Value);
            else if (h.Key != "Content-Length") foreach (string v in h.Value) to.AddHeader(h.Key, v);
        if (res.Content?.Headers.ContentLength is long length) to.ContentLength64 = length;
        if (res.Content != null) res.Content.CopyToAsync(to.OutputStream).Wait();
        HttpContext.Current = null;
    }

    public void Dispose() => listener.Close();
}
