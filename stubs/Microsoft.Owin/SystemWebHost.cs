// Stand-in for Microsoft.Owin.Host.SystemWeb (and Microsoft.AspNet.WebApi.Owin's GetOwinContext): finds the app's Startup, builds its OWIN pipeline and runs it on each System.Web request.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Host.SystemWeb;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Registered in Web.config (system.web/httpModules, system.webServer/modules). At the first request it finds the start-up class
    /// (appSetting owin:appStartup, else the class Startup in the namespace named as its assembly),
    /// calls its Configuration(IAppBuilder), and then runs the pipeline at each request's AuthenticateRequest.
    /// </summary>
    public sealed class OwinHttpModule : IHttpModule
    {
        private static readonly object Lock = new object();
        private static Func<IOwinContext, System.Threading.Tasks.Task> _pipeline;
        private static bool _built;

        public void Init(HttpApplication context)
        {
            // All middleware runs here, blocking, at AuthenticateRequest. Katana's host runs
            // middleware without a stage marker at PreHandlerExecute.
            context.AuthenticateRequest += (s, e) =>
            {
                var pipeline = GetPipeline();
                var http = new HttpContextWrapper(((HttpApplication)s).Context);
                if (pipeline != null) pipeline(http.GetOwinContext()).GetAwaiter().GetResult();
                // as IIS's anonymous authentication does, a request nobody signed in gets an unauthenticated user
                if (http.User == null) http.User = new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]);
            };
            context.EndRequest += (s, e) =>
            {
                var items = ((HttpApplication)s).Context.Items;
                if (items[OwinEnvironment.ItemKey] is IDictionary<string, object> env && env.TryGetValue(OwinEnvironment.DisposablesKey, out object list))
                {
                    foreach (IDisposable d in (List<IDisposable>)list) d.Dispose();
                }
            };
        }

        public void Dispose() { }

        private static Func<IOwinContext, System.Threading.Tasks.Task> GetPipeline()
        {
            lock (Lock)
            {
                if (!_built)
                {
                    _built = true;
                    if (string.Equals(ConfigurationManager.AppSettings["owin:AutomaticAppStartup"], "false", StringComparison.OrdinalIgnoreCase)) return null;
                    Type startup = FindStartup();
                    if (startup == null) return null;
                    var app = new AppBuilder();
                    app.Properties["host.AppName"] = HostingEnvironment.SiteName;
                    MethodInfo configure = startup.GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) });
                    configure.Invoke(configure.IsStatic ? null : Activator.CreateInstance(startup), new object[] { app });
                    _pipeline = app.Build();
                }
                return _pipeline;
            }
        }

        /// <summary>
        /// OwinStartupAttribute is not looked for here, unlike Katana.
        /// </summary>
        private static Type FindStartup()
        {
            List<Assembly> assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>().ToList();
            string named = ConfigurationManager.AppSettings["owin:appStartup"];
            if (!string.IsNullOrEmpty(named))
            {
                return Type.GetType(named) ?? assemblies.Select(a => a.GetType(named)).FirstOrDefault(t => t != null);
            }
            return assemblies.Select(a => a.GetType(a.GetName().Name + ".Startup")).FirstOrDefault(t => t != null && t.GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) }) != null);
        }
    }

    /// <summary>The OWIN environment of one System.Web request, kept in HttpContext.Items.</summary>
    public static class OwinEnvironment
    {
        public const string ItemKey = "owin.Environment";
        public const string DisposablesKey = "owin.RequestDisposables";

        public static IDictionary<string, object> For(HttpContextBase http)
        {
            if (http.Items[ItemKey] is IDictionary<string, object> env) return env;
            env = new Dictionary<string, object>(StringComparer.Ordinal);
            HttpRequestBase request = http.Request;
            var headers = new HeaderDictionary();
            foreach (string key in request.Headers.AllKeys.Where(k => k != null)) headers[key] = request.Headers.GetValues(key);
            env[OwinContext.HttpContextKey] = http;
            env["owin.RequestMethod"] = request.HttpMethod;
            env["owin.RequestScheme"] = request.Url.Scheme;
            // Path base is always empty and the path is the full one, where Katana splits off the
            // application's virtual path.
            env["owin.RequestPathBase"] = "";
            env["owin.RequestPath"] = request.Path;
            env["owin.RequestQueryString"] = request.Url.Query.TrimStart('?');
            env["owin.RequestHeaders"] = headers;
            env["server.LocalPort"] = request.Url.Port.ToString();
            env[DisposablesKey] = new List<IDisposable>();
            http.Items[ItemKey] = env;
            return env;
        }
    }
}

namespace System.Web
{
    public static class HttpContextExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContext context) { return new HttpContextWrapper(context).GetOwinContext(); }
        public static IOwinContext GetOwinContext(this HttpContextBase context) { return new OwinContext(OwinEnvironment.For(context)); }
        public static IOwinContext GetOwinContext(this HttpRequest request) { return request.RequestContext.HttpContext.GetOwinContext(); }
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        private const string OwinContextKey = "MS_OwinContext";

        /// <summary>The context set on the request, else the one of its System.Web request (Web API's MS_HttpContext), else of HttpContext.Current.</summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request.Properties.TryGetValue(OwinContextKey, out object value) && value is IOwinContext owin) return owin;
            if (request.Properties.TryGetValue("MS_HttpContext", out value) && value is HttpContextBase http) return http.GetOwinContext();
            return HttpContext.Current?.GetOwinContext();
        }

        public static void SetOwinContext(this HttpRequestMessage request, IOwinContext context)
        {
            request.Properties[OwinContextKey] = context;
        }
    }
}
