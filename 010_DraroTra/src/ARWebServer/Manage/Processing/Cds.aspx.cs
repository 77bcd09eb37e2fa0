/*
 * Shows the installed CAD converter products as an HTML bulleted list in the cdListMarkup label.
 * Page_Load calls ListTheoremCadverterCdsFromRegistry, which walks the 64-bit registry uninstall
 * entries and keeps the display names that pass its filters, then wraps each name in an li
 * element.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;
using Microsoft.Win32;
using System.IO;

namespace DraroTra.ARWebServer.Manage.Processing
{
    public class Cds : System.Web.UI.Page
    {
        public string urlPrefix = null;

        /// <summary>
        /// Label declared in the markup; its Text is set to raw HTML.
        /// </summary>
        protected System.Web.UI.WebControls.Label cdListMarkup;


        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
            var theorems = ListTheoremCadverterCdsFromRegistry();

            StringBuilder sb = new StringBuilder();
            sb.Append("<ul>");

            foreach (string theorem in theorems)
            {
                // Each display name is inserted as it is; an empty result still renders <ul></ul>.
                sb.Append("<li>" + theorem + "</li>");
            }

            sb.Append("</ul>");
            cdListMarkup.Text = sb.ToString();
        }//end Page_Load

        /// <summary>
        /// Retrieves a list of installed CAD converter names from the registry.
        /// </summary>
        /// <returns>
        /// An array of strings representing the display names of installed CAD converter applications.
        /// </returns>
        /// <remarks>
        /// This method examines the uninstall entries in the 64-bit registry view to find installed software
        /// with a matching publisher name, skipping the unified interface entry.
        /// It validates that the installation location exists before adding the entry to the results.
        /// </remarks>
        public string[] ListTheoremCadverterCdsFromRegistry()
        {
            var theoremList = new List<string>();

            // Any exception, such as a failure to access the registry, is swallowed and the names
            // gathered up to that point are returned, so the page shows a partial or empty list
            // rather than an error.
            try
            {
                // Registry64 reads the 64-bit view even from a 32-bit process, which Windows would
                // otherwise redirect to WOW6432Node.
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // ReadSubTree together with ExecuteKey rights opens the key for reading only.
                    using (RegistryKey uninstallKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                               RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                    {
                        // OpenSubKey returns null when the key does not exist, and the result is
                        // then an empty array.
                        if (uninstallKey == null)
                        {
                            return theoremList.ToArray();
                        }

                        foreach (string subkeyName in uninstallKey.GetSubKeyNames())
                        {
                            using (RegistryKey subkey = uninstallKey.OpenSubKey(subkeyName, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                            {
                                // Through the as cast, a value that is missing or not a string
                                // becomes null.
                                string displayName = subkey?.GetValue("DisplayName") as string;
                                string publisherName = subkey?.GetValue("Publisher") as string;
                                string installLocation = subkey.GetValue("InstallLocation") as string;
                                if (string.IsNullOrEmpty(displayName) || string.IsNullOrEmpty(publisherName))
                                {
                                    continue;
                                }

                                // The one entry excluded by exact name, compared ignoring case.
                                if (string.Equals(displayName, "Theorem Solutions Unified Interface", StringComparison.OrdinalIgnoreCase) )
                                {
                                    continue;
                                }
                                // The publisher must begin with "Theorem" or "Tech Soft", ignoring
                                // case, so a publisher written in lower case such as "theorem ..."
                                // still passes.
                                if (!publisherName.StartsWith("Theorem", StringComparison.OrdinalIgnoreCase) &&
                                    !publisherName.StartsWith("Tech Soft", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // Only entries whose InstallLocation is set and exists on disk are
                                // listed.
                                if (string.IsNullOrEmpty(installLocation) || !Directory.Exists(installLocation))
                                {
                                    continue;
                                }

                                // Duplicates stay in the list when several subkeys share a display
                                // name.
                                theoremList.Add(displayName);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return theoremList.ToArray();
        }
    }//end class
}//end namespace
