// Stand-in for Microsoft.AspNet.Web.Optimization: bundles keep their file lists in the bundle table (no minifying or joining).
using System;
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public interface IItemTransform { }

    public class CssRewriteUrlTransform : IItemTransform { }

    public class Bundle
    {
        private readonly List<string> _files = new List<string>();

        public Bundle(string virtualPath) { Path = virtualPath; }
        public string Path { get; }

        public virtual Bundle Include(params string[] virtualPaths) { _files.AddRange(virtualPaths); return this; }
        /// <summary>
        /// The transforms are ignored here; in the real library each one, such as
        /// CssRewriteUrlTransform rewriting relative URLs, is applied to that file's content.
        /// </summary>
        public virtual Bundle Include(string virtualPath, params IItemTransform[] transforms) { _files.Add(virtualPath); return this; }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath) { }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath) { }
    }

    public class BundleCollection
    {
        private readonly Dictionary<string, Bundle> _bundles = new Dictionary<string, Bundle>(StringComparer.OrdinalIgnoreCase);
        public void Add(Bundle bundle) { _bundles[bundle.Path] = bundle; }
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
        public static bool EnableOptimizations { get; set; }
    }
}
