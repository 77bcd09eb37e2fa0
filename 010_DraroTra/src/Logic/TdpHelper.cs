using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace DraroTra.Logic
{
    /// <summary>
    /// Helpers for reading a zipped package. Every method returns null or false for a null archive
    /// instead of throwing.
    /// </summary>
    public static class TdpHelper
    {
        /// <summary>
        /// Opens the manifest.xml from the zip and returns it as an XmlDocument.
        /// </summary>
        /// <param name="zipArchive"></param>
        /// <returns></returns>
        public static XmlDocument ReadManifestFile(ZipArchive zipArchive)
        {
            XmlDocument manifestDoc = null;

            // Inspect zip file passed in
            if (zipArchive != null)
            {
                // A missing manifest yields null. The using block accepts a null resource, so no
                // exception is thrown here.
                using (Stream manifestStream = GetMemoryStreamForTdpContent(zipArchive, "manifest.xml"))
                {
                    if (manifestStream != null)
                    {
                        try
                        {
                            // Manifest file was found, open and identify the root files, if present
                            manifestDoc = new XmlDocument();
                            // Loading the whole copy from memory keeps the zip entry stream open
                            // only for the copy itself.
                            manifestDoc.Load(manifestStream);
                        }
                        catch (XmlException)
                        {
                            // A malformed manifest is reported the same way as a missing one, so
                            // callers fall back to guessing the root file.
                            manifestDoc = null;
                        }
                    }
                }
            }

            return manifestDoc;
        }

        /// <summary>
        /// Reads the RootFile entries from the manifest.xml
        /// </summary>
        /// <param name="xdoc"></param>
        /// <param name="rootFiles"></param>
        /// <returns>True, if manifest file defines at least one RootFile,
        /// False, otherwise.</returns>
        public static bool ReadRootFilesFromManifest(XmlDocument xdoc,
            out string[] rootFiles)
        {
            // Duplicates are kept, and the order follows document order.
            bool rootFileFoundInManifest = false;

            // Read the root files from the manifest, if present
            System.Collections.Generic.List<string> rootFileList =
                new System.Collections.Generic.List<string>();
            if (xdoc != null)
            {
                // DocumentElement is non-null here because Load succeeded. The "//" axis finds
                // FileEntry elements at any depth.
                XmlNodeList rootFileNodes = xdoc.DocumentElement.SelectNodes("//FileEntry[@RootFlag=\"true\"]");
                if (rootFileNodes.Count == 0)
                {
                    // XPath string comparison is case-sensitive. The "True" spelling is read only
                    // when no "true" entries exist, so mixed spellings are never combined.
                    rootFileNodes = xdoc.DocumentElement.SelectNodes("//FileEntry[@RootFlag=\"True\"]");
                }
                foreach (XmlNode rootFileNode in rootFileNodes)
                {
                    // Entries without a Name attribute are skipped rather than failing the whole
                    // read.
                    XmlNode nameAttr = rootFileNode.Attributes.GetNamedItem("Name");
                    if (nameAttr != null)
                    {
                        rootFileList.Add(nameAttr.Value);
                    }
                }
            }

            // Return list of root files found in manifest.xml
            rootFiles = rootFileList.ToArray();
            if (rootFiles.Length >= 1)
            {
                rootFileFoundInManifest = true;
            }
            return rootFileFoundInManifest;
        }

        /// <summary>
        /// Rules are tried in a fixed order and the first one that sets success wins, so reordering
        /// the blocks changes which file is chosen. Every rule except the top-level-only ones
        /// searches all entries, including those in subfolders.
        /// </summary>
        public static bool DetermineRootFileIfNoManifest(ZipArchive zipArchive, string zipFilepath, out string rootFilePath)
        {
            bool success = false;
            rootFilePath = null;

            if (zipArchive == null)
            {
                return success;
            }

            // Get a list of files from the zip
            string[] zippedFiles = zipArchive.Entries.Select(a => a.FullName).ToArray();

            // From a list of zipped files, get the zipped files that were in the root folder
            // (not in a subfolder winthin the zip)
            string[] rootFolderFiles = zippedFiles.Where(a => !a.Contains("/")).ToArray();
            // A single top-level file takes precedence over every type-based rule below.
            if (rootFolderFiles.Length == 1)
            {
                // If only one file in root folder, then make it the root file
                rootFilePath = rootFolderFiles[0];
                success = true;
            }

            // Take one last stab at determining the root file based on typical workflows

            if (!success)
            {
                // NX/Catia
                // If one .CATProduct and >= 1 .CATPart, return CATProduct
                string[] catiaProductFiles = zippedFiles
                    .Where(a => Path.GetExtension(a).ToLower() == ".catproduct").ToArray();
                string[] catiaPartFiles = zippedFiles
                    .Where(a => Path.GetExtension(a).ToLower() == ".catpart").ToArray();
                if (catiaProductFiles.Length == 1 && catiaPartFiles.Length >= 1)
                {
                    rootFilePath = catiaProductFiles[0];
                    success = true;
                }
            }

            if (!success)
            {
                // PTC/Creo (.asm and .prt)
                // If one .asm and >= 1 .prt, return .asm
                Regex regex_creoAsm = new Regex(@".*\.asm(?:\.\d+)?");
                Regex regex_creoPrt = new Regex(@".*\.prt(?:\.\d+)?");
                string[] creoAsmFiles = zippedFiles
                    .Where(a => (regex_creoAsm.IsMatch(a ?? ""))).ToArray();
                string[] creoPrtFiles = zippedFiles
                    .Where(a => (regex_creoPrt.IsMatch(a ?? ""))).ToArray();
                if (creoAsmFiles.Length == 1 && creoPrtFiles.Length >= 1)
                {
                    rootFilePath = creoAsmFiles[0];
                    success = true;
                }
            }

            if (!success)
            {
                // Siemens NX (.plmxml and .vf [legacy .jt])
                // If >= 1 .jt: return the first .vf if present, ELSE the first .plmxml if present
                Regex regex_plmxml = new Regex(@".*\.plmxml");
                Regex regex_vf = new Regex(@".*\.vf");
                Regex regex_jt = new Regex(@".*\.jt");
                string[] plmxmlFiles = zippedFiles
                    .Where(a => (regex_plmxml.IsMatch(a ?? ""))).ToArray();
                string[] vfFiles = zippedFiles
                    .Where(a => (regex_vf.IsMatch(a ?? ""))).ToArray();
                string[] jtFiles = zippedFiles
                    .Where(a => (regex_jt.IsMatch(a ?? ""))).ToArray();
                // A .vf is preferred over a .plmxml, and either one is picked only when at least
                // one .jt is present.
                if (jtFiles.Length >= 1)
                {
                    if (vfFiles.Length >= 1)
                    {
                        rootFilePath = vfFiles[0];
                        success = true;
                    }
                    else if (plmxmlFiles.Length >= 1)
                    {
                        rootFilePath = plmxmlFiles[0];
                        success = true;
                    }
                }
            }

            if (!success)
            {
                // TIBCO Spotfire
                // If one .pvs and >= 1 .ol, return .pvs
                Regex regex_pvs = new Regex(@".*\.pvs");
                Regex regex_ol = new Regex(@".*\.ol");
                string[] pvsFiles = zippedFiles
                    .Where(a => (regex_pvs.IsMatch(a ?? ""))).ToArray();
                string[] olFiles = zippedFiles
                    .Where(a => (regex_ol.IsMatch(a ?? ""))).ToArray();
                if (pvsFiles.Length == 1 && olFiles.Length >= 1)
                {
                    rootFilePath = pvsFiles[0];
                    success = true;
                }
            }

            if (!success)
            {
                // If there is just one rms, then return it
                Regex regex_rms = new Regex(@".*\.rms");
                string[] rmsFiles = zippedFiles
                    .Where(a => (regex_rms.IsMatch(a ?? ""))).ToArray();
                if (rmsFiles.Length == 1)
                {
                    rootFilePath = rmsFiles[0];
                    success = true;
                }
            }

            if (!success)
            {
                // If there is one .gltf file and >= 1 .bin file, then return the .gltf file
                Regex regex_gltf = new Regex(@".*\.gltf");
                Regex regex_bin = new Regex(@".*\.bin");
                string[] gltfFiles = zippedFiles
                    .Where(a => (regex_gltf.IsMatch(a ?? ""))).ToArray();
                string[] binFiles = zippedFiles
                    .Where(a => (regex_bin.IsMatch(a ?? ""))).ToArray();
                if (gltfFiles.Length == 1 && binFiles.Length >= 1)
                {
                    rootFilePath = gltfFiles[0];
                    success = true;
                }
            }
            
            if (!success)
            {
                // Process .obj model files
                Regex regex_obj = new Regex(@".*\.obj");
                string[] objFiles = zippedFiles
                    .Where(a => (regex_obj.IsMatch(a ?? ""))).ToArray();
                if (objFiles.Length == 1)
                {
                    // Return the only .obj file
                    rootFilePath = objFiles[0];
                    success = true;
                }
            }

            if (!success)
            {
                // Look for a file that has same name as zip file.
                string zipFilename = Path.GetFileNameWithoutExtension(zipFilepath);
                // This is a case-sensitive comparison of base names. The first entry in archive
                // order wins when several entries match.
                string perfNameMatchFile = zippedFiles.Where(a =>
                    (string.Compare(Path.GetFileNameWithoutExtension(a), zipFilename) == 0))
                    .FirstOrDefault();
                if (perfNameMatchFile != null)
                {
                    rootFilePath = perfNameMatchFile;
                    success = true;
                }

                // If it isn't the same, an extra period in the name (e.g. a version number)
                // may be tripping up the match
                if (!success)
                {
                    // PTC/Creo #2
                    // Return the .asm/.prt file whose name without versioned extension equals the zip filename
                    Regex regex_creoAsm = new Regex(@".*\.asm(?:\.\d+)?");
                    Regex regex_creoPrt = new Regex(@".*\.prt(?:\.\d+)?");
                    foreach (string file in zippedFiles)
                    {
                        // StartsWith is only a cheap pre-filter. The exact base-name comparison
                        // below decides the match.
                        if (file.StartsWith(zipFilename))
                        {
                            if ((regex_creoAsm.IsMatch(file ?? "")) || (regex_creoPrt.IsMatch(file ?? "")))
                            {
                                // Removes two extensions so a versioned name compares by its base
                                // name. For example, "gear.prt.3" becomes "gear.prt" and then
                                // "gear", which matches a zip named "gear.zip".
                                string modelsFileComponent = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file));
                                if (string.Compare(modelsFileComponent, zipFilename) == 0)
                                {
                                    rootFilePath = file;
                                    success = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (!success)
            {
                // Pick just one of the remaining files, excluding .txt files
                string[] nonTxtFilesInZip = rootFolderFiles
                    .Where(a => String.Compare(Path.GetExtension(a), ".txt", true) != 0).ToArray();
                if (nonTxtFilesInZip.Length == 1)
                {
                    rootFilePath = nonTxtFilesInZip[0];
                    success = true;
                }
            }

            // Only FreeCAD (FCStd) workflow
            // If only one FCStd and >= 1 FCStd1/2/3 file, look for top_level.txt
            if (!success)
            {
                // The file is looked up only at the top level, and only its first line is used,
                // trimmed of surrounding whitespace.
                ZipArchiveEntry entry = zipArchive.GetEntry("top_level.txt");
                if (entry != null)
                {
                    using (Stream mStream = entry.Open())
                    {
                        using (StreamReader stream = new StreamReader(mStream))
                        {
                            // NOTE: Only read the root folder root file path if the top_level file size is
                            // less than half a Meg
                            const long megabytes_1 = 1048576;
                            // The limit is 524288 bytes, compared against the uncompressed entry
                            // length.
                            const long total = megabytes_1 / 2;
                            if (entry.Length < total)
                            {
                                string topLevelFile = (stream.ReadLine() ?? "").Trim();
                                // The path must equal an entry's full name exactly, including case
                                // and folders, or nothing is chosen.
                                if (zippedFiles.Contains(topLevelFile))
                                {
                                    rootFilePath = topLevelFile;
                                    success = true;
                                }
                            }
                        }
                    }
                }
            }

            // When no rule matches, the method returns false and rootFilePath stays null.
            return success;
        }

        /// <summary>
        /// Returns a write-accessible MemoryStream for content of the file residing at the specified zipFilePath.
        /// </summary>
        /// <param name="zipArchive"></param>
        /// <param name="zipFilePath"></param>
        public static MemoryStream GetMemoryStreamForTdpContent(ZipArchive zipArchive, string zipFilePath)
        {
            if (zipArchive == null)
            {
                return null;
            }

            MemoryStream toReturn = null;

            // GetEntry matches the full entry path exactly and is case-sensitive.
            ZipArchiveEntry entry = zipArchive.GetEntry(zipFilePath);
            if (entry != null)
            {
                // Copy the zip entry to a memory stream
                toReturn = new MemoryStream();
                using (Stream fileToExtract = entry.Open())
                {
                    // The whole uncompressed entry is held in memory, so large entries cost their
                    // full size.
                    fileToExtract.CopyTo(toReturn);
                }
                // The stream is rewound so that readers start at the first byte instead of at the
                // end of the copied data.
                toReturn.Position = 0;
            }

            return toReturn;
        }

        public static Stream GetStreamForTdpContent(ZipArchive zipArchive, string zipFilePath)
        {
            if (zipArchive == null)
            {
                return null;
            }

            Stream toReturn = null;

            ZipArchiveEntry entry = zipArchive.GetEntry(zipFilePath);
            if (entry != null)
            {
                // The caller owns the returned stream and must dispose of it. It reads directly
                // from the archive, so it is usable only while the archive stays open.
                toReturn = entry.Open();
            }

            return toReturn;
        }
    }
}
