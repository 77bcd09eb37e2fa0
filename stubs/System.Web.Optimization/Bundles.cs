// Stand-in for Microsoft.AspNet.Web.Optimization: bundles keep their file lists; Scripts/Styles.Render write one tag per file (no minifying or joining).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace System.Web.Optimization
{
    public interface IItemTransform
    {
        string Process(string includedVirtualPath, string input);
    }

    public class CssRewriteUrlTransform : IItemTransform
    {
        public string Process(string includedVirtualPath, string input) { return input; }
    }

    public class Bundle
    {
        private readonly List<string> _files = new List<string>();

        public Bundle(string virtualPath) { Path = virtualPath; }
        public string Path { get; }
        public IEnumerable<string> Files => _files;

        public virtual Bundle Include(params string[] virtualPaths) { _files.AddRange(virtualPaths); return this; }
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

    public class BundleCollection : IEnumerable<Bundle>
    {
        private readonly Dictionary<string, Bundle> _bundles = new Dictionary<string, Bundle>(StringComparer.OrdinalIgnoreCase);
        public int Count => _bundles.Count;
        public void Add(Bundle bundle) { _bundles[bundle.Path] = bundle; }
        public Bundle GetBundleFor(string bundleVirtualPath) { return _bundles.TryGetValue(bundleVirtualPath, out var b) ? b : null; }
        public IEnumerator<Bundle> GetEnumerator() { return _bundles.Values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
        public static bool EnableOptimizations { get; set; }
    }

    internal static class Renderer
    {
        /// <summary>A bundle path stands for its files; any other path stands for itself.</summary>
        public static IHtmlString Render(string format, string[] paths)
        {
            var sb = new StringBuilder();
            foreach (string path in paths)
            {
                var bundle = BundleTable.Bundles.GetBundleFor(path);
                foreach (string file in bundle != null ? bundle.Files : new[] { path })
                {
                    sb.AppendFormat(format, HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute(file))).Append("\r\n");
                }
            }
            return new HtmlString(sb.ToString());
        }
    }

    public static class Scripts
    {
        public static IHtmlString Render(params string[] paths) { return Renderer.Render("<script src=\"{0}\"></script>", paths); }
    }

    public static class Styles
    {
        public static IHtmlString Render(params string[] paths) { return Renderer.Render("<link href=\"{0}\" rel=\"stylesheet\"/>", paths); }
    }
}
