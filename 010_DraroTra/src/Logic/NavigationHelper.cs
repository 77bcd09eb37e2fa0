/*
 * Builds an HTML unordered list of navigation links to the site's .aspx pages from a user's role
 * names. On first use a single shared instance scans the application folder tree for .aspx files
 * and keeps each file's base name with its full physical path. NavigationMarkupForRole then
 * gathers page file and label pairs for the roles, removes duplicate pairs, sorts them by label,
 * drops the Tags page unless a setting enables it, and turns each pair whose file name matches a
 * scanned file into a link with an extensionless, site-absolute URL. The scan runs once, so pages
 * added later are not listed until the static instance is created again in a new application
 * domain.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.Optimization;
using System.Web.UI;
using System.Web.UI.WebControls;
using DraroTra.Logic.APIHandling;
using System.IO;
using System.Web;
using System.Text;
using DraroTra.Models;
using System.Configuration;

namespace DraroTra.Logic
{
    public class NavigationHelper
    {
        /// <summary>
        /// Shared instance, created on the first GetInstance call and kept for the lifetime of the
        /// application domain.
        /// </summary>
        private static NavigationHelper Instance;
        /// <summary>
        /// Pairs of file name without extension (key) and full physical path (value); several
        /// entries may share a key when same-named files sit in different folders, and each then
        /// yields its own link.
        /// </summary>
        private List<KeyValuePair<string, string>> _pageNames;

        /// <summary>
        /// Private so that instances come only from GetInstance; the disk scan happens here, so the
        /// first caller pays its cost.
        /// </summary>
        private NavigationHelper()
        {
            FindAllAspxFiles();
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static NavigationHelper GetInstance()
        {
            if (Instance == null)
            {
                Instance = new NavigationHelper();
            }

            return Instance;
        }


        /// <summary>
        /// Returns markup of the form &lt;ul&gt;&lt;li&gt;&lt;a
        /// href='url'&gt;label&lt;/a&gt;&lt;/li&gt;...&lt;/ul&gt;. A null roles array throws at
        /// roles.Length, and an empty one yields only the base pages. Role names are matched
        /// case-sensitively, and unknown names add nothing.
        /// </summary>
        public string NavigationMarkupForRole(string[] roles)
        {
            var tagsSetting = false;
            // A missing or unparsable EnableTags value leaves tagsSetting false, so the Tags page
            // is hidden unless the setting parses as true (TryParse accepts any letter case).
            System.Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out tagsSetting);
            var urlList = new List<Tuple<string, string>>();

            // Base pages every caller gets whatever the roles; role lists repeat some of them, and
            // Distinct below collapses those repeats.
            urlList.AddRange(new List<Tuple<string, string>>()
                { 
                    Tuple.Create<string, string>("Models.aspx", "Models"),
                    Tuple.Create<string, string>("Guides.aspx", "Guides"),
                    Tuple.Create<string, string>("Projects.aspx", "Projects"),
                    Tuple.Create<string, string>("Subfolders.aspx", "Subfolders"),
                    Tuple.Create<string, string>("NonProcFiles.aspx", "Non Processed Files"),
                    Tuple.Create<string, string>("ScanDataFiles.aspx", "Scan Data Files"),
                    Tuple.Create<string, string>("ProjectModels.aspx", "Project Models"),
                    Tuple.Create<string, string>("360Viewer.aspx", "360 Viewer"),
                    Tuple.Create<string, string>("ClientApps.aspx", "Client Apps"),
                    Tuple.Create<string, string>("About.aspx", "About")
                });
            // Roles are additive: each recognised role appends its pages, so a user holding
            // several roles gets the union of their lists.
            for (int i = 0; i < roles.Length; i++)
            {
                switch (roles[i])
                {
                    case "Admin":
                        // This list names CadVendorSoftware.aspx twice with different labels;
                        // Distinct compares file and label together, so both entries survive and
                        // the page is linked twice, once under each label.
                        urlList.AddRange(new List<Tuple<string, string>>()
                    { 
                        Tuple.Create<string, string>("360Viewer.aspx", "360 Viewer"),
                        Tuple.Create<string, string>("About.aspx", "About"),
                        Tuple.Create<string, string>("AdvProcSettingFiles.aspx", "Advanced Process Settings"),
                        Tuple.Create<string, string>("CadVendorSoftware.aspx", "CAD Vendor Software"),
                        Tuple.Create<string, string>("ChecklistInstances.aspx", "Checklist Instances"),
                        Tuple.Create<string, string>("ChecklistTemplates.aspx", "Checklist Templates"),
                        Tuple.Create<string, string>("ClientApplicationPreferences.aspx", "Client Application Preferences"),
                        Tuple.Create<string, string>("ClientApps.aspx", "Client Apps"),
                        Tuple.Create<string, string>("Comments.aspx", "Comments"),
                        Tuple.Create<string, string>("Customers.aspx", "Customers"),
                        Tuple.Create<string, string>("DataRetention.aspx", "Data Retention"),
                        Tuple.Create<string, string>("DefaultMultiUserSessionSettings.aspx", "Multi User Session Default Settings"),
                        Tuple.Create<string, string>("EventLog.aspx", "Event Log"),
                        Tuple.Create<string, string>("ExperienceData.aspx", "Experience Data"),
                        Tuple.Create<string, string>("Experiences.aspx", "Experiences"),
                        Tuple.Create<string, string>("Guides.aspx", "Guides"),
                        Tuple.Create<string, string>("InputStorage.aspx", "Azure Remote Rendering Input Storage"),
                        Tuple.Create<string, string>("Invitations.aspx", "Invitations"),
                        Tuple.Create<string, string>("Issues.aspx", "Issues"),
                        Tuple.Create<string, string>("Logs.aspx", "Collaboration Session Logs"),
                        Tuple.Create<string, string>("MaterialDefinitions.aspx", "Material Definitions"),
                        Tuple.Create<string, string>("Miscellaneous.aspx", "Miscellaneous Settings"),
                        Tuple.Create<string, string>("Models.aspx", "Models"),
                        Tuple.Create<string, string>("ModelSasUrls.aspx", "Model SAS URLS"),
                        Tuple.Create<string, string>("MultiUserSessionLogs.aspx", "Multi User Session Logs"),
                        Tuple.Create<string, string>("NonProcFiles.aspx", "Non Processed Files"),
                        Tuple.Create<string, string>("OutputStorage.aspx", "Azure Remote Rendering Output Storage"),
                        Tuple.Create<string, string>("PopulateWebData.aspx", "Populate Part Metadata"),
                        Tuple.Create<string, string>("ProjectModels.aspx", "Project Models"),
                        Tuple.Create<string, string>("Projects.aspx", "Projects"),
                        Tuple.Create<string, string>("RemoteExpertSessions.aspx", "Remote Expert Sessions"),
                        Tuple.Create<string, string>("RemoteRendering.aspx", "Azure Remote Rendering"),
                        Tuple.Create<string, string>("RemoteRenderingConversionLogs.aspx", "Azure Remote Rendering Conversion Logs"),
                        Tuple.Create<string, string>("RemoteRenderingConversions.aspx", "Azure Remote Rendering Conversions"),
                        Tuple.Create<string, string>("RendererRecommendations.aspx", "Default Renderer Recommendations"),
                        Tuple.Create<string, string>("ReportProcessingHistory.aspx", "Report Processing History"),
                        Tuple.Create<string, string>("Saved.aspx", "Saved Collaboration Sessions"),
                        Tuple.Create<string, string>("Scenes.aspx", "Scenes"),
                        Tuple.Create<string, string>("Sessions.aspx", "Collaboration Sessions"),
                        Tuple.Create<string, string>("Tags.aspx", "Tags"),
                        Tuple.Create<string, string>("TDP.aspx", "TDP"),
                        Tuple.Create<string, string>("CadVendorSoftware.aspx", "Cad Software"),
                        Tuple.Create<string, string>("Cds.aspx", "Cds"),
                        Tuple.Create<string, string>("Conversions.aspx", "Conversions"),
                        Tuple.Create<string, string>("TPM.aspx", "TPM"),
                        Tuple.Create<string, string>("TpmGui.aspx", "TPM GUI"),
                        Tuple.Create<string, string>("Upload.aspx", "Upload"),
                        Tuple.Create<string, string>("UploadAdvProcSetting.aspx", "Upload Advanced Process Setting"),
                        Tuple.Create<string, string>("UploadHistory.aspx", "Upload History"),
                        Tuple.Create<string, string>("UploadNonProc.aspx", "Upload Non Processed Files"),
                        Tuple.Create<string, string>("UploadScanData.aspx", "Upload Scan Data Files"),
                        Tuple.Create<string, string>("Users.aspx", "Manage Users"),
                        Tuple.Create<string, string>("UserUploadHistory.aspx", "User Upload History"),
                    });
                        break;
                    // Every page here also appears in the Admin list under the same label, so a
                    // user holding both roles gets no extra links from it.
                    case "CadFileUploader":
                        urlList.AddRange(new List<Tuple<string, string>>()
                    {
                        Tuple.Create<string, string>("360Viewer.aspx", "360 Viewer"),
                        Tuple.Create<string, string>("About.aspx", "About"),
                        Tuple.Create<string, string>("ClientApps.aspx", "Client Apps"),
                        Tuple.Create<string, string>("Comments.aspx", "Comments"),
                        Tuple.Create<string, string>("ExperienceData.aspx", "Experience Data"),
                        Tuple.Create<string, string>("Experiences.aspx", "Experiences"),
                        Tuple.Create<string, string>("Guides.aspx", "Guides"),
                        Tuple.Create<string, string>("Invitations.aspx", "Invitations"),
                        Tuple.Create<string, string>("Logs.aspx", "Collaboration Session Logs"),
                        Tuple.Create<string, string>("Models.aspx", "Models"),
                        Tuple.Create<string, string>("NonProcFiles.aspx", "Non Processed Files"),
                        Tuple.Create<string, string>("ProjectModels.aspx", "Project Models"),
                        Tuple.Create<string, string>("Projects.aspx", "Projects"),
                        Tuple.Create<string, string>("Saved.aspx", "Saved Collaboration Sessions"),
                        Tuple.Create<string, string>("Scenes.aspx", "Scenes"),
                        Tuple.Create<string, string>("Sessions.aspx", "Collaboration Sessions"),
                        Tuple.Create<string, string>("TDP.aspx", "TDP"),
                        Tuple.Create<string, string>("Upload.aspx", "Upload"),
                        Tuple.Create<string, string>("UploadNonProc.aspx", "Upload Non Processed Files"),
                        Tuple.Create<string, string>("UploadScanData.aspx", "Upload Scan Data Files"),
                        Tuple.Create<string, string>("UserUploadHistory.aspx", "User Upload History")
                    });
                        break;

                    // SubAdmin labels CadVendorSoftware.aspx "Cad Vendor Software" while Admin
                    // uses "CAD Vendor Software"; tuple equality is case-sensitive, so a user with
                    // both roles sees both labels.
                    case "SubAdmin":
                        urlList.AddRange(new List<Tuple<string, string>>()
                    {
                        Tuple.Create<string, string>("360Viewer.aspx", "360 Viewer"),
                        Tuple.Create<string, string>("About.aspx", "About"),
                        Tuple.Create<string, string>("AdvProcSettingFiles.aspx", "Advanced Process Settings"),
                        Tuple.Create<string, string>("CadVendorSoftware.aspx", "Cad Vendor Software"),
                        Tuple.Create<string, string>("ChecklistInstances.aspx", "Checklist Instances"),
                        Tuple.Create<string, string>("ChecklistTemplates.aspx", "Checklist Templates"),
                        Tuple.Create<string, string>("ClientApps.aspx", "Client Apps"),
                        Tuple.Create<string, string>("Comments.aspx", "Comments"),
                        Tuple.Create<string, string>("ExperienceData.aspx", "Experience Data"),
                        Tuple.Create<string, string>("Experiences.aspx", "Experiences"),
                        Tuple.Create<string, string>("Guides.aspx", "Guides"),
                        Tuple.Create<string, string>("Invitations.aspx", "Invitations"),
                        Tuple.Create<string, string>("Logs.aspx", "Collaboration Session Logs"),
                        Tuple.Create<string, string>("Models.aspx", "Models"),
                        Tuple.Create<string, string>("NonProcFiles.aspx", "Non Processed Files"),
                        Tuple.Create<string, string>("ProjectModels.aspx", "Project Models"),
                        Tuple.Create<string, string>("Projects.aspx", "Projects"),
                        Tuple.Create<string, string>("Saved.aspx", "Saved Collaboration Sessions"),
                        Tuple.Create<string, string>("Scenes.aspx", "Scenes"),
                        Tuple.Create<string, string>("Sessions.aspx", "Collaboration Sessions"),
                        Tuple.Create<string, string>("Tags.aspx", "Tags"),
                        Tuple.Create<string, string>("TDP.aspx", "TDP"),
                        Tuple.Create<string, string>("Upload.aspx", "Upload"),
                        Tuple.Create<string, string>("UploadNonProc.aspx", "Upload Non Processed Files"),
                        Tuple.Create<string, string>("UploadScanData.aspx", "Upload Scan Data Files"),
                        Tuple.Create<string, string>("UserUploadHistory.aspx", "User Upload History")
                    });
                        break;

                    // Like CadFileUploader's, this list holds only pages the Admin list already
                    // has under the same labels.
                    case "ProgramManager":
                        urlList.AddRange(new List<Tuple<string, string>>()
                    {
                        Tuple.Create<string, string>("360Viewer.aspx", "360 Viewer"),
                        Tuple.Create<string, string>("About.aspx", "About"),
                        Tuple.Create<string, string>("ClientApps.aspx", "Client Apps"),
                        Tuple.Create<string, string>("ChecklistInstances.aspx", "Checklist Instances"),
                        Tuple.Create<string, string>("ChecklistTemplates.aspx", "Checklist Templates"),
                        Tuple.Create<string, string>("Comments.aspx", "Comments"),
                        Tuple.Create<string, string>("ExperienceData.aspx", "Experience Data"),
                        Tuple.Create<string, string>("Experiences.aspx", "Experiences"),
                        Tuple.Create<string, string>("Guides.aspx", "Guides"),
                        Tuple.Create<string, string>("Invitations.aspx", "Invitations"),
                        Tuple.Create<string, string>("Logs.aspx", "Collaboration Session Logs"),
                        Tuple.Create<string, string>("Models.aspx", "Models"),
                        Tuple.Create<string, string>("ProjectModels.aspx", "Project Models"),
                        Tuple.Create<string, string>("Projects.aspx", "Projects"),
                        Tuple.Create<string, string>("Saved.aspx", "Saved Collaboration Sessions"),
                        Tuple.Create<string, string>("Scenes.aspx", "Scenes"),
                        Tuple.Create<string, string>("Sessions.aspx", "Collaboration Sessions"),
                        Tuple.Create<string, string>("Tags.aspx", "Tags"),
                        Tuple.Create<string, string>("TDP.aspx", "TDP")
                    });
                        break;

                    // Adds license-related pages that appear in no other role list, Admin
                    // included.
                    case "LicenseCutter":
                        urlList.AddRange(new List<Tuple<string, string>>()
                    {
                        Tuple.Create<string, string>("About.aspx", "About"),
                        Tuple.Create<string, string>("ClientApps.aspx", "Client Apps"),
                        Tuple.Create<string, string>("Logs.aspx", "Collaboration Session Logs"),
                        Tuple.Create<string, string>("TDP.aspx", "TDP"),
                        Tuple.Create<string, string>("Licenses.aspx", "Licenses"),
                        Tuple.Create<string, string>("LicensableFeatures.aspx", "Licensable Features"),
                        Tuple.Create<string, string>("Machines.aspx", "Machines"),
                        Tuple.Create<string, string>("MachinesWithoutLicense.aspx", "Machines Without License"),
                        Tuple.Create<string, string>("ResolvedLicenceRequests.aspx", "Resolved License Requests"),
                        Tuple.Create<string, string>("UserLicenseFeatureLimits.aspx", "User License Feature Limits")
                    });
                        break;
                    case "RemoteExpert":
                        urlList.Add(Tuple.Create<string, string>("RemoteExpertSessions.aspx", "Remote Expert Sessions"));
                        break;
                    // TagAdmin grants Tags.aspx, but the entry is still removed further down when
                    // EnableTags is not true.
                    case "TagAdmin":
                        urlList.Add(Tuple.Create<string, string>("Tags.aspx", "Tags"));
                        break;
                }
            }
      
            // Distinct uses tuple value equality over both items, so a page named by the base list
            // and several roles with the same label becomes one entry. OrderBy then sorts by label
            // with the culture-sensitive default string comparison, so the menu is alphabetical by
            // label, not by file name.
            urlList = urlList.Distinct().OrderBy(entry => entry.Item2).ToList();

            if (!tagsSetting)
            {
                // After Distinct at most one entry has exactly this file and label, so removing
                // the first match removes the Tags link entirely; a Tags.aspx entry under another
                // label would stay.
                var item = urlList.Where(entry => entry.Item1 == "Tags.aspx" && entry.Item2 == "Tags").FirstOrDefault();
                if (item != null)
                    urlList.Remove(item);
            }

            // If no listed page matches a scanned file, the result is just <ul></ul>.
            var sb = new StringBuilder();
            sb.Append("<ul>");
            // Pages with no matching file on disk are skipped without error, so a listed page that
            // does not exist produces no link.
            foreach (var page in urlList)
            {
                var pageFileName = Path.GetFileNameWithoutExtension(page.Item1);
                // Every scanned file is checked, so one page can yield several links when
                // same-named .aspx files exist in different folders.
                foreach (var pageName in _pageNames)
                {
                    // Case-insensitive match on base names, so about.aspx on disk still matches
                    // About.aspx in the list.
                    if (string.Compare(pageFileName, pageName.Key, true) == 0)
                    {
                        var path = pageName.Value;
                        // Strips the application root from the physical path and keeps a leading
                        // separator; e.g. root C:\site\ and file C:\site\Admin\Users.aspx give
                        // \Admin\Users.aspx. If the root has no trailing separator, the leftover
                        // text already starts with one, so nothing is prefixed.
                        var p = (HttpRuntime.AppDomainAppPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? Path.DirectorySeparatorChar.ToString() : "") + path.Replace(HttpRuntime.AppDomainAppPath, "");
                        var dir = Path.Combine(Path.GetDirectoryName(p), Path.GetFileNameWithoutExtension(p)).Replace("\\", "/");
                        // Resolves the app-relative path against the application's virtual root,
                        // e.g. ~/Admin/Users becomes /Admin/Users at the site root, or
                        // /myapp/Admin/Users when the application runs under a virtual directory
                        // named myapp.
                        var url = VirtualPathUtility.ToAbsolute("~" + dir);
                        if (url != null)
                        {
                            // The link text is the list label, not the file name, so two labels
                            // for one file give two links to the same URL.
                            sb.Append("<li><a href='" + url + "'>" + page.Item2 + "</a></li>");
                        }
                    }
                }
            }
            sb.Append("</ul>");
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds _pageNames from scratch by walking the application root and all its subfolders;
        /// within this class only the constructor calls it.
        /// </summary>
        private void FindAllAspxFiles()
        {
            _pageNames = new List<KeyValuePair<string, string>>();
            // Searches recursively, so pages in any subfolder are found; files under obj folders
            // are filtered out below.
            var files = Directory.GetFiles(HttpRuntime.AppDomainAppPath, "*.aspx", SearchOption.AllDirectories).ToList();
            foreach (string file in files)
            {
                // Base name used as the key for the case-insensitive lookup in
                // NavigationMarkupForRole.
                var f = Path.GetFileNameWithoutExtension(file);
                // The obj test uses backslashes and so matches Windows-style paths. Contains
                // compares name and path together, so same-named files in different folders are
                // all kept, while an identical pair is added only once.
                if (!file.Contains("\\obj\\") && !_pageNames.Contains(new KeyValuePair<string, string>(f, file)))
                {
                    _pageNames.Add(new KeyValuePair<string, string>(f, file));
                }
            }
        }
    }
}
