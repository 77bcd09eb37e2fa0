/*
 * Turns on friendly URLs, so pages resolve without the .aspx extension, and switches off automatic
 * redirects from .aspx URLs.
 */
namespace DraroTra
{
    using System.Web.Routing;

    using Microsoft.AspNet.FriendlyUrls;

    public static class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            var settings = new FriendlyUrlSettings();
            settings.AutoRedirectMode = RedirectMode.Off;
            routes.EnableFriendlyUrls(settings);
        }
    }
}
