/*
 * Lists the CAD packages installed on the server by reading vendor keys under
 * HKEY_LOCAL_MACHINE\SOFTWARE, with one bulleted list per vendor. Page_Load opens the machine hive
 * in both the 32-bit and 64-bit registry views and passes each view to every vendor method in
 * turn. Each method walks its vendor's version subkeys, reads a version label and an install
 * folder, and adds "label, folder" to its list only when both are non-empty. Nothing removes
 * duplicates, so a key visible in both views is listed twice.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions; //to use RegEx
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
	public partial class CadVendorSoftware : System.Web.UI.Page
	{
        /// <summary>
        /// Client-relative URL of the application root with any trailing '/' trimmed, so a path
        /// beginning with '/' can be appended without a double slash.
        /// </summary>
        public string urlPrefix;

        /// <summary>
        /// Output lists, one per vendor; the List methods only add items to them and never clear
        /// them.
        /// </summary>
        protected BulletedList CATIAV5List;
        protected BulletedList NXList;
        protected BulletedList CreoList;
        protected BulletedList SolidWorksList;
        protected BulletedList InventorList;

        /// <summary>
        /// Uses the numbered "0" subkey under each Dassault Systemes subkey whose name contains 'B'
        /// followed by digits, and takes the label from TypeInstall and the folder from
        /// DEST_FOLDER.
        /// </summary>
        public void ListCatiaV5Software(Microsoft.Win32.RegistryKey localMachineRegKey)
		{
            // Opened read-only; a null result means the vendor key is absent in this registry
            // view, and the method then adds nothing.
            Microsoft.Win32.RegistryKey catiaV5Key = localMachineRegKey.OpenSubKey(@"SOFTWARE\Dassault Systemes", false);
            if (catiaV5Key != null)
            {
                string[] versionSubKeyNames = catiaV5Key.GetSubKeyNames();
                // The pattern is not anchored, so it matches a subkey name that contains "B" and
                // digits anywhere in it, not only names that start with them.
                Regex versionSubKeyRegEx = new Regex("B\\d+");

                foreach (var versionSubKeyName in versionSubKeyNames)
                {
                    Match versionSubKeyMatch = versionSubKeyRegEx.Match(versionSubKeyName);
                    if (versionSubKeyMatch.Success)
                    {
                        // Only the fixed subkey "0" under each version key is read; other numbered
                        // subkeys are ignored.
                        Microsoft.Win32.RegistryKey versionSubKey = catiaV5Key.OpenSubKey(versionSubKeyName).OpenSubKey(@"0"); //find subkey "0"
                        if (versionSubKey != null)
                        {
                            string versionId = (string)versionSubKey.GetValue("TypeInstall", null);
                            if (versionId == null)  //if not found "TypeInstall", create one from subkey name
                            {
                                // Substring(1) drops only the first character, so the part after
                                // it is kept whatever its length.
                                versionId = "R" + versionSubKeyName.Substring(1); //example, substring B7 to R7
                            }
                            string installLocation = (string)versionSubKey.GetValue("DEST_FOLDER", null);
                            // An install without DEST_FOLDER is skipped even when a label could be
                            // built from the key name.
                            if (!string.IsNullOrEmpty(versionId) && !string.IsNullOrEmpty(installLocation))
                            {
                                CATIAV5List.Items.Add(versionId + ", " + installLocation);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Every subkey of the NX key counts as a version, with no name filter; the subkey name
        /// itself is the label and INSTALLDIR is the folder.
        /// </summary>
        public void ListNxSoftware(Microsoft.Win32.RegistryKey localMachineRegKey)
		{
            Microsoft.Win32.RegistryKey nxKey = localMachineRegKey.OpenSubKey(@"SOFTWARE\Unigraphics Solutions\NX", false);
            if (nxKey != null)
            {
                string[] versionSubKeyNames = nxKey.GetSubKeyNames();

                foreach (var versionSubKeyName in versionSubKeyNames)
                {
                    Microsoft.Win32.RegistryKey versionSubKey = nxKey.OpenSubKey(versionSubKeyName);
                    if (versionSubKey != null)
                    {
                        string versionName = versionSubKeyName;
                        string installLocation = (string)versionSubKey.GetValue("INSTALLDIR", null);
                        if (!string.IsNullOrEmpty(versionName) && !string.IsNullOrEmpty(installLocation))
                        {
                            NXList.Items.Add(versionName + ", " + installLocation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads only subkeys whose names contain "SOLIDWORKS" followed by a space and digits, and
        /// takes the folder from the "SolidWorks Folder" value of their Setup child.
        /// </summary>
        public void ListSolidWorksSoftware(Microsoft.Win32.RegistryKey localMachineRegKey)
		{
            Microsoft.Win32.RegistryKey solidWorksKey = localMachineRegKey.OpenSubKey(@"SOFTWARE\SolidWorks");
            if (solidWorksKey != null)
            {
                string[] versionSubKeyNames = solidWorksKey.GetSubKeyNames();
                Regex versionSubKeyRegEx = new Regex("SOLIDWORKS \\d+");
                foreach (var versionSubKeyName in versionSubKeyNames)
                {
                    Match versionSubKeyMatch = versionSubKeyRegEx.Match(versionSubKeyName);
                    if (versionSubKeyMatch.Success)
                    {
                        // The folder comes from the Setup child rather than the version key
                        // itself; a version without Setup is skipped.
                        Microsoft.Win32.RegistryKey installKey = solidWorksKey.OpenSubKey(versionSubKeyName).OpenSubKey(@"Setup");
                        if (installKey != null)
                        {
                            string versionName = versionSubKeyName;
                            string installLocation = (string)installKey.GetValue("SolidWorks Folder", null);
                            if (!string.IsNullOrEmpty(versionName) && !string.IsNullOrEmpty(installLocation))
                            {
                                SolidWorksList.Items.Add(versionName + ", " + installLocation);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Looks under three PTC product keys. Under each version subkey it picks the child with
        /// the highest number and reads Release, InstallDir and Shipcode from that child.
        /// </summary>
        public void ListCreoSoftware(Microsoft.Win32.RegistryKey localMachineRegKey)
		{
            Microsoft.Win32.RegistryKey ptcKey = localMachineRegKey.OpenSubKey(@"SOFTWARE\PTC");
            if (ptcKey != null)
            {
                //Search a few locations,
                Microsoft.Win32.RegistryKey[] ptcKeys = { ptcKey.OpenSubKey(@"Pro/ENGINEER"), ptcKey.OpenSubKey(@"Creo Parametric"), ptcKey.OpenSubKey(@"PTC Creo Parametric") };
                // Product keys that are missing in this view are null entries in the array and are
                // passed over.
                foreach (var productKey in ptcKeys)
                {
                    if (productKey != null)
                    {
                        string[] versionSubKeyNames = productKey.GetSubKeyNames();

                        foreach (var versionSubKeyName in versionSubKeyNames)
                        {
                            Microsoft.Win32.RegistryKey versionSubKey = productKey.OpenSubKey(versionSubKeyName);
                            if (versionSubKey != null)
                            {
                                //May not be always correct, but use the topmost subkey if have a few
                                string[] versionSecondLevelSubKeyNames = versionSubKey.GetSubKeyNames();
                                // A version key with no children contributes nothing.
                                if (versionSecondLevelSubKeyNames.Length > 0)
								{
                                    List<string> versionSecondLevelSubKeyNamesSorted = new List<string>(versionSecondLevelSubKeyNames);
                                    // Sorts numerically rather than as text, so children "2", "10"
                                    // and "9" order as 10, 9, 2, where a text sort would put "9"
                                    // first.
                                    versionSecondLevelSubKeyNamesSorted.Sort(delegate (string a, string b) { return int.Parse(b).CompareTo(int.Parse(a)); }); //order of version is likely ascending, ordered descending here
                                    // Index 0 after the descending sort is the highest-numbered
                                    // child, "10" in the example above.
                                    Microsoft.Win32.RegistryKey firstSecondLevelSubKey = versionSubKey.OpenSubKey(versionSecondLevelSubKeyNamesSorted[0]); //open the first subkey sorted version

                                    //The topmost key should have some values that would supposedly reieve the information needed.
                                    string versionName = (string)firstSecondLevelSubKey.GetValue("Release", null);
                                    string installLocation = (string)firstSecondLevelSubKey.GetValue("InstallDir", null);
                                    string shipCode = (string)firstSecondLevelSubKey.GetValue("Shipcode", null);
                                    // When Shipcode exists it is appended in brackets: Release X
                                    // and Shipcode Y give "X (Y)".
                                    if (shipCode != null)
									{
                                        versionName = versionName + " (" + shipCode + ")";
                                    }

                                    if (!string.IsNullOrEmpty(versionName) && !string.IsNullOrEmpty(installLocation))
                                    {
                                        CreoList.Items.Add(versionName + ", " + installLocation);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Covers only Inventor LT. It reads version subkeys named RegistryVersion plus a number
        /// and uses ProductName, ServicePack and InstallLocation from each.
        /// </summary>
        public void ListAutoDeskSoftware(Microsoft.Win32.RegistryKey localMachineRegKey)
		{
            Microsoft.Win32.RegistryKey adskLTKey = localMachineRegKey.OpenSubKey(@"SOFTWARE\Autodesk\Inventor LT");
            if (adskLTKey != null)
            {
                string[] versionSubKeyNames = adskLTKey.GetSubKeyNames();
                //Example, RegistryVersion12.0 instead of something like 12
                Regex versionSubKeyRegEx = new Regex("RegistryVersion\\d+\\.?\\d?");

                foreach (var versionSubKeyName in versionSubKeyNames)
                {
                    // The pattern allows an optional dot and one more digit, so both
                    // "RegistryVersion12" and "RegistryVersion12.0" match.
                    Match versionSubKeyMatch = versionSubKeyRegEx.Match(versionSubKeyName);
                    if (versionSubKeyMatch.Success)
                    {
                        Microsoft.Win32.RegistryKey productKey = adskLTKey.OpenSubKey(versionSubKeyName);
                        string versionName = (string)productKey.GetValue("ProductName", null);
                        string servicePack = (string)productKey.GetValue("ServicePack", null);
                        string installLocation = (string)productKey.GetValue("InstallLocation", null);
                        // A service pack of "2" turns the label into "Name (SP2)"; "0" or a
                        // missing value leaves the label as it is.
                        if ((servicePack != null) && (servicePack != "0")) // 0 for no service pack
                        {
                            versionName = versionName + " (SP" + servicePack + ")";
                        }
                        if (!string.IsNullOrEmpty(versionName) && !string.IsNullOrEmpty(installLocation))
                        {
                            InventorList.Items.Add(versionName + ", " + installLocation);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Runs on every request, postbacks included, and builds the lists from the registry each
        /// time.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            // Both views are opened explicitly so that 32-bit and 64-bit installations are each
            // found, whatever the bitness of the server process.
            Microsoft.Win32.RegistryKey localMachineRegistry32Key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            Microsoft.Win32.RegistryKey localMachineRegistry64Key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

            // Each vendor is called with the 32-bit view first, so those entries come before the
            // 64-bit ones in each list.
            ListCatiaV5Software(localMachineRegistry32Key);
            ListCatiaV5Software(localMachineRegistry64Key);

            ListNxSoftware(localMachineRegistry32Key);
            ListNxSoftware(localMachineRegistry64Key);

            ListSolidWorksSoftware(localMachineRegistry32Key);
            ListSolidWorksSoftware(localMachineRegistry64Key);

            ListCreoSoftware(localMachineRegistry32Key);
            ListCreoSoftware(localMachineRegistry64Key);

            ListAutoDeskSoftware(localMachineRegistry32Key);
            ListAutoDeskSoftware(localMachineRegistry64Key);
        }
    }
}
