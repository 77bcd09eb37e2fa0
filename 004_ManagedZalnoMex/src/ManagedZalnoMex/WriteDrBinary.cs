using ValneLia;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

// Version 1 and 2 of the ManagedZalnoMex library had a type with the same name as this namespace.
// To avoid confusion it is probably best not to include older versions of the ZalnoMex library in a project where
// version 3 ZalnoMex is to be used.
namespace ManagedZalnoMex {
    /// <summary>
    /// This class as the same functionality as that found in ZalnoMex\WriteDr.cpp.
    /// It allows for conversion from a BELLELIN XML file to a binary file and, more
    /// importantly given the changes made to the file format, the reverse is also
    /// supported.
    /// 
    /// This class has been created as a step towards allowing the ManagedZalnoMex namespace
    /// to be retired. Using ManagedLib it is possible to safely embed the ZalnoMex library,
    /// which this class is part of, in any application which legitimately needs to
    /// read data from a BELLELIN XML file and to convert to or from the older binary format.
    /// Doing away with the need to reference the ManagedZalnoMex library simplifies things for
    /// applications and means new applications no longer have to start out using an old
    /// namespace which seems to imply things haven't moved with the times.
    /// </summary>
    public static class WriteDrBinary {
        private const byte VERSION = 1;

        /// <summary>
        /// Convert the stream read from the BELLELIN XML document into the format used when writing
        /// binary files. It is intended that the resulting binary data will only ever be
        /// consumed by the BELLELIN web services as it has the goal of being as smallas possible so
        /// that byte upon byte read a web service can be answered more quickly.
        /// 
        /// This function replaces the older:
        ///       MVDErrorCode MXmlToBin(LPCTSTR xmlFileName, LPCTSTR auxillaryDataDir, LPCTSTR binaryFileName)
        /// </summary>
        /// <param name="xmlFileName">Name of the file from which the XML data was read. This might not exist yet so is treated as just a string.</param>
        /// <param name="xmlFileStream">The XML data read as a stream. It may not be read from a file.</param>
        /// <param name="auxillaryDataDirs">An array of directories where required versions of the PNGs are to be found.</param>
        /// <param name="binaryFileStream">Stream to which the binary data is to go.</param>
        /// <returns>True if the binary data was created, false otherwise. Something will be in the debug output stream.</returns>
        public static bool XmlStreamToBinaryStream(string xmlFileName, Stream xmlFileStream, string[] auxillaryDataDirs, Stream binaryFileStream, byte maxWriteVersion, bool includePoints, string rootName, ref Dictionary<string, string> objNameToGcoFileDict, ref NameValueCollection objNameInstances) {
            bool result = false;
            ManualResetEvent completedEvent = new ManualResetEvent(false);

            /*
             * Load the file in a thread in the background. This allows us to
             * wait for something to complete and guard against issues in the code
             * we're yet to test as some of this stuff supports interactivity.
             */
            var data = new LoadModelData((string.IsNullOrWhiteSpace(rootName) ? Path.GetFileNameWithoutExtension(xmlFileName) : rootName), xmlFileStream);
            // The callback only signals the event; WaitOne below blocks this thread until loading
            // ends, so the method stays synchronous.
            data.LoadInBackground(() => completedEvent.Set());
            completedEvent.WaitOne();

            // Both collections must be supplied for either to be filled; if one is null, external
            // sub-model details are not recorded.
            if (objNameToGcoFileDict != null && objNameInstances != null) {
                foreach (string subModel in data.ExternalGcoFilepaths.Keys) {
                    // Dictionary.Add throws if a sub-model name is already present, so the
                    // dictionary passed in must not already hold these names.
                    objNameToGcoFileDict.Add(subModel, data.ExternalGcoFilepaths[subModel]);

                    foreach (string instance in data.AssemblyDefinition.GetInstancesOfObject(subModel)) {
                        // NameValueCollection keeps several values under one key, so every
                        // instance of a sub-model is collected under its name.
                        objNameInstances.Add(subModel, instance);
                    }
                }
            }

            // If loading failed or did not complete, nothing is written to the stream and false is
            // returned.
            if (!data.IsError && data.IsComplete) {
                byte minWriteVersion = 1;
                byte requiredSaveVersion = data.ObjectDetailManager.VersionRequiredToSave();
                if (requiredSaveVersion > 1) Console.Out.WriteLine("  Source data contains texture mappings");
                // maxWriteVersion 0 means no limit; otherwise the required version is used only
                // when it fits under the cap, else the file stays at version 1 and texture
                // mappings are dropped.
                if (maxWriteVersion == 0 || requiredSaveVersion <= maxWriteVersion) minWriteVersion = requiredSaveVersion;
                if (requiredSaveVersion > minWriteVersion && minWriteVersion == 1) Console.Out.WriteLine("  Texture mappings are not supported by VERSION 1 binary files");
                // A cap of 3 forces version 3 regardless of what the data requires, so this check
                // must come after the choice above or it would be overwritten.
                if (maxWriteVersion == 3) //experimental version 3 that includes the TRANSML info
                    minWriteVersion = 3;
                Console.WriteLine("  Will write VERSION {0} binary file", minWriteVersion);
                // Returns the mapping files that were used, so they can be listed below.
                string[] usedMappings = data.ObjectDetailManager.ReplaceMaterialMappingFilenamesWithPaths(auxillaryDataDirs);
                if (usedMappings.Length > 0) {
                    Console.WriteLine("Included texture map files:");
                    foreach (string file in usedMappings) {
                        Console.WriteLine("  {0}", Path.GetFileName(file));
                    }
                }

                /*
                 * We now have the data - write it to the binary file.
                 */
                using (BinaryWriter bw = new BinaryWriter(binaryFileStream, Encoding.UTF8, true)) {
                    // The version byte must be the first byte written; readers use it to decide
                    // how to parse both sections that follow.
                    bw.Write(minWriteVersion);  // version of files format
                    // The assembly section must precede the object detail section because readers
                    // construct them in this order from the same stream.
                    data.AssemblyDefinition.BinarySave(bw, minWriteVersion);
                    data.ObjectDetailManager.BinarySave(bw, minWriteVersion, includePoints);

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Extract and print some basic info from a binary file. This seems preferable to
        /// having a side effect in the function it replaces that deleted the binary file.
        /// </summary>
        /// <param name="binaryFileName">Name of the binary file.</param>
        public static void PrintBinaryFileInfo(string binaryFileName, Stream binaryFileStream) {
            AssemblyDefinition assemblyDefinition = null;
            ObjectDetailManager objectDetailManager = null;

            // Disposing this reader also closes the caller's stream.
            using (BinaryReader br = new BinaryReader(binaryFileStream)) {
                byte version = br.ReadByte();

                // Only versions 1 and 2 are read here; a version 3 file written above is reported
                // as invalid.
                if (version == 1 || version == 2) {
                    assemblyDefinition = new AssemblyDefinition(br, version);
                    objectDetailManager = new ObjectDetailManager(br, version);
                } else {
                    Console.Out.WriteLine("Error: Invalid file.");
                }
            }

            if (assemblyDefinition != null) {
                Console.Out.WriteLine("Instances:{0,9}", assemblyDefinition.Instances.Count);
                Console.Out.WriteLine("Objects:  {0,9}", assemblyDefinition.Objects.Count);
            }
            if (objectDetailManager != null) {
                Console.Out.WriteLine("Meshes:   {0,9}", objectDetailManager.MeshCount);
                Console.Out.WriteLine("Materials {0,9}", objectDetailManager.MaterialCount);
            }
        }

        /// <summary>
        /// From the ZalnoMex code.
        /// Remove and replace any invalid characters. This code was added July 2015 in response to 3DXML files
        /// that contain other than valid UTF-8 characters.
        /// The XML is copied to a temp file, different this may result in different line separators but that doesn't
        /// matter as XmlLoader doesn't use them (except for a little formatting that is not formal given the old (still ok!)
        /// format).
        ///	</summary>
        /// <param name="xmlFilePath">The name of the document.</param>
        public static void RemoveInvalidChars(string xmlFilePath) {
            // The cleaned copy goes to a sibling path, for example model.xml becomes
            // model.xml_fixed.
            string fixedFile = xmlFilePath + "_fixed";

            if (xmlFilePath != null) {
                using (FileStream inFs = new FileStream(xmlFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader inSr = new StreamReader(inFs)) {
                    using (FileStream outFs = new FileStream(fixedFile, FileMode.Create, FileAccess.Write, FileShare.Read))
                    using (StreamWriter outSr = new StreamWriter(outFs)) {
                        outSr.AutoFlush = true;

                        string next = inSr.ReadLine();
                        while (next != null) {
                            // Each character outside the XML character ranges is replaced by '?',
                            // so the line keeps its length.
                            string goodString = new string((from ch in next select IsCharUtf8(ch) ? ch : '?').ToArray());
                            // WriteLine writes the platform newline, so line endings in the output
                            // may differ from those in the source.
                            outSr.WriteLine(goodString);
                            next = inSr.ReadLine();
                        }
                    }
                }
            }

            // The original is removed only after the cleaned copy is fully written and closed,
            // then replaced by a copy of it.
            File.Delete(xmlFilePath);
            File.Copy(fixedFile, xmlFilePath);
            File.Delete(fixedFile);
        }

        /// <summary>
        /// Determine whether the given character is valid UTF-8.
        /// </summary>
        /// <param name="current">The character to test.</param>
        /// <returns>true if it is valid UTF-8 false otherwise.</returns>
        private static bool IsCharUtf8(char current) {
            bool result = false;

            // These are the XML 1.0 character ranges. A char is 16 bits, so the last range can
            // never match, and a surrogate half such as 0xD800 is replaced.
            if (current == '\t' ||  // 0x09
                current == '\n' ||  // 0x0A
                current == '\r' ||  // 0x0D
                (current >= 0x20 && current <= 0xD7FF) ||
                (current >= 0xE000 && current <= 0xFFFD) ||
                (current >= 0x010000 && current <= 0x10FFFF)) {
                result = true;
            }

            return result;
        }
    }
}
