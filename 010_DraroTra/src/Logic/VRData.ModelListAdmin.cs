/*
 * Builds one page of the admin model list as a DataTable, with one row per model-and-folder pair
 * and nested tables for related data. The work runs in two phases, each with its own database
 * context. The first phase gathers id sets from side queries (property search, property exclusion,
 * required output type, source format). It folds them into a single query that is filtered,
 * counted, sorted and paged, then writes the basic row values. The second phase walks the page
 * rows and fills in nested tables and flags, using sibling VRData methods and helper classes.
 * Section timings collect in a StringBuilder and reach the usage log only when debug logging is on
 * in configuration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Logic.Helpers;
using DraroTra.Logic.ServerApiClasses;
using CysaZa.Utils;
using System.Configuration;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Runtime.Remoting.Contexts;
using static DraroTra.Logic.RendererRecommendationHelper;
using DraroTra.EFModels.FileConversion;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Bibliography;
using System.Net.Http;
using System.Net.Http.Headers;
using DraroTra.EFModels.Azure;
using QRCoder;
using System.Drawing.Imaging;
using System.Drawing;
using DocumentFormat.OpenXml.Math;
using NodaTime.Extensions;
using NodaTime;
using DocumentFormat.OpenXml.Office2010.Excel;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        /// <summary>
        /// Returns the page, and reports through allModelCount the number of matching rows before
        /// paging, less one for each page row whose model id is not a GUID. An offset or limit of
        /// -1 turns off skipping or taking. sortOrder must not be null, because StartsWith is
        /// called on it. Optional columns exist only when their flag is on: ArrayOfOutput with
        /// getOutputs, ArrayOfAssociatedNonProcFile with getDocuments, the four source columns with
        /// showSourceInfo, and ArrayOfTag with the EnableTags setting.
        /// </summary>
        public DataTable GetVrDataFileListDataTable2Admin(string userId, bool showRenderSettings, int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, short maxVersion, bool getOutputs, bool getDocuments, string requiredOutputType, string restrictToFolderId, bool hideCommonFolderModels, string[] requiredSourceFormats, bool showSourceInfo, bool searchProperties, string[] excludeIfProp, ref int allModelCount)
        {
            string search2 = search;
            string requiredOutputType2 = requiredOutputType;
            string restrictToFolderId2 = restrictToFolderId;
            bool searchProperties2 = searchProperties;
            bool remoteRenderingEnabled = false;
            // bool.TryParse leaves the flag false when the setting is missing or not a boolean, so
            // each switch read this way is off by default.
            bool.TryParse(ConfigurationManager.AppSettings["RemoteRendererAvailable"], out remoteRenderingEnabled);
            string remoteRenderingUrl = ConfigurationManager.AppSettings["RemoteRendererServerUrl"];

            //allowDownloadInputFile
            bool allowDownloadInputFile = false;
            bool.TryParse(ConfigurationManager.AppSettings["AllowDownloadInputData"], out allowDownloadInputFile);

            //EnableTags
            bool enableTag = false;
            bool.TryParse(ConfigurationManager.AppSettings["EnableTags"], out enableTag);

            //DebugLevelLogging
            bool debugAppLogging = false;
            bool.TryParse(ConfigurationManager.AppSettings["DebugLevelLogging"], out debugAppLogging);

            // Collects one timing line per stage; nothing is written out unless DebugLevelLogging
            // parsed as true.
            StringBuilder logs = new StringBuilder();
            logs.AppendLine(String.Format("Pagination offset {0}, limit {1}", offset, limit));



            // The full column set is fixed here, before any row exists, so each conditional column
            // hangs on the same flag that later guards writes to it.
            DataTable dt = new DataTable("ArrayOfCADFile");
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Image", typeof(string));
            dt.Columns.Add("FileSize", typeof(string));
            dt.Columns.Add("ModifiedDate", typeof(DateTime));
            dt.Columns.Add("Folder", typeof(string));
            dt.Columns.Add("FolderId", typeof(string));
            dt.Columns.Add("Permission", typeof(string));
            // Nested-table columns hold a whole DataTable per row and stay DBNull when the related
            // lookup returns no rows.
            dt.Columns.Add("ArrayOfExperience", typeof(DataTable));

            if (getOutputs)
            {
                dt.Columns.Add("ArrayOfOutput", typeof(DataTable));
            }
            if (getDocuments)
            {
                dt.Columns.Add("ArrayOfAssociatedNonProcFile", typeof(DataTable));
            }

            dt.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));
            dt.Columns.Add("Version", typeof(int));
            dt.Columns.Add("Placeholder", typeof(string));

            dt.Columns.Add("ArrBlobSasUrl", typeof(string));
            if (showSourceInfo)
            {
                dt.Columns.Add("SourceCadFormat", typeof(string));
                dt.Columns.Add("SourceFileName", typeof(string));
                dt.Columns.Add("SourceFileId", typeof(string));
                dt.Columns.Add("LastSubmit", typeof(DateTime));
            }
            if (enableTag)
            {
                dt.Columns.Add("ArrayOfTag", typeof(DataTable));
            }
            dt.Columns.Add("CreateCommandFile", typeof(bool));
            dt.Columns.Add("ShowWebViewer", typeof(bool));

            // Search and output-type text are lowercased once, and the database comparisons below
            // lowercase the column side, so both match without regard to case.
            search2 = search2 != null ? search2.ToLower() : null;
            requiredOutputType2 = requiredOutputType2 != null ? requiredOutputType2.ToLower() : null;


            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                DateTime s0 = DateTime.Now;

                //base query
                string[] modelIdsPropertySearchMatch = new string[0];
                // Property search runs only when searchProperties is set and the term is not
                // blank. It finds recommendations whose name or value contains the term and maps
                // them to model ids, so a model matches if any one of its properties matches.
                if (searchProperties2 && !string.IsNullOrWhiteSpace(search2))
                {
                    modelIdsPropertySearchMatch = context.RendererRecommendations
                        .Where(rr => rr.Name.ToLower().Contains(search2) || rr.Value.ToLower().Contains(search2))
                        .Select(rr => rr.Id)
                        .SelectMany(rr => context.ModelRendererRecommendations
                            .Where(mrr => mrr.RendererRecommendationId == rr)
                            .Select(mrr => mrr.ModelId)).Distinct().ToArray();
                }

                List<string> modeIdsToExcludeByProperty = new List<string>();
                // Each excluded name is compared without regard to case and runs as its own query.
                // The id lists are merged and deduplicated, so a model carrying any of the listed
                // properties is dropped.
                if (excludeIfProp != null && excludeIfProp.Length > 0)
                {
                    foreach (var prop in excludeIfProp)
                    {
                        var modelIdsPropertyExlcude = context.RendererRecommendations.Where(rr => rr.Name.ToLower() == prop.ToLower()).Select(rr => rr.Id).SelectMany(rr => context.ModelRendererRecommendations.Where(mrr => mrr.RendererRecommendationId == rr).Select(mrr => mrr.ModelId));
                        modeIdsToExcludeByProperty.AddRange(modelIdsPropertyExlcude);
                    }
                    modeIdsToExcludeByProperty = modeIdsToExcludeByProperty.Distinct().ToList();
                }

                string[] modelIdsReqOutputMatch = new string[0];
                // A blank output type leaves this set empty and the output filter below unapplied.
                // A non-blank type that matches nothing also leaves it empty, and then that filter
                // removes every model.
                if (!string.IsNullOrWhiteSpace(requiredOutputType2))
                {
                    // "any" keeps each model that has at least one output of any type.
                    if (string.Compare(requiredOutputType2, "any", true) == 0)
                    {
                        modelIdsReqOutputMatch = context.ModelOutputFiles.Select(mof => mof.ModelId).Distinct().ToArray();
                    }
                    else if (string.Compare(requiredOutputType2, "fbx", true) == 0 || string.Compare(requiredOutputType2, "vred", true) == 0)
                    {
                        modelIdsReqOutputMatch = context.OutputFiles
                            .Where(of => of.Type.ToLower().Contains(requiredOutputType2.ToLower()))
                            .Select(of => of.Id)
                            .SelectMany(of => context.ModelOutputFiles
                                .Where(mof => mof.OutputId == of)
                                .Select(mof => mof.ModelId)).Distinct().ToArray();
                    }
                    else
                    {
                        var queryOutputFileIds = context.OutputFiles
                            .Where(of => of.Type.ToLower() == requiredOutputType2.ToLower())
                            .Select(of => of.Id)
                            .SelectMany(of => context.ModelOutputFiles
                                .Where(mof => mof.OutputId == of)
                                .Select(mof => mof.ModelId)).Distinct();
                        modelIdsReqOutputMatch = queryOutputFileIds.ToArray();
                    }
                }

                List<string> modelIdsReqSourceFormat = new List<string>();
                // Each format is followed from uploaded file, to the conversion log that took it
                // as input, to the model that log produced. Only uploads whose format was checked
                // and equals the given value count.
                if (requiredSourceFormats != null)
                {
                    foreach (var sourceFormat in requiredSourceFormats)
                    {
                        var query =
                            from uf in context.UploadedFiles.Where(uf => uf.CadFormatChecked && uf.CadFormat == sourceFormat).Select(uf => uf.Id)
                            from cl in context.ConversionLogs.Where(cl => cl.InputFileId == uf).Select(cl => cl.OutputFileId)
                            from m in context.ModelFiles.Where(m => m.Id == cl).Select(m => m.Id)
                            select m;

                        modelIdsReqSourceFormat.AddRange(query);
                    }

                    // Several formats can lead to the same model, so the merged list is
                    // deduplicated before it feeds the main filter.
                    modelIdsReqSourceFormat = modelIdsReqSourceFormat.Distinct().ToList();
                }

                DateTime s1 = DateTime.Now;
                logs.AppendLine(string.Format("[Pre-search]: {0}", s1.Subtract(s0)));

                //base query without order for all models in folder

                DateTime s2 = DateTime.Now;

                // sqlgen: All the model files, with folder information!
                var modelInFolderBaseQuery = from m in context.ModelFiles
                                             from fc in context.FolderContents.Where(fc => fc.ContentId == m.Id).DefaultIfEmpty()
                                             from f in context.Folders.Where(f => f.Id == fc.FolderId).DefaultIfEmpty()
                                             select new
                                             {
                                                 m = m,
                                                 f = f
                                             };

                // The left joins keep models with no folder, where f is null, and give one pair
                // per folder a model sits in. Distinct drops only exact duplicate model-folder
                // pairs, so a model in two folders still gives two rows and is counted twice.
                modelInFolderBaseQuery = modelInFolderBaseQuery.Distinct();

                DateTime s3 = DateTime.Now;
                logs.AppendLine(string.Format("[ModelsInFolder]: {0}", s3.Subtract(s2)));

                //apply filter

                DateTime s4 = DateTime.Now;

                if (!string.IsNullOrWhiteSpace(requiredOutputType2))
                {
                    // Contains on the in-memory id array becomes a membership test inside the
                    // database query, so filtering happens before rows are fetched.
                    modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => modelIdsReqOutputMatch.Contains(a.m.Id));
                }
                if (!string.IsNullOrWhiteSpace(restrictToFolderId2))
                {
                    // The string form of Guid.Empty selects models whose left join found no
                    // folder; any other id keeps only the models in that folder.
                    if (restrictToFolderId2 == Guid.Empty.ToString())
                    {
                        // Include orphan models only
                        modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => a.f == null);
                    }
                    else
                    {
                        // Include foldered models only
                        modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => a.f != null && a.f.Id == restrictToFolderId2);
                    }
                }
                if (hideCommonFolderModels)
                {
                    // Requiring a folder here also drops orphaned models, not only those in the
                    // common folder.
                    string commonFolderId = FolderHelper.GetCommonFolderId(context);
                    modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => a.f != null && a.f.Id != commonFolderId);
                }

                // The source-format filter applies whenever formats are given, so formats that
                // match no model return nothing.
                if (requiredSourceFormats != null && requiredSourceFormats.Length > 0)
                {
                    modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => modelIdsReqSourceFormat.Contains(a.m.Id));
                }

                if (modeIdsToExcludeByProperty.Count > 0)
                {
                    // Exclusion runs after inclusion filters, so a model that matches the search
                    // or source format is still removed if it carries an excluded property.
                    modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => !modeIdsToExcludeByProperty.Contains(a.m.Id));
                }

                if (!string.IsNullOrWhiteSpace(search2))
                {
                    search2 = search2.ToLower();
                    // A row matches when the model name or the folder name contains the term, or
                    // when property search is on and the model id is in the property match set
                    // built above.
                    modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => a.m.Name.ToLower().Contains(search2) || a.f.Name.ToLower().Contains(search2) || (searchProperties2 && modelIdsPropertySearchMatch.Contains(a.m.Id)));
                }

                if (filter != null)
                {
                    // Only the Name and Folder keys are read. Each value goes through ToString and
                    // is matched as a substring, ignoring case; any other key is ignored.
                    if (filter.ContainsKey("Name"))
                    {
                        var v = filter["Name"].ToString();
                        modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => a.m.Name.ToLower().Contains(v.ToLower()));
                    }


                    if (filter.ContainsKey("Folder"))
                    {
                        var v = filter["Folder"].ToString();
                        modelInFolderBaseQuery = modelInFolderBaseQuery.Where(a => a.f.Name.ToLower().Contains(v.ToLower()));
                    }
                }

                DateTime s5 = DateTime.Now;
                logs.AppendLine(string.Format("[ApplySearch]: {0}", s5.Subtract(s4)));

                DateTime s6 = DateTime.Now;

                // The count runs after all filters but before sorting and paging, so it is the
                // total across all pages, not the size of this page.
                allModelCount = modelInFolderBaseQuery.Count();
                logs.AppendLine(string.Format("Model count {0}", allModelCount));

                //sorting
                if (sortOrder.StartsWith("desc"))
                {
                    // Any sortOrder starting with "desc" sorts descending, and everything else
                    // ascending. Names sort by their lowercase form. A sortField not listed here,
                    // including the nested-table columns and Permission, falls to ModifiedDate, so
                    // the page is picked by date and only reordered later in memory.
                    switch (sortField)
                    {
                        case "Id":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderByDescending(a => a.m.Id);
                            break;
                        case "Name":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderByDescending(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderByDescending(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderByDescending(a => a.f.Id);
                            break;
                        case "Folder":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderByDescending(a => a.f.Name.ToLower());
                            break;
                        default:
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                    }
                }
                else
                {
                    // Mirrors the descending cases, with the same fallback to ModifiedDate for
                    // unknown or null fields.
                    switch (sortField)
                    {
                        case "Id":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderBy(a => a.m.Id);
                            break;
                        case "Name":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderBy(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderBy(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderBy(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderBy(a => a.f.Id);
                            break;
                        case "Folder":
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderBy(a => a.f.Name.ToLower());
                            break;
                        default:
                            modelInFolderBaseQuery = modelInFolderBaseQuery.OrderBy(a => a.m.ModifiedDate);
                            break;
                    }
                }

                //pagination
                if (offset != -1)
                {
                    // Example: offset 20 and limit 10 return the 21st to 30th rows of the sorted
                    // result; with both at -1 every matching row is returned.
                    modelInFolderBaseQuery = modelInFolderBaseQuery.Skip(offset);
                }
                if (limit != -1)
                {
                    modelInFolderBaseQuery = modelInFolderBaseQuery.Take(limit);
                }

                DateTime s7 = DateTime.Now;
                logs.AppendLine(string.Format("[SortPaginate]: {0}", s7.Subtract(s6)));

                //process the small subset that fits the pagination

                foreach (var modelInFolder in modelInFolderBaseQuery)
                {
                    Guid ignoreGuid = Guid.Empty;
                    // The query runs here, once. A row whose model id is not a GUID is left out of
                    // the table and subtracted from allModelCount, so the page can hold fewer than
                    // limit rows.
                    if (!Guid.TryParse(modelInFolder.m.Id, out ignoreGuid))
                    {
                        allModelCount -= 1;
                        continue; // skip non-guid models created by bad api
                    }
                    DataRow dr = dt.Rows.Add();

                    dr["Id"] = modelInFolder.m.Id;
                    dr["Name"] = modelInFolder.m.Name;
                    dr["FileSize"] = modelInFolder.m.FileSize.ToString();
                    dr["ModifiedDate"] = modelInFolder.m.ModifiedDate;

                    // Folder starts as "Orphaned", and FolderId stays DBNull unless the join found
                    // a folder. Permission is set to the ReadWriteManage name on every row.
                    dr["Folder"] = "Orphaned";
                    dr["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.ReadWriteManage);

                    if (modelInFolder.f != null)
                    {
                        dr["Folder"] = modelInFolder.f.Name;
                        dr["FolderId"] = modelInFolder.f.Id;
                    }

                    // Marks the new row unchanged, so the table carries no pending added-row state
                    // when it is returned or copied.
                    dr.AcceptChanges();
                }
            }

            // Each TimeSpan totals one section's time across all rows of the page and is logged
            // once at the end.
            TimeSpan totalExperiences = new TimeSpan();
            TimeSpan totalProperties = new TimeSpan();
            TimeSpan totalOutputs = new TimeSpan();
            TimeSpan totalSource = new TimeSpan();
            TimeSpan totalTags = new TimeSpan();
            TimeSpan totalProductStructure = new TimeSpan();
            {
                string dataDir = ConfigurationManager.AppSettings["DataDir"];

                // A second context serves the per-row lookups after the first is disposed; rows
                // are handled in page order, one query set per model.
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        var modelRow = dt.Rows[i];
                        string modelId = modelRow["Id"].ToString();

                        DateTime s0 = DateTime.Now;
                        // The sibling method builds the experience table for one model id; an
                        // empty result leaves the column DBNull.
                        DataTable tblExperienceFiles = this.GetExperienceFilesForModelDataTable(modelId);
                        if (tblExperienceFiles.Rows.Count > 0)
                        {
                            modelRow["ArrayOfExperience"] = tblExperienceFiles;
                        }
                        totalExperiences = totalExperiences.Add(DateTime.Now.Subtract(s0));

                        //recommended renderer settings
                        s0 = DateTime.Now;
                        var mergedRecommendations = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(context, modelId, true);
                        // The merged recommendations come with an Id column, which is removed
                        // before nesting, so the listed properties carry no id.
                        mergedRecommendations.Columns.Remove("Id");
                        if (mergedRecommendations.Rows.Count > 0)
                        {
                            modelRow["ArrayOfRendererRecommendation"] = mergedRecommendations;
                        }
                        totalProperties = totalProperties.Add(DateTime.Now.Subtract(s0));


                        if (getOutputs)
                        {
                            s0 = DateTime.Now;
                            DataTable tblOutputFile = this.GetModelOutputDataTable(modelId, userId);
                            if (tblOutputFile.Rows.Count > 0)
                            {
                                modelRow["ArrayOfOutput"] = tblOutputFile;
                            }
                            modelRow.AcceptChanges();

                            // ShowWebViewer is set when any output row's Type is exactly "GLTF" or
                            // "GLB"; otherwise it stays DBNull rather than false.
                            if (tblOutputFile.Rows.Cast<DataRow>().Where(a => (a["Type"] as string) == "GLTF" || (a["Type"] as string) == "GLB").Any())
                            {
                                modelRow["ShowWebViewer"] = true;
                            }

                            totalOutputs = totalOutputs.Add(DateTime.Now.Subtract(s0));
                        }

                        if (getDocuments)
                        {
                            // ArrayOfAssociatedNonProcFile
                            DataTable tblAssociatedNonProcFiles = this.GetModelAssociatedNonProcDataTable(modelId, userId);
                            if (tblAssociatedNonProcFiles.Rows.Count > 0)
                            {
                                // The table is renamed only when it has rows, since only then is
                                // it stored in the row.
                                tblAssociatedNonProcFiles.TableName = "AssociatedNonProcFile";
                                modelRow["ArrayOfAssociatedNonProcFile"] = tblAssociatedNonProcFiles;
                            }
                            modelRow.AcceptChanges();
                        }

                        if (showSourceInfo)
                        {
                            s0 = DateTime.Now;

                            // Source info comes from the first conversion log whose output is this
                            // model, joined to the upload it took as input. No ordering is
                            // applied, so with several logs the database decides which one comes
                            // first. The columns stay DBNull when no log or upload is found.
                            var query =
                                from cl in context.ConversionLogs.Where(cl => cl.OutputFileId == modelId)
                                from uf in context.UploadedFiles.Where(uf => uf.Id == cl.InputFileId)
                                select uf;
                            var firstItem = query.FirstOrDefault();

                            if (firstItem != null)
                            {
                                modelRow["SourceCadFormat"] = firstItem.CadFormat;
                                modelRow["SourceFileName"] = firstItem.FileName;
                                modelRow["SourceFileId"] = firstItem.Id;
                            }


                            // LastSubmit comes from a separate query on the same logs and stays
                            // DBNull when no log exists or its submit time is null.
                            DateTime? submitDateTIme = context.ConversionLogs.Where(cl => cl.OutputFileId == modelId).Select(cl => cl.TpmSubmitDateTime).FirstOrDefault();
                            if (submitDateTIme != null)
                            {
                                modelRow["LastSubmit"] = submitDateTIme.Value;
                            }


                            totalSource = totalSource.Add(DateTime.Now.Subtract(s0));
                        }

                        if (getOutputs)
                        {
                            //zip file url
                            s0 = DateTime.Now;
                            // The remote-rendering SAS URL is read only when outputs were
                            // requested, though the column always exists; its time counts toward
                            // the output total.
                            modelRow["ArrBlobSasUrl"] = context.RemoteRenderableModels.Where(a => a.ModelId == modelId).Select(a => a.SasUrl).FirstOrDefault();
                            totalOutputs = totalOutputs.Add(DateTime.Now.Subtract(s0));
                        }

                        if (enableTag)
                        {
                            s0 = DateTime.Now;
                            // Tags are loaded through TagHelper by model id alone, without this
                            // method's context.
                            DataTable tblTags = TagHelper.GetTagsForModel(modelId);
                            if (tblTags.Rows.Count > 0)
                            {
                                modelRow["ArrayOfTag"] = tblTags;
                            }

                            totalTags = totalTags.Add(DateTime.Now.Subtract(s0));
                        }

                        //CreateCommandFile
                        if (!string.IsNullOrWhiteSpace(dataDir))
                        {
                            // CreateCommandFile is true only when DataDir is set and
                            // DataDir/VRData/<model guid> holds at least one .glb file. The parsed
                            // GUID is formatted again, so the folder name takes the lowercase
                            // hyphenated form whatever the case of the stored id.
                            s0 = DateTime.Now;

                            Guid vrDataPath;
                            if (Guid.TryParse(modelId, out vrDataPath))
                            {
                                string modelDir = Path.Combine(dataDir, "VRData", vrDataPath.ToString());
                                string[] files = Directory.Exists(modelDir) ? Directory.GetFiles(modelDir, "*.glb") : new string[0];
                                string fullPath = files.FirstOrDefault();
                                if (fullPath != null)
                                {
                                    FileInfo fileInfo = new FileInfo(fullPath);
                                    if (fileInfo.Exists)
                                    {
                                        modelRow["CreateCommandFile"] = true;
                                    }
                                }

                                totalProductStructure = totalProductStructure.Add(DateTime.Now.Subtract(s0));
                            }
                        }
                    }
                }

                // A sortField that is not one of the database-sorted names, but is a column of the
                // table, is handled in memory. Of those, only the three nested-table columns and
                // Permission are re-sorted, and this reorders just the rows already on the page.
                if (sortField != "Id" && sortField != "Name" && sortField != "FileSize" && sortField != "ModifiedDate" && sortField != "FolderId" && sortField != "Folder" &&
                    !string.IsNullOrWhiteSpace(sortField) && dt.Columns.Contains(sortField))
                {
                    if (sortField == "ArrayOfExperience" || sortField == "ArrayOfRendererRecommendation" || sortField == "ArrayOfOutput" || sortField == "Permission")
                    {
                        DataView view = dt.DefaultView;
                        // Example: sortField "Permission" with sortOrder "descending" gives the
                        // view sort "Permission desc". ToTable copies the rows in that order into
                        // a new table that replaces dt.
                        view.Sort = string.Format("{0} {1}", sortField, sortOrder.StartsWith("desc") ? "desc" : "asc");
                        dt = view.ToTable();
                    }
                }

                // Section totals are appended after the per-stage lines, so one log entry shows
                // both the query phases and the per-row lookups.
                logs.AppendLine(string.Format("[Experiences]: {0}", totalExperiences));
                logs.AppendLine(string.Format("[Properties]: {0}", totalProperties));
                logs.AppendLine(string.Format("[Outputs]: {0}", totalOutputs));
                logs.AppendLine(string.Format("[Source]: {0}", totalSource));
                logs.AppendLine(string.Format("[Tags]: {0}", totalTags));
                logs.AppendLine(string.Format("[ProductStructure]: {0}", totalProductStructure));
            }

            if (debugAppLogging)
            {
                // The whole timing text is stored as one usage-log entry for this user under
                // "ModelList" and "Timing".
                UsageLogHelper.AddUsageLogEntry("ModelList", "Timing", true, 0, userId, logs.ToString());
            }

            return dt;
        }
    }
}
