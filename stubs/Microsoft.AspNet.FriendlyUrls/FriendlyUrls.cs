// Stand-in for Microsoft.AspNet.FriendlyUrls: a request for /A/B is served by ~/A/B.aspx (or, failing that, ~/A.aspx) when that page exists.
using System;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;

namespace Microsoft.AspNet.FriendlyUrls
{
    public enum RedirectMode { Off = 0, Permanent = 1, Temporary = 2 }

    public class FriendlyUrlSettings
    {
        public RedirectMode AutoRedirectMode { get; set; } = RedirectMode.Permanent;
    }

    public static class RouteCollectionExtensions
    {
        public static void EnableFriendlyUrls(this RouteCollection routes, FriendlyUrlSettings settings)
        {
            routes.Add("FriendlyUrls", new FriendlyUrlRoute(settings));
        }
    }

    internal sealed class FriendlyUrlRoute : RouteBase
    {
        private readonly FriendlyUrlSettings _settings;
        public FriendlyUrlRoute(FriendlyUrlSettings settings) { _settings = settings; }

        public override RouteData GetRouteData(HttpContextBase httpContext)
        {
            string path = httpContext.Request.AppRelativeCurrentExecutionFilePath ?? "~/";
            if (path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
            {
                if (_settings.AutoRedirectMode == RedirectMode.Off || httpContext.Request.HttpMethod != "GET") return null;
                string target = VirtualPathUtility.ToAbsolute(path.Substring(0, path.Length - 5)) + httpContext.Request.Url.Query;
                if (_settings.AutoRedirectMode == RedirectMode.Permanent) httpContext.Response.RedirectPermanent(target, true);
                else httpContext.Response.Redirect(target, true);
                return null;
            }
            if (System.IO.Path.HasExtension(path)) return null;
            string[] parts = path.Substring(2).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int n = parts.Length; n > 0; n--)
            {
                string page = "~/" + string.Join("/", parts.Take(n)) + ".aspx";
                if (!HostingEnvironment.VirtualPathProvider.FileExists(page)) continue;
                return new RouteData(this, new PageRouteHandler(page, false));
            }
            return null;
        }

        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values) { return null; }
    }
}
