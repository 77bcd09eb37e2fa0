/*
 * Works out which CAD format a file holds and, for some formats, a version or schema string. All
 * of the work happens inside the constructor. For a .tdp or .zip archive, the constructor picks
 * one root entry, from the manifest or else from the helper's fallback, and reads that entry with
 * its own extension. The lower-cased extension is mapped to a format name first. Numbered
 * Creo-style names and .prt/.asm header bytes then settle the cases the map leaves open. When a
 * format is found, the matching static Check method reads the same stream from its start to fill
 * CadFormatSub.
 */
namespace DraroTra.Logic
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Linq;
    using System.Globalization;

    /// <summary>
    /// This class will attempt to figure out the CAD format of the passed-in file.
    /// </summary>
    public class CadFormatIdentify
    {
        /// <summary>
        /// True once the extension map, the numbered-name check or the header check has named a
        /// format; only then are CadFormat and CadFormatSub filled.
        /// </summary>
        public bool IdentifiedFormat;
        public string? CadFormat;   // If CAD format is identified, this is the identified CAD format.
        public string? CadFormatSub;    // If CAD format is identified, this is the additional version number or other information for the format.
        public string? CadFormatFull;
        public string? RootFilePathInZip;   // Applicable for arguments specifying archive files. Set to the first root file found in the archive.
        /// <summary>
        /// Set only when the path ends in .tdp or .zip, whether or not a root entry is found
        /// inside; otherwise it stays at its default false.
        /// </summary>
        public bool IsZip;

        /// <summary>
        /// The path's extension decides which stream is opened and which checks run. No exception
        /// is caught here, and the finally block disposes the stream on every exit.
        /// </summary>
        public CadFormatIdentify(string filePath)
        {
            this.IdentifiedFormat = false;
            this.CadFormat = null;
            this.CadFormatSub = null;
            this.CadFormatFull = null;
            this.RootFilePathInZip = null;

            // Lower-casing makes the extension switch case-insensitive, e.g. "Part.CATPart" gives
            // ".catpart"; a name without an extension gives an empty string that matches nothing.
            string ext = Path.GetExtension(filePath).ToLower();

            //
            // Take different strategies to figure out version depending on CAD format.  For most formats, a specific substring is searched 
            // for within the file, within a narrow range of locations that are consistent across different product versions.
            //

            string? originalFilename = null;
            // Stays null when an archive has no usable root entry; every later use of it sits
            // behind a format match that cannot happen then, because ext remains ".tdp" or ".zip"
            // and originalFilename stays null.
            Stream? stream = null;
            try
            {
                // If archive, then get or determine original file name and stream to that file.
                if (ext == ".tdp" || ext == ".zip")
                {
                    IsZip = true;
                    // Starts empty so that, when neither the manifest nor the fallback yields a
                    // root, the length check below skips reading the archive.
                    string[] rootFiles = new string[] { };
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (ZipArchive za = new ZipArchive(fs))
                        {
                            System.Xml.XmlDocument manifest = TdpHelper.ReadManifestFile(za);
                            // When the manifest gives no root list, the fallback is tried, and its
                            // answer is used only if it reports an exact match and returns a name.
                            if (!TdpHelper.ReadRootFilesFromManifest(manifest, out rootFiles))
                            {
                                string? detectedRootFile;
                                bool exactMatch = TdpHelper.DetermineRootFileIfNoManifest(za, filePath, out detectedRootFile);
                                if (exactMatch && detectedRootFile != null)
                                {
                                    rootFiles = new string[] { detectedRootFile };
                                }
                            }
                            // Only the first root entry is examined. Its extension replaces the
                            // archive's, so e.g. a.zip holding b.jt is handled as ".jt".
                            if (rootFiles.Length >= 1)
                            {
                                originalFilename = Path.GetFileName(rootFiles[0]);
                                // The entry's stream is obtained while the archive is open and is
                                // then read after both using blocks have closed the archive and
                                // the file.
                                stream = TdpHelper.GetMemoryStreamForTdpContent(za, rootFiles[0]);
                                ext = Path.GetExtension(originalFilename).ToLower();
                                RootFilePathInZip = rootFiles[0];
                            }
                        }
                    }
                }
                else
                {
                    // Just use the filename and stream of the actual file.
                    originalFilename = Path.GetFileName(filePath);
                    // FileShare.Read lets other readers keep the file open while it is examined.
                    stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                // Start identification strategy.
                IdentifiedFormat = IdentifyUsingFileExtension(ext, ref CadFormat);

                // Special 'prt' and 'asm' cases.
                if (!IdentifiedFormat && IsNumericExtensionCreoFile(originalFilename))
                {
                    // Catches names such as "bracket.prt.3", whose extension ".3" is not in the
                    // extension map.
                    CadFormat = "Creo";
                    IdentifiedFormat = true;
                }

                // A .prt file not settled by its name is told apart by its first bytes; if no
                // marker is found, IdentifiedFormat stays false and no version check runs.
                if (!IdentifiedFormat && ext == ".prt")
                {
                    bool isNx = false;
                    bool isCreo = false;
                    // The header read advances the stream, which is why each version check below
                    // first resets Position to 0.
                    IdentifiedFormat = CheckFileHeaderForNxOrCreo(stream, ref isNx, ref isCreo);
                    if (IdentifiedFormat)
                    {
                        if (isNx)
                        {
                            CadFormat = "NX";
                        }
                        else if (isCreo)
                        {
                            CadFormat = "Creo";
                        }
                    }
                }

                // Uses the same header test as .prt, but an NX-style header maps to "SolidEdge"
                // here, and no version check follows for that value.
                if (!IdentifiedFormat && ext == ".asm")
                {
                    bool isNx = false;
                    bool isCreo = false;
                    IdentifiedFormat = CheckFileHeaderForNxOrCreo(stream, ref isNx, ref isCreo);
                    if (IdentifiedFormat)
                    {
                        if (isNx)
                        {
                            CadFormat = "SolidEdge";
                        }
                        else if (isCreo)
                        {
                            CadFormat = "Creo";
                        }
                    }
                }

                // Take format-specific actions to identify format version.
                if (IdentifiedFormat)
                {
                    // Only these six format names get a sub-version; others leave CadFormatSub
                    // null. Each Check method wraps the stream in a StreamReader whose disposal
                    // closes the stream, so only one of them can run per stream.
                    if (CadFormat == "CATIA V5")
                    {
                        // Rewinds in case the header check has already read from the stream.
                        stream.Position = 0;
                        CadFormatSub = CheckCatiaV5Version(stream);
                    }
                    else if (CadFormat == "JT")
                    {
                        stream.Position = 0;
                        CadFormatSub = CheckJtVersion(stream);
                    }
                    else if (CadFormat == "Creo")
                    {
                        stream.Position = 0;
                        CadFormatSub = CheckCreoVersion(stream);
                    }
                    else if (CadFormat == "NX")
                    {
                        stream.Position = 0;
                        CadFormatSub = CheckNxVersion(stream);
                    }
                    else if (CadFormat == "STEP")
                    {
                        stream.Position = 0;
                        CadFormatSub = CheckStepSchema(stream);
                    }
                    else if (CadFormat == "DWG")
                    {
                        stream.Position = 0;
                        CadFormatSub = CheckDwgVersion(stream);
                    }
                }

            }
            finally
            {
                // Covers the paths where no Check method ran and the stream is still open, and
                // exceptions thrown after the stream was opened.
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// A pure lookup from a lower-case extension with its leading dot to a format name; ".STP"
        /// would not match, so callers must lower-case first. cadFormat is written only on a match
        /// and otherwise keeps the value passed in, and the return value says whether a case hit.
        /// </summary>
        public static bool IdentifyUsingFileExtension(string ext, ref string? cadFormat)
        {
            bool identifiedFormat = false;

            // Several extensions share one format, e.g. ".stp" and ".step" both give "STEP".
            switch (ext)
            {
                case ".catpart":
                case ".catproduct":
                    {
                        cadFormat = "CATIA V5";
                        identifiedFormat = true;
                        break;
                    }
                case ".cgr":
                    {
                        cadFormat = "CGR";
                        identifiedFormat = true;
                        break;
                    }

                case ".model":
                case ".session":
                    {
                        cadFormat = "CATIA V4";
                        identifiedFormat = true;
                        break;
                    }

                case ".jt":
                    {
                        cadFormat = "JT";
                        identifiedFormat = true;
                        break;
                    }

                case ".plmxml":
                    {
                        cadFormat = "PLMXML";
                        identifiedFormat = true;
                        break;
                    }

                case ".vf":
                case ".vfz":
                    {
                        cadFormat = "VisMockUp";
                        identifiedFormat = true;
                        break;
                    }

                case ".step":
                case ".stp":
                    {
                        cadFormat = "STEP";
                        identifiedFormat = true;
                        break;
                    }

                case ".sldprt":
                case ".sldasm":
                    {
                        cadFormat = "SolidWorks";
                        identifiedFormat = true;
                        break;
                    }

                case ".ipt":
                case ".iam":
                    {
                        cadFormat = "Inventor";
                        identifiedFormat = true;
                        break;
                    }

                case ".pvs":
                case ".ol":
                case ".pvz":
                    {
                        cadFormat = "CreoView";
                        identifiedFormat = true;
                        break;
                    }

                case ".gco":
                case ".bellelin":
                    {
                        cadFormat = "Viewer";
                        identifiedFormat = true;
                        break;
                    }

                // Claimed outright by extension, so a .bin file never reaches a header check.
                case ".bin":
                    {
                        cadFormat = "DrBinary";
                        identifiedFormat = true;
                        break;
                    }

                case ".iges":
                case ".igs":
                    {
                        cadFormat = "IGES";
                        identifiedFormat = true;
                        break;
                    }

                case ".fbx":
                    {
                        cadFormat = "FBX";
                        identifiedFormat = true;
                        break;
                    }

                case ".rvt":
                case ".rfa":
                case ".rte":
                case ".rft":
                    {
                        cadFormat = "Revit";
                        identifiedFormat = true;
                        break;
                    }

                case ".nwf":
                case ".nwd":
                    {
                        cadFormat = "Navisworks";
                        identifiedFormat = true;
                        break;
                    }

                case ".3ds":
                case ".max":
                    {
                        cadFormat = "3ds Max";
                        identifiedFormat = true;
                        break;
                    }

                case ".3dxml":
                    {
                        cadFormat = "3DXML";
                        identifiedFormat = true;
                        break;
                    }

                case ".ma":
                case ".mb":
                    {
                        cadFormat = "Maya";
                        identifiedFormat = true;
                        break;
                    }

                case ".vpb":
                case ".vpe":
                    {
                        cadFormat = "VRED";
                        identifiedFormat = true;
                        break;
                    }

                case ".wire":
                    {
                        cadFormat = "Alias";
                        identifiedFormat = true;
                        break;
                    }

                case ".sdb":
                case ".ipa":
                case ".icem":
                case ".sea":
                    {
                        cadFormat = "SurfDB";
                        identifiedFormat = true;
                        break;
                    }

                case ".sat":
                case ".sab":
                    {
                        cadFormat = "ACIS";
                        identifiedFormat = true;
                        break;
                    }

                case ".rms":
                    {
                        cadFormat = "ICEM Session";
                        identifiedFormat = true;
                        break;
                    }

                case ".pts":
                case ".xyz":
                    {
                        cadFormat = "XyzRgbPoints";
                        identifiedFormat = true;
                        break;
                    }

                case ".e57":
                    {
                        cadFormat = "E57";
                        identifiedFormat = true;
                        break;
                    }

                case ".gltf":
                case ".glb":
                    {
                        cadFormat = "GLTF";
                        identifiedFormat = true;
                        break;
                    }

                case ".obj":
                    {
                        cadFormat = "OBJ";
                        identifiedFormat = true;
                        break;
                    }

                case ".u3d":
                    {
                        cadFormat = "U3D";
                        identifiedFormat = true;
                        break;
                    }

                case ".prc":
                    {
                        cadFormat = "PRC";
                        identifiedFormat = true;
                        break;
                    }

                case ".x_t":
                case ".x_b":
                    {
                        cadFormat = "Parasolid";
                        identifiedFormat = true;
                        break;
                    }

                case ".3mf":
                    {
                        cadFormat = "3MF";
                        identifiedFormat = true;
                        break;
                    }

                case ".stl":
                    {
                        cadFormat = "STL";
                        identifiedFormat = true;
                        break;
                    }

                case ".wrl":
                case ".wrz":
                    {
                        cadFormat = "VRML";
                        identifiedFormat = true;
                        break;
                    }

                case ".mf1":
                case ".mf2":
                    {
                        cadFormat = "I-DEAS";
                        identifiedFormat = true;
                        break;
                    }

                case ".dwg":
                    {
                        cadFormat = "DWG";
                        identifiedFormat = true;
                        break;
                    }
            }

            // False for an empty extension or any extension not listed above.
            return identifiedFormat;
        }

        /// <summary>
        /// The pattern is not anchored and is case-sensitive: "a.prt.12" and "x.asm.1.bak" match,
        /// while "A.PRT.2" does not. A null name is treated as empty and never matches.
        /// </summary>
        public bool IsNumericExtensionCreoFile(string filename)
        {
            Regex regexCreo = new Regex(".*\\.(?:asm|prt)\\.\\d+");
            return regexCreo.IsMatch(filename ?? "");
        }

        /// <summary>
        /// Reads up to 70 bytes from the current position and tests them in order. "UGC:2 ASSEMBLY"
        /// or "UGC:2 PART" text sets isCreo, and "UGII" text sets isNx. Failing both, the first 26
        /// bytes are compared with a fixed pattern, which also sets isNx. On no match, both flags
        /// keep their incoming values and false is returned. The stream is left advanced.
        /// </summary>
        public bool CheckFileHeaderForNxOrCreo(Stream stream, ref bool isNx, ref bool isCreo)
        {
            bool identifiedFormat = false;
            // Reads the first 70 bytes of the file header.
            byte[] headerBytes = new byte[70];
            // Read may return fewer than 70 bytes for a short file; the unread slots stay zero, so
            // the text tests simply fail on them.
            stream.Read(headerBytes, 0, 70);
            // ASCII decoding turns every byte above 127 into '?', so only plain-ASCII markers can
            // be found.
            string header = Encoding.ASCII.GetString(headerBytes);

            if (header.Contains("UGC:2 ASSEMBLY") || header.Contains("UGC:2 PART"))
            {
                isNx = false;
                isCreo = true;
                identifiedFormat = true;
            }
            else if (header.Contains("UGII"))
            {
                isNx = true;
                isCreo = false;
                identifiedFormat = true;
            }
            else
            {
                // Built from the spaced hex string by StringToByteArray; it is 26 bytes long, the
                // same as the trimmed header copy.
                byte[] bytes_d0cf11e0a1b11ae1 = StringToByteArray("D0 CF 11 E0 A1 B1 1A E1 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 3E 00", true);
                byte[] headerBytesTrimmed = new byte[26];
                Array.Copy(headerBytes, headerBytesTrimmed, 26);

                // SequenceEqual checks length and every byte, so all 26 bytes must match.
                if(headerBytesTrimmed.SequenceEqual(bytes_d0cf11e0a1b11ae1))
                {
                    isNx = true;
                    isCreo = false;
                    identifiedFormat = true;
                }
            }

            return identifiedFormat;
        }

        /// <summary>
        /// Parses hex pairs that start every 3 characters with space, or every 2 without. For
        /// example, "0A 1B" with space true takes indexes 0 and 3 and gives 0x0A, 0x1B; "0A1B" with
        /// space false gives the same. Each pair must be two hex digits or Convert.ToByte throws.
        /// </summary>
        public byte[] StringToByteArray(string hex, bool space)
        {
            int step = space ? 3 : 2;
            return Enumerable.Range(0, hex.Length).Where(x => x % step == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }


        /// <summary>
        /// Scans every line for one holding both a &lt;Version&gt; and a &lt;Release&gt; tag,
        /// collects each release number and returns the highest as "R" plus the number, or null if
        /// none are found. Two-digit releases of 22 or more, and three-digit ones starting with
        /// '2', are first rewritten as four-digit numbers starting with 20, so they sort above the
        /// plain numbers.
        /// </summary>
        public static string? CheckCatiaV5Version(Stream stream)
        {
            string? catiaVersion = null;

            string? strLine = null;
            List<int> releases = new List<int>();
            string? strRelease = null;

            using (StreamReader reader = new StreamReader(stream))
            {
                while ((strLine = reader.ReadLine()) != null)
                {
                    if (strLine.Contains("<Version>") && strLine.Contains("<Release>"))
                    {
                        // Only the first <Release> element on a line is taken.
                        Match m = Regex.Match(strLine, @"<Release>(\d+)</Release>");
                        if (m.Success)
                        {
                            strRelease = m.Groups[1].Value;
                            int release = int.Parse(strRelease);

                            // E.g. 28 becomes "20" + 18 = "2018", so the result is "R2018"; 21 and
                            // below stay as they are, giving e.g. "R21".
                            if (22 <= release && strRelease.Length < 3)
                            {
                                strRelease = "20" + (release - 10).ToString();
                                release = int.Parse(strRelease);
                            }
                            else if (strRelease.Length == 3 && strRelease[0] == '2')
                            {
                                // E.g. "219" becomes "2019"; a three-digit value not starting with
                                // '2', such as "195", is kept as 195.
                                strRelease = "20" + strRelease[1].ToString() + strRelease[2].ToString();
                                release = int.Parse(strRelease);
                            }

                            releases.Add(release);
                        }
                    }
                }
            }

            if (releases.Count > 0)
            {
                // Sorting ascending and taking the last element picks the largest release, so 2018
                // wins over 21 when both occur.
                releases.Sort();
                catiaVersion = string.Format("R{0}", releases[releases.Count - 1]);
            }

            return catiaVersion;
        }

        public static string? CheckNxVersion(Stream stream)
        {
            string? version = null;

            string? strLine = null;
            List<double> releases = new List<double>();

            using (StreamReader reader = new StreamReader(stream))
            {
                while ((strLine = reader.ReadLine()) != null)
                {
                    if (strLine.Contains("Unigraphics NX"))
                    {
                        // The dots in the pattern are unescaped, so any character is accepted as a
                        // separator. The release is parsed with the invariant culture.
                        Match m = Regex.Match(strLine, @"NX (\d+.\d+).\d+.\d+");
                        if (m.Success)
                        {
                            string release = m.Groups[1].Value;
                            // Parsed as a double so that e.g. 10.0 sorts above 9.5, which a plain
                            // string sort would not do.
                            releases.Add(double.Parse(release, CultureInfo.InvariantCulture));
                        }
                    }
                }
            }

            if (releases.Count > 0)
            {
                releases.Sort();
                version = string.Format("{0}", releases[releases.Count - 1]);
            }

            return version;
        }

        /// <summary>
        /// Reads only the first line. It expects "#UGC:2", then PART, ASSEMBLY or DRAWING, then
        /// eight space-separated integers and a further space. The seventh integer alone decides
        /// the text. Lines that do not match, and values between the listed ones such as 2600, give
        /// null.
        /// </summary>
        public static string? CheckCreoVersion(Stream stream)
        {
            string? version = null;

            string? strLine = null;
            using (StreamReader reader = new StreamReader(stream))
            {
                strLine = reader.ReadLine();
                if (strLine != null)
                {
                    // Group 1 is the kind; groups 2 to 9 are the eight integers copied into values
                    // below.
                    Match m = Regex.Match(strLine, @"#UGC:2 (PART|ASSEMBLY|DRAWING) (\d+) (\d+) (\d+) (\d+) (\d+) (\d+) (\d+) (\d+) .*");
                    if (m.Success)
                    {
                        int[] values = new int[8];
                        for (int i = 0; i < 8; ++i)
                        {
                            values[i] = int.Parse(m.Groups[i+2].Value);
                        }

                        // values[6] is the seventh integer, taken from regex group 8.
                        int v1 = values[6];

                        if (0 <= v1 && v1 <= 2000)
                        {
                            // Integer division drops the remainder before formatting: 1950 gives
                            // 19 and the text "Pro/E Release 19.0".
                            version = string.Format("Pro/E Release {0:0.0}", v1 / 100);
                        }
                        else if (v1 == 2100)
                        {
                            version = "Pro/E 2000i";
                        }
                        else if (v1 == 2200)
                        {
                            version = "Pro/E 2000i2";
                        }
                        else if (v1 == 2300)
                        {
                            version = "Pro/E 2001";
                        }
                        else if (v1 == 2400)
                        {
                            version = "Pro/E Wildfire 1.0";
                        }
                        else if (v1 == 2500)
                        {
                            version = "Pro/E Wildfire 2.0";
                        }
                        else if (v1 == 2700)
                        {
                            version = "Pro/E Wildfire 3.0";
                        }
                        else if (v1 == 2900)
                        {
                            version = "Pro/E Wildfire 4.0";
                        }
                        else if (v1 == 3100)
                        {
                            version = "Pro/E Wildfire 5.0";
                        }
                        else if (v1 == 3200)
                        {
                            version = "1.0";
                        }
                        else if (v1 == 3300)
                        {
                            version = "2.0";
                        }
                        else if (v1 == 3400)
                        {
                            version = "3.0";
                        }
                        else if (v1 == 3500)
                        {
                            version = "4.0";
                        }
                        else if (v1 >= 3200)
                        {
                            version = string.Format("{0}.0", (Math.Floor(v1 / (decimal) 100)) - 31 );
                        }
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// Reads the first line only and returns the text between "Version " and " JT", which the
        /// pattern limits to one digit, any character and one digit. E.g. "Version 9.5 JT ..."
        /// gives "9.5"; anything else gives null.
        /// </summary>
        public static string? CheckJtVersion(Stream stream)
        {
            string? jtVersion = null;

            string? strLine = null;
            using (StreamReader reader = new StreamReader(stream))
            {
                strLine = reader.ReadLine();
                if (strLine != null)
                {
                    Match m = Regex.Match(strLine, "Version (\\d.\\d) JT.*");
                    if (m.Success)
                    {
                        jtVersion = m.Groups[1].Value;
                    }
                }
            }

            return jtVersion;
        }

        /// <summary>
        /// Returns an application-protocol label for a recognised schema name, "Unknown" when no
        /// name is found, and null when a name is found but is not in the switch. The first line
        /// picks the route. If it is exactly "ISO-10303-21;", the later lines are searched for
        /// FILE_SCHEMA. Any other first line is tested for a schema attribute, because the flag for
        /// that route starts true.
        /// </summary>
        public static string? CheckStepSchema(Stream stream)
        {
            string? schemaName = null;
            string? stepSchemaVersion = null;

            string? strLine = null;
            using (StreamReader reader = new StreamReader(stream))
            {
                // Supports text-based formats where schema name is on a particular line.
                bool isStringFormat = false;
                // STEP-XML has a maximum of 2 header lines, but we only care about the first.
                bool isStepXmlFormatFirstLine = true;

                strLine = reader.ReadLine();
                // The comparison is exact, so trailing spaces on this line send the file down the
                // attribute route instead.
                if (strLine == "ISO-10303-21;")
                {
                    isStringFormat = true;
                }
                else if (strLine != null && strLine.StartsWith("<iso_10303_28_terse"))
                {
                    // Technically I haven't hit the second line for this, but I've hit the condition for this block.
                    isStepXmlFormatFirstLine = true;
                }

                if (isStringFormat)
                {
                    string? strLine2 = null;
                    // Accepts one optional space at each gap, e.g. "FILE_SCHEMA
                    // (('AUTOMOTIVE_DESIGN'));" captures AUTOMOTIVE_DESIGN. Only a statement on
                    // one line can match, and the first match ends the scan.
                    Regex regex = new Regex("FILE_SCHEMA[ ]?\\([ ]?\\([ ]?'([^\\r\\n]*)'[ ]?\\)[ ]?\\);");
                    while ((strLine2 = reader.ReadLine()) != null)
                    {
                        Match m = regex.Match(strLine2);
                        if (m.Success)
                        {
                            schemaName = m.Groups[1].Value;
                            break;
                        }
                    }
                }
                else if(isStepXmlFormatFirstLine && strLine != null)
                {
                    // Tested only against the first line already read. E.g. a line ending in
                    // schema="automotive_design"> captures automotive_design, which the
                    // upper-casing below turns into AUTOMOTIVE_DESIGN.
                    Regex regexStepXml = new Regex("[^\\r\\n]* schema=\"([^\\r\\n]*)\"");
                    using (StreamReader reader2 = new StreamReader(stream))
                    {
                        Match m = regexStepXml.Match(strLine);
                        if (m.Success)
                        {
                            schemaName = m.Groups[1].Value;
                        }
                    }
                }
            }

            // Upper-casing makes the name lookup below case-insensitive.
            if(schemaName != null)
            {
                schemaName = schemaName.ToUpper();
            }
            else
            {
                // Both are set so that the switch finds no case and "Unknown" is returned.
                schemaName = "Unknown";
                stepSchemaVersion = "Unknown";
            }

            // E.g. CONFIG_CONTROL_DESIGN gives "AP203"; a found name missing from these cases
            // leaves stepSchemaVersion null.
            switch (schemaName)
            {
                case "CONFIG_CONTROL_DESIGN":
                    {
                        stepSchemaVersion = "AP203";
                        break;
                    }
                case "AP203_CONFIGURATION_CONTROLLED_3D_DESIGN_OF_MECHANICAL_PARTS_AND_ASSEMBLIES_MIM_LF":
                    {
                        stepSchemaVersion = "AP203e2";
                        break;
                    }
                case "STRUCTURAL_ANALYSIS_DESIGN":
                    {
                        stepSchemaVersion = "AP209";
                        break;
                    }
                case "AUTOMOTIVE_DESIGN":
                    {
                        stepSchemaVersion = "AP214";
                        break;
                    }
                case "TECHNICAL_DATA_PACKAGING":
                    {
                        stepSchemaVersion = "AP232";
                        break;
                    }
                case "AP242_MANAGED_MODEL_BASED_3D_ENGINEERING_MIM_LF":
                    {
                        stepSchemaVersion = "AP242";
                        break;
                    }
            }

            return stepSchemaVersion;
        }

        // Checks initial line of ASCII-encoded DWG file.
        public static string? CheckDwgVersion(Stream stream)
        {
            // Reads exactly the first six characters and looks for "AC" plus four digits; fewer
            // characters, no match or a number below 999 give null. The number becomes an "R"
            // label in three ranges. From 999 to 1014 it subtracts 999 (1009 gives "R10"). From
            // 1015 to 1017 it adds 985 (1015 gives "R2000"). From 1018 upward it adds 986 (1018
            // gives "R2004").
            string? dwgVersion = null;

            using (StreamReader reader = new StreamReader(stream))
            {
                char[] chars = new char[6];
                // ReadBlock keeps reading until six characters arrive or the stream ends, so a
                // count below six means the file is shorter than that.
                int chars2 = reader.ReadBlock(chars, 0, 6);
                if (chars2 == 6)
                {
                    Match m1 = Regex.Match(new string(chars), @"AC(\d{4})");
                    if (m1.Success)
                    {
                        int cadFormatReleaseNumber = int.Parse(m1.Groups[1].Value);

                        if((999 <= cadFormatReleaseNumber) && (cadFormatReleaseNumber <= 1014))
                        {
                            dwgVersion = string.Format("R{0}", cadFormatReleaseNumber - 999);
                        }
                        else if((1015 <= cadFormatReleaseNumber) && (cadFormatReleaseNumber <= 1017))
                        {
                            dwgVersion = string.Format("R{0}", cadFormatReleaseNumber + 985);
                        }
                        else if(1018 <= cadFormatReleaseNumber)
                        {
                            dwgVersion = string.Format("R{0}", cadFormatReleaseNumber + 986);
                        }
                    }
                }
            }

            return dwgVersion;
        }

        // Spawns a separate process that asks the CATIA installation for the version a file was saved with.
        public static string? AskTheoremCatiaUtilForFileRevision(string tsInstCatia, string filePath)
        {
            // Picks a checker command from the installation folder, runs it on filePath with
            // "-version" and reads the release from its standard output. The release is returned
            // without an "R" prefix, e.g. a reported release 25 gives "2015". The result is null
            // when the output has no matching line.
            string? catiaVersion = null;
            string? processOutput = null;

            //   - Figure out which file version is supported by this installation of Catia (it will be suffixed with 'r<num>cadverter').
            List<string> validFiles = new List<string>();
            String[] files = Directory.GetFiles(tsInstCatia, "*.cmd", SearchOption.TopDirectoryOnly);
            // The match is unanchored and tested against the full path that GetFiles returns.
            Regex reg1 = new Regex(@"checkcatia5r(\d+)cadverter\.cmd");
            foreach (string file in files)
            {
                if (reg1.Match(file).Success)
                {
                    validFiles.Add(file);
                }
            }

            // Sorting and then reversing puts the name that sorts last first, and FirstOrDefault
            // takes it; with no matching file the result is null.
            validFiles.Sort();
            validFiles.Reverse();
            string cmdToUse = validFiles.FirstOrDefault(); // probably r25cadverter

            string cliToUse = Path.Combine(tsInstCatia, "bin", cmdToUse);
            // Double quotes are stripped from the path before it is wrapped in quotes, so a quote
            // inside the path cannot end the argument early; a null path becomes an empty quoted
            // argument.
            string commandArgs = "\"" + (filePath ?? "").Replace("\"", "") + "\" -version";

            // These variables go only into the child process's environment; the current process is
            // left unchanged.
            Dictionary<string, string> additionalEnvVars = new Dictionary<string, string>();
            additionalEnvVars.Add(@"CATIAV5R2564_INST", @"C:\cad_apps\catia\v5r25_p3_complete\B25");
            additionalEnvVars.Add(@"CATIAV5R25_DIRENV", @"C:\ProgramData\DassaultSystemes\CATEnv");
            additionalEnvVars.Add(@"CATIAV5R25_ENV", @"CATIA_P3.V5 - 6R2015.B25");

            //   - Run process to determine file format spec version
            Process proc = new Process();
            proc.StartInfo = new ProcessStartInfo(cliToUse);
            proc.StartInfo.CreateNoWindow = true;
            // Redirecting standard output requires UseShellExecute to be false, which is set below
            // before Start.
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.UseShellExecute = false;
            foreach (string env_var_name in additionalEnvVars.Keys)
            {
                proc.StartInfo.EnvironmentVariables.Add(env_var_name, additionalEnvVars[env_var_name]);
            }

            proc.StartInfo.Arguments = commandArgs;

            if (proc.Start())
            {
                // ReadToEnd blocks until the child process closes its standard output.
                processOutput = proc.StandardOutput.ReadToEnd();
            }

            proc.Close();

            // pull out useful info from process output
            Regex r = new Regex(@"Document Saved Ver. : V(\d+)R(\d+) SP(\d+) .*");
            // Only the release group is used; the version and service-pack groups are matched but
            // ignored. The release then gets the same rewrite as in CheckCatiaV5Version.
            Match m1 = r.Match(processOutput);
            if (m1.Success)
            {
                string v2 = m1.Groups[2].Value;

                int release = int.Parse(v2);
                // E.g. "25" becomes "2015", "219" becomes "2019", and "21" is returned unchanged.
                if (22 <= release && v2.Length < 3)
                {
                    v2 = "20" + (release - 10).ToString();
                }
                else if (v2.Length == 3 && v2[0] == '2')
                {
                    v2 = "20" + v2[1].ToString() + v2[2].ToString();
                }

                catiaVersion = v2;
            }

            return catiaVersion;
        }

    }
}
