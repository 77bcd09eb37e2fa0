// Stand-in for the Owin package (IAppBuilder) and the app builder of Microsoft.Owin: builds a chain of OwinMiddleware.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(object middleware, params object[] args);
    }
}

namespace Microsoft.Owin.Builder
{
    using global::Owin;

    /// <summary>Collects middleware in order; Build() chains them, the last one handing on to the host (it does nothing).</summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<OwinMiddleware, OwinMiddleware>> _middleware = new List<Func<OwinMiddleware, OwinMiddleware>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (middleware is Type type && typeof(OwinMiddleware).IsAssignableFrom(type))
            {
                _middleware.Add(next =>
                {
                    object[] ctorArgs = new object[args.Length + 1];
                    ctorArgs[0] = next;
                    Array.Copy(args, 0, ctorArgs, 1, args.Length);
                    return (OwinMiddleware)Activator.CreateInstance(type, ctorArgs);
                });
            }
            else
            {
                throw new NotSupportedException("Middleware of type " + middleware?.GetType() + " is not supported.");
            }
            return this;
        }

        public Func<IOwinContext, Task> Build()
        {
            OwinMiddleware next = new Terminal();
            for (int i = _middleware.Count - 1; i >= 0; i--)
            {
                next = _middleware[i](next);
            }
            return next.Invoke;
        }

        /// <summary>The end of the pipeline: the host's own handling follows.</summary>
        private sealed class Terminal : OwinMiddleware
        {
            public Terminal() : base(null) { }
            public override Task Invoke(IOwinContext context) { return Task.FromResult(0); }
        }
    }
}
