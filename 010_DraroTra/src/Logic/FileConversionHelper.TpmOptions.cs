/*
 * Builds one space-separated options string for a named TPM process. It holds the fixed server,
 * output and directory settings, the process's stored option text, then a Set_ entry per required
 * conversion and a CD_ entry naming an installation path for each chosen conversion. The first
 * database context reads only the stored option text. The second picks conversions in a first
 * pass, collecting their names in a list that the second pass reads to look up CDs, so all Set_
 * entries come before all CD_ entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Schema;
using DraroTra.EFModels.CaseManagement;
using DraroTra.EFModels.StandardUser;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Models.CaseManagement;
using DraroTra.Models.FileManagement;
using DraroTra.Models.StandardUser;
using ZstdSharp;

namespace DraroTra.Logic
{
    public static partial class FileConversionHelper
    {
        /// <summary>
        /// If no TpmProcesses row has this Name, the result holds only the four fixed settings plus
        /// a trailing space, because both database lookups come back empty.
        /// </summary>
        public static string GenerateTpmOptionsString(string tpmProcessName, string serverUrl, string outputId,
            string tesInstDir, string tesDataDir)
        {
            var options = new StringBuilder();

            options.AppendFormat("ServerUrl \"{0}\"", serverUrl);
            options.AppendFormat(" OutputId {0}", outputId);
            // Trimming keeps a trailing backslash from sitting directly before the closing quote
            // added below, where the usual Windows argument parsing would treat it as an escaped
            // quote.
            tesInstDir = tesInstDir.TrimEnd('\\');
            tesDataDir = tesDataDir.TrimEnd('\\');
            options.AppendFormat(" TesInstDir \"{0}\"", tesInstDir);
            options.AppendFormat(" TesDataDir \"{0}\"", tesDataDir);

            using (var context = new EFContext.Application.ApplicationDbContext())
            {
                // Takes the first matching row; a missing row gives null, which the interpolation
                // below turns into an empty string, leaving a lone space.
                var optionsString = context.TpmProcesses.Where(tp => tp.Name == tpmProcessName)
                    .Select(a => a.OptionsString).FirstOrDefault();
                options.Append($" {optionsString}");
            }

            using (var context = new EFContext.Application.ApplicationDbContext())
            {
                // Ids of every required conversion for this process, each handled in turn by the
                // loop below.
                var rcs = context.TpmProcesses.Where(tp => tp.Name == tpmProcessName).SelectMany(tp =>
                    context.TpmProcessRequiredConversions.Where(rc => rc.TpmProcessId == tp.Id)).Select(rc => rc.Id)
                    .ToList();

                var convs = new List<string>();

                // Ids of conversions linked to at least one existing CD; an id appears once per
                // such link, so duplicates are possible and each counts as a separate suitable
                // candidate.
                var availableConversions = context.TheoremConversions
                    .SelectMany(conv => context.TheoremCdConversions.Where(cc => cc.TheoremConversionId == conv.Id), (conv, cc) => new {conv, cc})
                    .SelectMany(pair => context.TheoremCds.Where(cd => cd.Id == pair.cc.TheoremCdId), (pair, cd) => pair.conv.Id)
                    .ToList();

                foreach (var rcId in rcs)
                {
                    var requiredConversion = context.TpmProcessRequiredConversions.FirstOrDefault(rc => rc.Id == rcId);

                    var inputFormats = new List<string>();
                    // Candidate input names are the revision names of the input family, newest
                    // Date first; DefaultIfEmpty yields a null revision when the family has none,
                    // so the raw Input value becomes the only candidate.
                    foreach (var entry in context.TpmProcessRequiredConversions.Where(rc => rc.Id == rcId)
                                 .SelectMany(rc => context.TheoremFormatRevisionNames
                                     .Where(rn => rn.FamilyInternalName == rc.Input).OrderByDescending(a => a.Date).DefaultIfEmpty(),
                                     (rc, rn) => new {rc, rn}).OrderByDescending(a => a.rn.Date)
                                 .Select(pair => new
                                     {pair.rc.Input, rn = pair.rn}))
                    {
                        var tag = entry.rn != null ? entry.rn.TsInstName : entry.Input;
                        inputFormats.Add(tag);
                    }

                    var outputFormats = new List<string>();
                    // Output candidates are built the same way but oldest Date first, so the
                    // preferred output is the earliest revision.
                    foreach (var entry in context.TpmProcessRequiredConversions.Where(rc => rc.Id == rcId)
                                 .SelectMany(rc => context.TheoremFormatRevisionNames
                                     .Where(rn => rn.FamilyInternalName == rc.Output).OrderBy(a => a.Date).DefaultIfEmpty(),
                                     (rc, rn) => new {rc, rn}).OrderBy(a => a.rn.Date)
                                 .Select(pair => new
                                     {pair.rc.Output, rn = pair.rn}))
                    {
                        var tag = entry.rn != null ? entry.rn.TsInstName : entry.Output;
                        outputFormats.Add(tag);
                    }

                    var suitableConversionsOnCd = new List<string>();
                    foreach (var convId in availableConversions)
                    {
                        var conv = context.TheoremConversions.FirstOrDefault(a => a.Id == convId);
                        // A conversion is suitable only if both its Input and Output appear among
                        // the candidate names, so FindIndex below never returns -1.
                        if (conv != null && inputFormats.Contains(conv.Input) && outputFormats.Contains(conv.Output))
                        {
                            suitableConversionsOnCd.Add(conv.Id);
                        }
                    }

                    string conversionName = null;
                    TheoremConversion selected = null;
                    int bestInputIndex = -1, bestOutputIndex = -1;
                    foreach (var convId in suitableConversionsOnCd)
                    {
                        var conv = context.TheoremConversions.FirstOrDefault(a => a.Id == convId);
                        if (conv != null)
                        {
                            int inputIndex = inputFormats.FindIndex(a => a == conv.Input);
                            int outputIndex = outputFormats.FindIndex(a => a == conv.Output);

                            // The lowest input index wins, and on a tie the lowest output index;
                            // equal pairs keep the first one found. Example: inputs [A2, A1],
                            // outputs [B1, B2], candidates A1->B1 at (1,0) and A2->B2 at (0,1):
                            // A2->B2 is chosen.
                            if (bestInputIndex == -1 || bestOutputIndex == -1 ||
                                inputIndex < bestInputIndex || (inputIndex == bestInputIndex && outputIndex < bestOutputIndex))
                            {
                                bestInputIndex = inputIndex;
                                bestOutputIndex = outputIndex;
                                selected = conv;
                            }
                        }
                    }

                    if (selected != null)
                    {
                        // Indexing the lists gives back the selected conversion's own Input and
                        // Output, so the name is Input_Output; with no suitable conversion, no
                        // Set_ entry is written.
                        conversionName = $"{inputFormats[bestInputIndex]}_{outputFormats[bestOutputIndex]}";
                        convs.Add(conversionName);
                        options.AppendFormat(" Set_{0}_{1} {2}", requiredConversion.Input, requiredConversion.Output, conversionName);
                    }

                    // The diagnostic entry is written only when there was a real choice among
                    // several candidates.
                    if (suitableConversionsOnCd.Count > 1)
                    {
                        UsageLogHelper.AddUsageLogEntry("FileUpload", "Debug", false, 3, null,
                            $"{requiredConversion.Input}->{requiredConversion.Output}: inputFormats:{string.Join(";", inputFormats)}, outputFormats:{string.Join(";", outputFormats)}, conversionsOnCd:{availableConversions.Count}, suitableConversions:{suitableConversionsOnCd.Count}, chosen:{conversionName}");
                    }
                }

                foreach (var conversionName in convs)
                {
                    // Looks the conversion up again by comparing the concatenated Input_Output
                    // with the chosen name, taking the first match.
                    var conv = context.TheoremConversions.FirstOrDefault(c => c.Input + "_" + c.Output == conversionName);

                    if (conv != null)
                    {
                        string installationPath = null;
                        // Installation paths of the CDs carrying this conversion, newest
                        // ReleaseDate first, so the default is the newest CD.
                        var defaultCds = context.TheoremCdConversions.Where(cc => cc.TheoremConversionId == conv.Id)
                            .SelectMany(cc => context.TheoremCds.Where(cd => cd.Id == cc.TheoremCdId))
                            .OrderByDescending(cd => cd.ReleaseDate).Select(cd => cd.InstallationPath);

                        if (defaultCds.Count() > 0)
                        {
                            installationPath = defaultCds.FirstOrDefault();
                        }

                        // Preferences are consulted only when several CDs carry the conversion;
                        // the first preferred path is taken in query order, without sorting.
                        if (defaultCds.Count() > 1)
                        {
                            var prefCds = context.TheoremConversionCdPreferences.Where(p => p.TheoremConversionId == conv.Id)
                                .SelectMany(p => context.TheoremCds.Where(cd => cd.Id == p.TheoremCdId))
                                .Select(cd => cd.InstallationPath);
                            if (prefCds.Count() > 0)
                            {
                                installationPath = prefCds.FirstOrDefault();
                            }
                        }

                        if (installationPath != null)
                        {
                            // A conversion chosen by several required conversions gets one CD_
                            // entry each time; with no CD found, the entry is omitted.
                            options.AppendFormat(" CD_{0} \"{1}\"", conversionName, installationPath);
                        }
                    }
                }
            }

            return options.ToString();
        }
    }
}
