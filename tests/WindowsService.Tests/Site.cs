using System;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;

// The web server's own Web API (SetupConfig.Register, behind its licence check) on the service's TesServerUrl.
// "/" answers the service's readiness probe as the site's start page does; requests come in anonymous, as over ASP.NET.
sealed class Site : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly HttpMessageInvoker api;

    public Site(string url)
    {
        var config = new HttpConfiguration();
        DraroTra.SetupConfig.Register(config);
        api = new HttpMessageInvoker(new HttpServer(config));
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
            var req = new HttpRequestMessage(new HttpMethod(ctx.Request.HttpMethod), ctx.Request.Url) { Content = new StreamContent(ctx.Request.InputStream) };
            req.Properties["MS_RequestContext"] = new HttpRequestContext { Principal = new GenericPrincipal(new GenericIdentity(""), new string[0]) };
            var res = ctx.Request.Url.AbsolutePath == "/" ? new HttpResponseMessage(HttpStatusCode.OK) : await api.SendAsync(req, CancellationToken.None);
            ctx.Response.StatusCode = (int)res.StatusCode;
            if (res.Content != null) await res.Content.CopyToAsync(ctx.Response.OutputStream);
            ctx.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
