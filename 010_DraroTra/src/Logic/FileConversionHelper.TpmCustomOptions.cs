/*
 * Builds one space-separated option string for a TPM process. It starts with fixed server, output
 * and directory settings and the caller's options, then adds a Set_ entry for each required format
 * conversion it can match and a CD_ entry with the installation path to use for it.
 * GenerateTpmCustomOptionsString reads the process's required conversions from the database and
 * expands each required input and output format into a list of revision names. It matches those
 * lists against conversions that are linked to at least one CD. The chosen conversion names go
 * into convList, which a second pass uses to pick a CD path, all through one ApplicationDbContext
 * that is disposed before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DraroTra.EFModels.TpmFileConversion;

namespace DraroTra.Logic
{
    public static partial class FileConversionHelper
    {
        #region CPrint

        /// <summary>
        /// tesInstDir and tesDataDir must not be null because TrimEnd is called on them;
        /// optionsString is inserted verbatim after a single space.
        /// </summary>
        public static string GenerateTpmCustomOptionsString(string tpmProcessName, string serverUrl, string outputId, string optionsString, string tesInstDir, string tesDataDir)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat(@"ServerUrl ""{0}""", serverUrl);
            sb.AppendFormat(@" OutputId {0}", outputId);

            // Trailing backslashes are removed before quoting, so "C:\Tes\\" is written as
            // "C:\Tes".
            tesInstDir = tesInstDir.TrimEnd('\\');
            tesDataDir = tesDataDir.TrimEnd('\\');
            sb.AppendFormat(@" TesInstDir ""{0}""", tesInstDir);
            sb.AppendFormat(@" TesDataDir ""{0}""", tesDataDir);

            // Caller options sit after the directory entries and before every Set_ and CD_ entry
            // appended below.
            sb.Append(@" " + optionsString);

            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                // conversions required by this command
                var list1 =
                                context.TpmProcesses.Where(tp => tp.Name == tpmProcessName)
                                .SelectMany(tp => context.TpmProcessRequiredConversions.Where(rc => rc.TpmProcessId == tp.Id))
                                .Select(rc => rc.Id);

                // Ids of the required-conversion rows for every process with this name; an empty
                // list yields no Set_ or CD_ entries.
                List<int> requiredTpmProcessRequiredConversionIdsList = list1.ToList();

                // all conversions supported by TES
                var list2 =
                    context.TheoremConversions.SelectMany(conv => context.TheoremCdConversions.Where(cc => cc.TheoremConversionId == conv.Id),
                                                            (conv, cc) => new { conv, cc })
                                               .SelectMany(convCc => context.TheoremCds.Where(cd => convCc.cc.TheoremCdId == cd.Id),
                                                            (convCc, cd) => convCc.conv.Id);

                // A conversion Id appears once per CD it is linked to, so a conversion on two CDs
                // is listed twice and one on no CD is absent.
                List<string> teConversionIdsList = list2.ToList();

                List<string> convList = new List<string>();

                foreach (int requiredId in requiredTpmProcessRequiredConversionIdsList)
                {
                    // The -1 indices mean no candidate has been chosen yet for this requirement.
                    string conversionName = null;
                    TheoremConversion matchedConversion = null;
                    int firstInputFormatIndex = -1;
                    int firstOutputFormatIndex = -1;

                    var rc = context.TpmProcessRequiredConversions.Where(x => x.Id == requiredId).FirstOrDefault();

                    // all input formats
                    List<string> inputFormats = new List<string>();
                    // Left join on rc.Input with the newest Date first; with no revision names,
                    // DefaultIfEmpty yields one null rn, so the list falls back to the bare Input
                    // name.
                    var list3 =
                        from rc2 in context.TpmProcessRequiredConversions where rc2.Id == requiredId
                            from rn in context.TheoremFormatRevisionNames.Where(a => a.FamilyInternalName == rc2.Input).OrderByDescending(a => a.Date).DefaultIfEmpty()
                            orderby rn.Date descending
                            select new { rc2.Input, rn };

                    foreach (var rc3rnPair in list3)
                    {
                        // get a suitable revision name if available, otherwise just the format name
                        var input = (rc3rnPair.rn != null) ? rc3rnPair.rn.TsInstName : rc3rnPair.Input;
                        inputFormats.Add(input);
                    }

                    // all output formats
                    List<string> outputFormats = new List<string>();
                    // Same expansion for rc.Output, but ordered oldest Date first, so a lower
                    // index means an older output revision.
                    var list4 =
                        from rc2 in context.TpmProcessRequiredConversions where rc2.Id == requiredId
                            from rn in context.TheoremFormatRevisionNames.Where(a => a.FamilyInternalName == rc2.Output).OrderBy(a => a.Date).DefaultIfEmpty()
                            orderby rn.Date
                            select new { rc2.Output, rn };

                    foreach (var rc3rnPair in list4)
                    {
                        // get a suitable revision name if available, otherwise just the format name
                        var output = (rc3rnPair.rn != null) ? rc3rnPair.rn.TsInstName : rc3rnPair.Output;
                        outputFormats.Add(output);
                    }

                    List<string> suitableTeConversionsList = new List<string>();
                    // Keeps conversions whose Input and Output both appear in the expanded lists;
                    // duplicate Ids from teConversionIdsList carry through into the candidates.
                    foreach (var convId in teConversionIdsList)
                    {
                        var conv = context.TheoremConversions.Where(a => a.Id == convId).FirstOrDefault();
                        if ((conv != null) &&
                            inputFormats.Contains(conv.Input) &&
                            outputFormats.Contains(conv.Output))
                        {
                            suitableTeConversionsList.Add(conv.Id);
                        }
                    }

                    // choose the conversion with the outputFormat with highest priority (lower index)
                    foreach (var convId in suitableTeConversionsList)
                    {
                        var tc = context.TheoremConversions.Where(a => a.Id == convId).FirstOrDefault();

                        if (tc != null)
                        {
                            int newInputFormatIndex = inputFormats.FindIndex(a => a == tc.Input);
                            int newOutputFormatIndex = outputFormats.FindIndex(a => a == tc.Output);

                            // Lowest input index wins, and output index only breaks ties; the -1
                            // checks accept the first candidate. Example: inputFormats [A2, A1],
                            // outputFormats [B1, B2], candidates A1→B1 at (1,0) and A2→B2 at
                            // (0,1): A2→B2 is chosen since 0 < 1. Both indices are at least 0
                            // because candidates passed the Contains filter.
                            if ((firstInputFormatIndex == -1) ||
                                (firstOutputFormatIndex == -1) ||
                                (newInputFormatIndex < firstInputFormatIndex) ||
                                ((newInputFormatIndex == firstInputFormatIndex) && (newOutputFormatIndex < firstOutputFormatIndex)))
                            {
                                firstInputFormatIndex = newInputFormatIndex;
                                firstOutputFormatIndex = newOutputFormatIndex;
                                matchedConversion = tc;
                            }
                        }
                    }

                    // Without a match, this requirement adds no Set_ entry and nothing to
                    // convList.
                    if (matchedConversion != null)
                    {
                        // The list entries equal tc.Input and tc.Output, so the name is the
                        // matched conversion's "Input_Output", while the Set_ key below uses the
                        // family names from the required-conversion row.
                        conversionName = string.Format("{0}_{1}", inputFormats[firstInputFormatIndex], outputFormats[firstOutputFormatIndex]);
                        convList.Add(conversionName);

                        // add conversion to tpm config - Set_From_To Conversion
                        sb.AppendFormat(@" Set_{0}_{1} {2}", rc.Input, rc.Output, conversionName);
                    }
                    
                    // add log for more than 1 suitable conversion when debugging
                    if (suitableTeConversionsList.Count > 1)
                    {
                        // Reached whenever more than one candidate Id was found, including the
                        // same conversion listed once per CD, so conversionName is already set
                        // here.
                        UsageLogHelper.AddUsageLogEntry("FileUpload", "Debug", false, 3, null, string.Format("{0}->{1}: inputFormats:{2}, outputFormats:{3}, conversionsOnCd:{4}, suitableConversions:{5}, chosen:{6}", rc.Input, rc.Output, String.Join(";", inputFormats), String.Join(";", outputFormats), teConversionIdsList.Count, suitableTeConversionsList.Count, conversionName));
                    }
                }

                // Add cd pref in conv
                foreach (var conversionName in convList)
                {
                    // Finds the conversion by its concatenated name, taking the first row if
                    // several match.
                    var conv = context.TheoremConversions.Where(c => c.Input + "_" + c.Output == conversionName).FirstOrDefault();
                    if (conv != null)
                    {
                        string mFirCdPath = null;

                        // Installation paths of every CD carrying the conversion, newest
                        // ReleaseDate first; by default the newest CD is used.
                        var list5 =
                                    from cc in context.TheoremCdConversions.Where(x => x.TheoremConversionId == conv.Id)
                                    from cd in context.TheoremCds.Where(d => d.Id == cc.TheoremCdId).OrderByDescending(d => d.ReleaseDate)
                                    orderby cd.ReleaseDate descending
                                    select cd.InstallationPath;
                        if (list5.Count() > 0)
                        {
                            mFirCdPath = list5.FirstOrDefault();
                        }

                        // A preference is consulted only when the conversion is on more than one
                        // CD; if any preference row exists, its first CD path replaces the newest
                        // one.
                        if (list5.Count() > 1)
                        {
                            var list6 =
                                        context.TheoremConversionCdPreferences.Where(p => p.TheoremConversionId == conv.Id)
                                        .SelectMany(p => context.TheoremCds.Where(cd => p.TheoremCdId == cd.Id)
                                        .Select(cd => cd.InstallationPath));
                            if (list6.Count() > 0)
                            {
                                mFirCdPath = list6.FirstOrDefault();
                            }
                        }

                        // A conversion linked to no CD gets no CD_ entry.
                        if (mFirCdPath != null)
                        {
                            sb.AppendFormat(@" CD_{0} ""{1}""", conversionName, mFirCdPath);
                        }
                    }
                }
            }

            // Example shape: ServerUrl "u" OutputId 7 TesInstDir "d1" TesDataDir "d2" opts Set_X_Y
            // A2_B2 CD_A2_B2 "path".
            return sb.ToString();
        }
        #endregion
    }
}
