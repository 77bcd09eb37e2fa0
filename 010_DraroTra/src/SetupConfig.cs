/*
 * Configures Web API at startup. It sets up attribute routes plus an "api/{controller}/{id}"
 * default route, custom exception logging and handling, and CORS for any origin with ETag exposed
 * to scripts. It also adds a compression handler, request streaming via NoBufferPolicySelector,
 * and error details for local requests only. EnsureInitialized runs last, once everything is
 * registered.
 */
namespace DraroTra
{
    using System.Net.Http;
    using System.Web.Http;
    using System.Web.Http.Cors;
    using System.Web.Http.Hosting;

    using DraroTra.Logic;

    public static class SetupConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional });

            // plumb in global exception handling, catch, log, return IHttpActionResult with generic details and code
            config.Services.Add(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new MyWebApiExceptionLogger());
            // The handler is replaced rather than added, because Web API keeps one exception
            // handler but any number of exception loggers.
            config.Services.Replace(typeof(System.Web.Http.ExceptionHandling.IExceptionHandler), new MyWebApiExceptionHandler());

            var exposedHeaders = new[] { "ETag" };
            var cors = new EnableCorsAttribute("*", "*", "*", string.Join(", ", exposedHeaders));
            config.EnableCors(cors);

            config.MessageHandlers.Insert(0, new CompressionHandler());

            config.Services.Replace(
                typeof(IHostBufferPolicySelector),
                new NoBufferPolicySelector());

            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;

            config.EnsureInitialized();
            
        }
    }
}
