/*
 * Records file-conversion logs, the CD catalogue and metadata for uploaded and output files in the
 * application database. Each method opens its own ApplicationDbContext, adds or updates entities,
 * and calls SaveChanges before the context is disposed, so calls share no state and need no set
 * order. The XML import adds CDs, conversions and the links between them only when no matching row
 * is found. The file methods read sizes and timestamps from disk; the output methods insert a row
 * when none matches and otherwise update the first match, and skip writing when the file on disk
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.TpmFileConversion;

namespace DraroTra.Logic
{
    public static partial class FileConversionHelper
    {
        /// <summary>
        /// Writes one FileConversionLog row built directly from the arguments. The result is the
        /// constant true, so database errors reach the caller as exceptions from SaveChanges rather
        /// than as a false return.
        /// </summary>
        public static bool CreateFileConversionLog(DateTime submissionDateTime, string inputId, string outputId, int tpmJobId, string tpmProcess, 
                                            string tpmOptionString, string userSuppliedOptions, string status, string serverOptions)
        {
            bool success = true;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                FileConversionLog fcl = new FileConversionLog
                {
                    InputFileId = inputId,
                    TpmSubmitDateTime = submissionDateTime,
                    OutputFileId = outputId,
                    TpmJobId = tpmJobId,
                    TpmProcess = tpmProcess,
                    TpmOptionString = tpmOptionString,
                    UserSuppliedOptions = userSuppliedOptions,
                    TpmStatus = status,
                    ServerOptions = serverOptions
                };

                context.ConversionLogs.Add(fcl);
                context.SaveChanges();
            }

            return success;
        }

        /// <summary>
        /// Expects a root ArrayOfCD holding CD elements, each with optional Name, InstallationPath
        /// and ReleaseDate child elements and ProvidesConversions/Conversion elements that carry
        /// Input and Output attributes. Rows are inserted only when missing; an existing CD is
        /// matched by name and its stored path and date are left unchanged.
        /// </summary>
        public static bool ReadXmlDocumentAndUpdateDatabase(XmlDocument xdoc)
        {
            bool success = true;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // The XPath is absolute, so a document whose root is not ArrayOfCD yields no nodes
                // and writes nothing.
                var cdNodes = xdoc.DocumentElement.SelectNodes("/ArrayOfCD/CD");
                foreach(XmlNode node in cdNodes)
                {
                    string cdName = null;
                    string cdInstallationPath = null;
                    // Stays DateTime.MinValue when ReleaseDate is absent, and TryParse also sets
                    // it to MinValue when the text does not parse, so unreadable dates are stored
                    // rather than rejected.
                    DateTime cdReleaseDate = default(DateTime);

                    var cdNameNode = node.SelectSingleNode("Name");
                    if (cdNameNode != null)
                    {
                        cdName = cdNameNode.InnerText;
                    }
                    var cdInstallationPathNode = node.SelectSingleNode("InstallationPath");
                    if (cdInstallationPathNode != null)
                    {
                        cdInstallationPath = cdInstallationPathNode.InnerText;
                    }
                    var cdReleaseDateNode = node.SelectSingleNode("ReleaseDate");
                    if (cdReleaseDateNode != null)
                    {
                        // TryParse uses the current culture, so a text like 03/04/2020 can give
                        // March or April depending on the machine's settings.
                        DateTime.TryParse(cdReleaseDateNode.InnerText, out cdReleaseDate);
                    }
                    // The CD must have a name or we can't key it to anything
                    if(!string.IsNullOrWhiteSpace(cdName))
                    {
                        // The name match is exact, so "Disk A" and "disk a" become two separate
                        // CDs.
                        TheoremCd cd = context.TheoremCds.Where(a => a.Name == cdName).FirstOrDefault();
                        if (cd == null)
                        {
                            cd = new TheoremCd
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = cdName,
                                InstallationPath = cdInstallationPath,
                                ReleaseDate = cdReleaseDate
                            };
                            context.TheoremCds.Add(cd);
                            // Saving at once makes the new CD visible to the database query above,
                            // so a later CD element with the same name in this document reuses
                            // this row instead of inserting a duplicate.
                            context.SaveChanges();
                        }

                        // Find all conversions listed on this cd
                        var convNodes = node.SelectNodes("ProvidesConversions/Conversion");
                        foreach(XmlNode convNode in convNodes)
                        {
                            string convInput = null;
                            string convOutput = null;
                            var inputAttribute = convNode.Attributes.GetNamedItem("Input");
                            if(inputAttribute != null)
                            {
                                convInput = inputAttribute.Value;
                            }
                            var outputAttribute = convNode.Attributes.GetNamedItem("Output");
                            if (outputAttribute != null)
                            {
                                convOutput = outputAttribute.Value;
                            }
                            // A conversion must have both an input and output for all to work
                            if(!string.IsNullOrWhiteSpace(convInput) && !string.IsNullOrWhiteSpace(convOutput))
                            {
                                // Both sides are lower-cased, so Input "STEP" with Output "IGES"
                                // matches a stored pair "step"/"iges"; a new row takes the XML
                                // casing and the name "STEP_IGES".
                                TheoremConversion conversion = context.TheoremConversions.Where(a => a.Input.ToLower() == convInput.ToLower() && a.Output.ToLower() == convOutput.ToLower()).FirstOrDefault();
                                if (conversion == null)
                                {
                                    conversion = new TheoremConversion
                                    {
                                        Id = Guid.NewGuid().ToString(),
                                        Name = $"{convInput}_{convOutput}",
                                        Input = convInput,
                                        Output = convOutput
                                    };
                                    context.TheoremConversions.Add(conversion);
                                }

                                // Attach this conversion to the cd
                                var cdConv = context.TheoremCdConversions.Where(a => a.TheoremCdId == cd.Id && a.TheoremConversionId == conversion.Id).FirstOrDefault();
                                if(cdConv == null)
                                {
                                    cdConv = new TheoremCdConversion
                                    {
                                        TheoremCdId = cd.Id,
                                        TheoremConversionId = conversion.Id
                                    };
                                    context.TheoremCdConversions.Add(cdConv);
                                }
                                // One save per conversion stores the new conversion and its link
                                // together, so a later Conversion element with the same pair, in
                                // any casing, finds the saved row and its link and adds nothing.
                                context.SaveChanges();
                            }
                        }
                    }
                }
            }

            // As in CreateFileConversionLog, true is returned unconditionally and failures surface
            // as exceptions.
            return success;
        }

        /// <summary>
        /// Adds one UploadedFile row keyed by fileGuid. FileSize is the size on disk;
        /// FileSizeNonCompressed is the summed uncompressed length of the archive entries for .zip
        /// and .tdp files and equals FileSize for anything else. CadFormatChecked starts as false.
        /// </summary>
        public static void SaveUploadedFileInfo(string fileGuid, string userName, string uploadedFilePath)
        {
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Lower-casing lets ".ZIP" and ".TDP" take the archive branch too.
                string fileExtension = System.IO.Path.GetExtension(uploadedFilePath).ToLower();

                System.IO.FileInfo fi = new System.IO.FileInfo(uploadedFilePath);

                long nonCompressedSize = 0;

                if (fileExtension == ".zip" || fileExtension == ".tdp")
                {
                    using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(uploadedFilePath))
                    {
                        try
                        {
                            foreach (var entry in archive.Entries)
                            {
                                // entry.Name is the last path segment, so a manifest.xml in any
                                // folder is left out. For example, a.step (1000 bytes),
                                // sub/manifest.xml (200) and sub/b.step (500) give 1500.
                                if (entry.Name != "manifest.xml")
                                {
                                    nonCompressedSize += entry.Length;
                                }
                            }
                        }
                        // We have an input file where not all of the paths are valid for the OS. 
                        // We still want information for the other paths, so we're going to break this up
                        // and access the Entries field. 
                        catch(ArgumentException)
                        {
                            // The fallback reads ZipArchive's non-public _entries field through
                            // reflection; the cast below works only while the runtime stores that
                            // field as a List of ZipArchiveEntry under that name.
                            var arrayField = typeof(System.IO.Compression.ZipArchive).GetField("_entries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            foreach(var entry in (List<System.IO.Compression.ZipArchiveEntry>)arrayField.GetValue(archive))
                            {
                                if(entry.Name != "manifest.xml")
                                {
                                    nonCompressedSize += entry.Length;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // This case will get us our nonCompressedSize when we didn't have a compressed input file to start with. 
                    // Smaller files that were NOT compressed won't trigger the above, so we need to capture the default situation
                    // and set that size.
                    nonCompressedSize = fi.Length;
                }

                // UploadDateTime comes from the file's creation time on disk, not from the current
                // clock.
                UploadedFile input = new UploadedFile
                {
                    Id = fileGuid,
                    FileSize = fi.Length,
                    FileSizeNonCompressed = nonCompressedSize,
                    FileName = fi.Name,
                    UploadedBy = userName,
                    UploadDateTime = fi.CreationTime,
                    CadFormatChecked = false
                };

                context.UploadedFiles.Add(input);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Looks for OutputFiles linked to the model through ModelOutputFiles that have the same
        /// Name and Type. With no match, a new OutputFile and its ModelOutput link share one fresh
        /// Guid. With a match, the first result is refreshed from disk. If the file at outputPath
        /// does not exist, neither branch writes anything.
        /// </summary>
        public static void SaveModelOutputFileInfo(string modelId, string outputName, string outputPath, string outputType)
        {
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                var modelOutputFilesQuery = from moq in context.ModelOutputFiles
                                            where moq.ModelId == modelId
                                            from ofq in context.OutputFiles
                                            where moq.OutputId == ofq.Id && ofq.Name == outputName && ofq.Type == outputType
                                            select ofq;

                var fi = new System.IO.FileInfo(outputPath);
                // Count and the later FirstOrDefault each run the query against the database
                // separately.
                if (modelOutputFilesQuery.Count() == 0)
                {
                    if (fi.Exists)
                    {
                        string newOutputId = Guid.NewGuid().ToString();

                        ModelOutput mo = new ModelOutput() { ModelId = modelId, OutputId = newOutputId };
                        OutputFile of = new OutputFile()
                        {
                            Id = newOutputId,
                            Name = outputName,
                            Type = outputType,
                            Filepath = outputPath
                        };
                        of.FileSize = fi.Length;
                        of.CreatedDate = fi.CreationTime;
                        of.ModifiedDate = fi.LastWriteTime;
                        context.ModelOutputFiles.Add(mo);
                        context.OutputFiles.Add(of);
                        context.SaveChanges();
                    }
                }
                else
                {
                    if (fi.Exists)
                    {
                        // The query has no ordering, so when several rows match, which one gets
                        // updated is not determined by this code.
                        var outputFile = modelOutputFilesQuery.FirstOrDefault();
                        outputFile.Name = outputName;
                        outputFile.Filepath = outputPath;
                        outputFile.FileSize = fi.Length;
                        outputFile.CreatedDate = fi.CreationTime;
                        outputFile.ModifiedDate = fi.LastWriteTime;
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// A null sliceUid falls back to the model-level method. Otherwise the match goes through
        /// ModelSliceOutputs for the model and slice and compares Type only, not Name, so each
        /// slice holds one output per type and a new outputName renames the existing row.
        /// </summary>
        public static void SaveModelSliceOutputFileInfo(string modelId, string outputName, string outputPath, string outputType, string sliceUid)
        {
            if (sliceUid == null)
            {
                SaveModelOutputFileInfo(modelId, outputName, outputPath, outputType);
            }
            else
            {
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    var modelOutputFilesQuery = from moq in context.ModelSliceOutputs
                                                where moq.ModelId == modelId && moq.SliceUid == sliceUid
                                                from ofq in context.OutputFiles
                                                where moq.OutputId == ofq.Id && ofq.Type == outputType
                                                select ofq;

                    var fi = new System.IO.FileInfo(outputPath);
                    if (modelOutputFilesQuery.Count() == 0)
                    {
                        if (fi.Exists)
                        {
                            string newOutputId = Guid.NewGuid().ToString();

                            // The new output is also linked at model level, so the model-level
                            // method called later with the same model, name and type finds and
                            // updates this same OutputFile.
                            ModelOutput mo = new ModelOutput() { ModelId = modelId, OutputId = newOutputId };
                            OutputFile of = new OutputFile()
                            {
                                Id = newOutputId,
                                Name = outputName,
                                Type = outputType,
                                Filepath = outputPath
                            };
                            of.FileSize = fi.Length;
                            of.CreatedDate = fi.CreationTime;
                            of.ModifiedDate = fi.LastWriteTime;

                            // The slice link gets its own Guid, separate from the OutputId it
                            // shares with the ModelOutput link.
                            ModelSliceOutputs moso = new ModelSliceOutputs { Id = Guid.NewGuid().ToString(), ModelId = modelId, OutputId = newOutputId, SliceUid = sliceUid};

                            context.ModelOutputFiles.Add(mo);
                            context.OutputFiles.Add(of);
                            context.ModelSliceOutputs.Add(moso);
                            // A single save stores the ModelOutput link, the OutputFile and the
                            // slice link together.
                            context.SaveChanges();
                        }
                    }
                    else
                    {
                        if (fi.Exists)
                        {
                            // Because the match ignores Name, this update can change the stored
                            // Name to the new outputName along with the path, size and timestamps.
                            var outputFile = modelOutputFilesQuery.FirstOrDefault();
                            outputFile.Name = outputName;
                            outputFile.Filepath = outputPath;
                            outputFile.FileSize = fi.Length;
                            outputFile.CreatedDate = fi.CreationTime;
                            outputFile.ModifiedDate = fi.LastWriteTime;
                            context.SaveChanges();
                        }
                    }
                }
            }
        }
    }
}
