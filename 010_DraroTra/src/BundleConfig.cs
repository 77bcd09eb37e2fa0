/*
 * Registers the site's client scripts and styles at startup in two forms. The first form is script
 * and style bundles under virtual "~/bundles/..." and "~/Content/css/..." paths, which pages
 * reference to get the listed files as one combined resource. The second is named ScriptManager
 * resource mappings, which Web Forms pages resolve by name to a minified Path normally and a
 * readable DebugPath in debug. The jQuery and jquery.signalR paths carry a version read from a
 * matching file in the Scripts folder on disk, and their mapping is added only when such a file is
 * found. One static call fills both collections, and nothing else is shared.
 */
namespace DraroTra
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;

    using System.Web;
    using System.Web.Optimization;
    using System.Web.UI;

    public class BundleConfig
    {
        // For more information on bundling, visit https://go.microsoft.com/fwlink/?LinkID=303951
        public static void RegisterBundles(BundleCollection bundles)
        {
            // The bundle's virtual path is the name pages use to render it, and the listed files
            // are served together under that one path.
            bundles.Add(
                new ScriptBundle("~/bundles/WebFormsJs").Include(
                    "~/Scripts/WebForms/WebForms.js",
                    "~/Scripts/WebForms/WebUIValidation.js",
                    "~/Scripts/WebForms/MenuStandards.js",
                    "~/Scripts/WebForms/Focus.js",
                    "~/Scripts/WebForms/GridView.js",
                    "~/Scripts/WebForms/DetailsView.js",
                    "~/Scripts/WebForms/TreeView.js",
                    "~/Scripts/WebForms/WebParts.js"));

            // Order is very important for these files to work, they have explicit dependencies
            bundles.Add(
                new ScriptBundle("~/bundles/MsAjaxJs").Include(
                    "~/Scripts/WebForms/MsAjax/MicrosoftAjax.js",
                    "~/Scripts/WebForms/MsAjax/MicrosoftAjaxApplicationServices.js",
                    "~/Scripts/WebForms/MsAjax/MicrosoftAjaxTimer.js",
                    "~/Scripts/WebForms/MsAjax/MicrosoftAjaxWebForms.js"));

            // This bundle also carries bootstrap.js, so a page that renders "~/bundles/modernizr"
            // gets both scripts from the one path.
            bundles.Add(
                new ScriptBundle("~/bundles/modernizr").Include(
                    "~/Scripts/modernizr/modernizr.js",
                    "~/Scripts/bootstrap/bootstrap.js"));

            // Stays null unless a file in Scripts matches the versioned jQuery name, and null
            // skips the "jquery" mapping entirely.
            string? jqueryVersion = null;

            // Get jquery core with minor version the same as the installed nuget package.
            string baseDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");
            // Matches only the unminified core file name. For example, "jquery-3.4.1.js" captures
            // "3.4.1", while "jquery-3.4.1.min.js" or "jquery-3.4.1.slim.js" fail because text
            // sits between the version and ".js".
            Regex jqueryCoreRegex = new Regex(@"jquery-(\d+\.\d+\.\d+)\.js");

            // If the deployed site has no Scripts folder, the search is skipped, because
            // Directory.GetFiles would throw on a missing directory.
            if (Directory.Exists(baseDirectory))
            {
                // The wildcard only pre-filters by name; it also returns files such as minified or
                // plug-in scripts, which the regex then rejects.
                string[] files = Directory.GetFiles(baseDirectory, "jquery-*.js");

                foreach (string file in files)
                {
                    // The regex runs on the full path that GetFiles returns, and Match searches
                    // anywhere in the string, so the folder part does not stop a match.
                    Match match = jqueryCoreRegex.Match(file);

                    if (match.Success)
                    {
                        // Groups[1] holds the captured version. The loop stops at the first hit,
                        // so if several versions are present, the one GetFiles lists first wins,
                        // and that order is not guaranteed.
                        jqueryVersion = match.Groups[1].Value;
                        break;
                    }
                }
            }

            if (jqueryVersion != null)
            {
                // ScriptManager uses the local Path and DebugPath by default, and the CDN paths
                // when CDN use is enabled. LoadSuccessExpression "window.jQuery" lets it check in
                // the browser that the CDN copy loaded and fall back to the local file if not. All
                // four paths are built from the same version string.
                ScriptManager.ScriptResourceMapping.AddDefinition(
                    "jquery",
                    new ScriptResourceDefinition
                    {
                        Path = $"~/Scripts/jquery-{jqueryVersion}.min.js",
                        DebugPath = $"~/Scripts/jquery-{jqueryVersion}.js",
                        CdnPath = $"http://ajax.aspnetcdn.com/ajax/jQuery/jquery-{jqueryVersion}.min.js",
                        CdnDebugPath = $"http://ajax.aspnetcdn.com/ajax/jQuery/jquery-{jqueryVersion}.js",
                        CdnSupportsSecureConnection = true,
                        LoadSuccessExpression = "window.jQuery",
                    });
            }

            // Mappings that set only Path and DebugPath have no CDN source, so the file always
            // loads from the site itself.
            ScriptManager.ScriptResourceMapping.AddDefinition(
                "respond",
                new ScriptResourceDefinition
                {
                    Path = "~/Scripts/respond.min.js",
                    DebugPath = "~/Scripts/respond.js",
                });

            // The "signalR" mapping points at fixed file names under signalR/dist/browser, so
            // unlike the jQuery entries it needs no version lookup.
            ScriptManager.ScriptResourceMapping.AddDefinition(
                "signalR",
                new ScriptResourceDefinition
                {
                    Path = "~/Scripts/signalR/dist/browser/signalr.min.js",
                    DebugPath = "~/Scripts/signalR/dist/browser/signalr.js",
                });

            // Get jquery.signalR version the same as the installed nuget package.
            string? jquerySignalRVersion = null;
            // Same lookup as for jQuery core, using the "jquery.signalR-*.js" pattern. For
            // example, "jquery.signalR-2.4.1.js" captures "2.4.1", and its ".min.js" sibling does
            // not match.
            Regex jquerySignalRRegex = new Regex(@"jquery.signalR-(\d+\.\d+\.\d+)\.js");
            if (Directory.Exists(baseDirectory))
            {
                string[] files = Directory.GetFiles(baseDirectory, "jquery.signalR-*.js");

                foreach (string file in files)
                {
                    Match match = jquerySignalRRegex.Match(file);

                    if (match.Success)
                    {
                        jquerySignalRVersion = match.Groups[1].Value;
                        break;
                    }
                }
            }

            if (jquerySignalRVersion != null)
            {
                // Note this script isn't in the ScriptBundle because it needs to be loaded dynamically after
                // jquery has been loaded. So no need to minify.
                ScriptManager.ScriptResourceMapping.AddDefinition(
                "jquery.signalR",
                new ScriptResourceDefinition
                {
                    Path = $"~/Scripts/jquery.signalR-{jquerySignalRVersion}.min.js",
                    DebugPath = $"~/Scripts/jquery.signalR-{jquerySignalRVersion}.js",
                    CdnPath = $"https://cdnjs.cloudflare.com/ajax/libs/microsoft-signalr/{jquerySignalRVersion}/signalr.min.js",
                    CdnDebugPath = $"https://cdnjs.cloudflare.com/ajax/libs/microsoft-signalr/{jquerySignalRVersion}/signalr.js",
                    CdnSupportsSecureConnection = true,
                });
            }

        // From here on, every mapping uses fixed paths, so a package update that renames a folder
        // or file means editing these strings by hand.
        ScriptManager.ScriptResourceMapping.AddDefinition(
            "jqueryValidate",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/jquery.validate.min.js",
                DebugPath = "~/Scripts/jquery.validate.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "bootstrap-table",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/bootstrap-table/bootstrap-table.min.js",
                DebugPath = "~/Scripts/bootstrap-table/bootstrap-table.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "bootstrap-datepicker",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/bootstrap-datepicker/js/bootstrap-datepicker.min.js",
                DebugPath = "~/Scripts/bootstrap-datepicker/js/bootstrap-datepicker.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "bootstrap-clockpicker",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/clockpicker/bootstrap-clockpicker.min.js",
                DebugPath = "~/Scripts/clockpicker/bootstrap-clockpicker.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "bootstrap-editable",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/x-editable/bootstrap3-editable/js/bootstrap-editable.min.js",
                DebugPath = "~/Scripts/x-editable/bootstrap3-editable/js/bootstrap-editable.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "bootstrap-table-editable",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/bootstrap-table/extensions/editable/bootstrap-table-editable.min.js",
                DebugPath = "~/Scripts/bootstrap-table/extensions/editable/bootstrap-table-editable.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "bootstrap-table-groupbyv2",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/bootstrap-table/extensions/group-by-v2/bootstrap-table-group-by.min.js",
                DebugPath = "~/Scripts/bootstrap-table/extensions/group-by-v2/bootstrap-table-group-by.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "bootstrap-table-filter-control",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/bootstrap-table/extensions/filter-control/bootstrap-table-filter-control.min.js",
                DebugPath = "~/Scripts/bootstrap-table/extensions/filter-control/bootstrap-table-filter-control.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "bootstrap-table-sticky-header",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/bootstrap-table/extensions/sticky-header/bootstrap-table-sticky-header.min.js",
                DebugPath = "~/Scripts/bootstrap-table/extensions/sticky-header/bootstrap-table-sticky-header.js",
            });

        // "jqDoubleScroll" sets only Path, so debug and release builds load the same file.
        ScriptManager.ScriptResourceMapping.AddDefinition(
            "jqDoubleScroll",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/jqdoublescroll/jquery.doubleScroll.js",
            });

        ScriptManager.ScriptResourceMapping.AddDefinition(
            "select2",
            new ScriptResourceDefinition
            {
                Path = "~/Scripts/select2/js/select2.full.min.js",
                DebugPath = "~/Scripts/select2/js/select2.full.js",
            });

        // The templates bundle includes only the already minified tmpl.min.js.
        bundles.Add(new ScriptBundle("~/bundles/JavaScript-Templates").Include(
                    "~/Scripts/blueimp-JavaScript-Templates/js/tmpl.min.js"));

            // All six file-upload parts are included as pre-minified copies, one of them the
            // vendor jQuery UI widget file from the same package.
            bundles.Add(new ScriptBundle("~/bundles/JQueryFileUpload").Include(
                        "~/Scripts/blueimp-file-upload/js/jquery.fileupload.min.js",
                        "~/Scripts/blueimp-file-upload/js/jquery.fileupload-process.min.js",
                        "~/Scripts/blueimp-file-upload/js/jquery.fileupload-ui.min.js",
                        "~/Scripts/blueimp-file-upload/js/jquery.fileupload-validate.min.js",
                        "~/Scripts/blueimp-file-upload/js/jquery.iframe-transport.min.js",
                        "~/Scripts/blueimp-file-upload/js/vendor/jquery.ui.widget.min.js"));

            bundles.Add(new ScriptBundle("~/bundles/d3")
                .Include(
                    "~/Scripts/d3/d3.min.js",
                    "~/Scripts/d3/d3-tip.js"));

            bundles.Add(new ScriptBundle("~/bundles/SequencesSunburst")
                .Include("~/Scripts/SequencesSunburst/sequences.js"));

            bundles.Add(new ScriptBundle("~/bundles/Timeseries")
                .Include("~/Scripts/Timeseries/timeseries.js"));

            // "SiteJs" currently wraps only WebApi.js, so pages render it by its bundle name
            // rather than by the file path.
            bundles.Add(new ScriptBundle("~/bundles/SiteJs")
                .Include(
            "~/Scripts/WebApi.js"));

            // Highlighting, lodash and moment share one bundle, so a page gets all three together
            // or none.
            bundles.Add(new ScriptBundle("~/bundles/GraphMisc")
                .Include(
                    "~/Scripts/GraphMisc/highlight.min.js",
                    "~/Scripts/GraphMisc/lodash.min.js",
                    "~/Scripts/GraphMisc/moment.min.js"));

            bundles.Add(new ScriptBundle("~/bundles/d3Timeline")
                .Include(
                    "~/Scripts/d3-timeline-master/src/d3v4-timeline.js"));

        // Repurposing this to include scripts in pages.

        bundles.Add(new ScriptBundle("~/bundles/ModelPageJs")
            .Include(
                "~/Scripts/Data/Models.aspx.js"));

        // Each page script gets its own single-file bundle, so only the page that renders that
        // bundle name loads its code. Renaming a bundle here means changing the page that
        // references it.
        bundles.Add(new ScriptBundle("~/bundles/EditGuidePageJs")
            .Include(
                "~/Scripts/Data/EditGuide.aspx.js"));

        bundles.Add(new ScriptBundle("~/bundles/EditChecklistTemplatePageJs")
            .Include(
                "~/Scripts/Manage/EditChecklistTemplate.aspx.js"));

        bundles.Add(new ScriptBundle("~/bundles/ViewChecklistInstancePageJs")
            .Include(
                "~/Scripts/Manage/ViewChecklistInstance.aspx.js"));

        bundles.Add(new ScriptBundle("~/bundles/CreateCommandFilePageJs")
            .Include(
                "~/Scripts/Data/CreateCommandFile.aspx.js"));

        // The utility libraries that follow each get a separate bundle, so pages pick only the
        // ones they use.
        bundles.Add(new ScriptBundle("~/bundles/SortableJS")
            .Include(
                "~/Scripts/sortablejs/Sortable.min.js"));

        bundles.Add(new ScriptBundle("~/bundles/BinaryTransport")
            .Include(
                "~/Scripts/jquery-binarytransport/jquery.binarytransport.min.js"));

        bundles.Add(new ScriptBundle("~/bundles/JSZip")
            .Include(
                "~/Scripts/jszip/jszip.min.js"));

        bundles.Add(new ScriptBundle("~/bundles/FileSaver")
            .Include(
                "~/Scripts/file-saver/dist/FileSaver.min.js"));

        bundles.Add(new ScriptBundle("~/bundles/xml-formatter")
            .Include(
                "~/Scripts/xml-formatter/dist/browser/xml-formatter-singleton.js"));

        bundles.Add(new ScriptBundle("~/bundles/qrcode")
        .Include(
            "~/Scripts/qrcodejs/qrcode.min.js"));

        bundles.Add(new ScriptBundle("~/bundles/jstree")
            .Include(
                "~/Scripts/jstree/jstree.min.js"));

        // END

        bundles.Add(new StyleBundle("~/Content/css/bootstrapEditable")
            .Include(
                "~/Scripts/x-editable/css/bootstrap-editable.css",
                new CssRewriteUrlTransform()));

        // CssRewriteUrlTransform rewrites relative url() references in the CSS to absolute ones.
        // Without it, images and fonts referenced by the x-editable and select2 styles would not
        // resolve once the CSS is served from a "~/Content/css/..." bundle path instead of its own
        // folder under Scripts.
        bundles.Add(new StyleBundle("~/Content/css/select2")
            .Include(
                "~/Scripts/select2/css/select2.css",
                new CssRewriteUrlTransform()));

        // The glTF viewer bundle is registered last and holds a single pre-minified file.
        bundles.Add(new ScriptBundle("~/bundles/BasicGltfViewer")
            .Include(
                "~/Scripts/BasicGltfViewer.min.js"));
        }
    }
}
