/*
 * Builds one page of the models a user can read as a DataTable whose column names and types the
 * client depends on. A first database context gathers model id sets for property search, property
 * exclusion, required output type and source format. It merges the folder trees the user can read,
 * joins their folder contents to model files, narrows that deferred query by each filter, then
 * counts, sorts, pages and copies the basic fields into rows. A second context fills each row
 * through helper calls: permission, experiences, properties, outputs, documents, source info, SAS
 * url, tags and a glb flag. Phase timings go into a text log that is stored as a usage entry only
 * when debug logging is configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraroTra.Logic
{
    /// <summary>
    /// This class depends on the client being in agreement as to parameter and return value types, 
    /// so any change here must match client.
    /// </summary>
    public partial class VRData
    {
        /// <summary>
        /// Get a page of the models the user can read, with their folder, permission, experiences and properties,
        /// and optionally their outputs, documents, source information and tags.
        /// </summary>
        /// <returns>One row per model that matches the search, filters and pagination.</returns>
        public System.Data.DataTable GetVrDataFileListDataTable2(string userId, bool showRenderSettings, int offset, int limit, 
            string sortField, string sortOrder, string search, System.Collections.Generic.Dictionary<string, object> filter,
            short maxVersion, bool getOutputs, bool getDocuments, string requiredOutputType, 
            string restrictToFolderId, bool canWriteOnly, bool hideCommonFolderContent, string[] requiredSourceFormats, bool showSourceInfo,
            bool searchProperties, string[] excludeIfProp, ref int allModelCount)
        {
            bool rendererAvailable = false;
            // Each setting is read with TryParse, so a missing or unparsable value leaves its flag
            // false.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["RemoteRendererAvailable"], out rendererAvailable);
            string renderServerUrl = System.Configuration.ConfigurationManager.AppSettings["RemoteRendererServerUrl"];

            bool allowDowloadInput = false;
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["AllowDownloadInputData"], out allowDowloadInput);

            bool enableTags = false;
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableTags"], out enableTags);

            bool doDebug = false;
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["DebugLevelLogging"], out doDebug);

            // Collects the duration of each phase; the text is written out at the end only when
            // DebugLevelLogging parses as true.
            System.Text.StringBuilder timeLog = new System.Text.StringBuilder();
            timeLog.AppendLine(string.Format("Pagination offset {0}, limit {1}", offset, limit));
            // build up the dataTable schema
            System.Data.DataTable returnDataTable = new System.Data.DataTable("ArrayOfCADFile");
            // Which columns exist depends on getOutputs, getDocuments, showSourceInfo and the
            // EnableTags setting, so the table's shape can differ between calls and the client
            // must match it.
            returnDataTable.Columns.Add("Id", typeof(string));
            returnDataTable.Columns.Add("Name", typeof(string));
            returnDataTable.Columns.Add("Image", typeof(string));
            returnDataTable.Columns.Add("FileSize", typeof(string));
            returnDataTable.Columns.Add("ModifiedDate", typeof(DateTime));
            returnDataTable.Columns.Add("Folder", typeof(string));
            returnDataTable.Columns.Add("FolderId", typeof(string));
            returnDataTable.Columns.Add("Permission", typeof(string));
            // The DataTable-typed columns hold one child table per model and stay DBNull when the
            // helper that fills them returns no rows.
            returnDataTable.Columns.Add("ArrayOfExperience", typeof(System.Data.DataTable));
            if (getOutputs)
            {
                returnDataTable.Columns.Add("ArrayOfOutput", typeof(System.Data.DataTable));
            }
            if (getDocuments)
            {
                returnDataTable.Columns.Add("ArrayOfAssociatedNonProcFile", typeof(System.Data.DataTable));
            }
            returnDataTable.Columns.Add("ArrayOfRendererRecommendation", typeof(System.Data.DataTable));
            returnDataTable.Columns.Add("Version", typeof(int));
            returnDataTable.Columns.Add("Placeholder", typeof(string));
            if (getOutputs)
            {
                returnDataTable.Columns.Add("ArrBlobSasUrl", typeof(string));
            }
            if (showSourceInfo)
            {
                returnDataTable.Columns.Add("SourceCadFormat", typeof(string));
                returnDataTable.Columns.Add("SourceFileName", typeof(string));
                returnDataTable.Columns.Add("SourceFileId", typeof(string));
                returnDataTable.Columns.Add("LastSubmit", typeof(DateTime));
            }
            if (enableTags)
            {
                returnDataTable.Columns.Add("ArrayOfTag", typeof(System.Data.DataTable));
            }
            // These two flags are only ever set to true below; rows where they are not set keep
            // DBNull rather than false.
            returnDataTable.Columns.Add("CreateCommandFile", typeof(bool));
            returnDataTable.Columns.Add("ShowWebViewer", typeof(bool));

            // bring search term to lower case before passing it in
            search = search != null ? search.ToLower() : null;
            // Lowercased once here because the queries below compare these values against
            // lowercased database fields with Contains or ==.
            requiredOutputType = requiredOutputType != null ? requiredOutputType.ToLower() : null;
            // This first context serves only to build the filtered query and copy basic fields; it
            // is disposed before the per-row enrichment opens its own context.
            using (var context = new EFContext.Application.ApplicationDbContext())
            {
                var preSearchStart = DateTime.Now;
                //Get the list of used model ids for property matches for search
                var modelIdsPropertySearchMatch = new string[] { };
                // Runs only when searchProperties is set and the search is not blank. It collects
                // the ids of models having a renderer recommendation whose lowercased Name or
                // Value contains the search text; for example, search "steel" matches a Value of
                // "Stainless Steel".
                if (searchProperties && !string.IsNullOrWhiteSpace(search))
                {
                    modelIdsPropertySearchMatch = (from eligibleRendRecId in context.RendererRecommendations.Where(rr => rr.Name.ToLower().Contains(search) || rr.Value.ToLower().Contains(search)).Select(rr => rr.Id)
                                                   from existMrr_ModId in context.ModelRendererRecommendations.Where(mrr => mrr.RendererRecommendationId == eligibleRendRecId).Select(mrr => mrr.ModelId)
                                                   select existMrr_ModId).Distinct().ToArray();
                }
                // Each name in excludeIfProp is matched exactly and without regard to case against
                // recommendation names, and the ids of models carrying such a recommendation are
                // gathered. Distinct runs after the loop because one model can carry several of
                // the names.
                List<string> modeIdsToExcludeByProperty = new List<string>();
                if (excludeIfProp != null && excludeIfProp.Length > 0)
                {
                    foreach (var prop in excludeIfProp)
                    {
                        // This query is deferred; AddRange below runs it within the same loop
                        // pass.
                        var eligibleRendRecId = context.RendererRecommendations.Where(rr => rr.Name.ToLower() == prop.ToLower()).Select(rr => rr.Id);
                        modeIdsToExcludeByProperty.AddRange(from eligibleRendRecId1 in eligibleRendRecId
                                                            from existMrr_ModId in context.ModelRendererRecommendations.Where(mrr => mrr.RendererRecommendationId == eligibleRendRecId1).Select(mrr => mrr.ModelId)
                                                            select existMrr_ModId);
                    }
                    modeIdsToExcludeByProperty = modeIdsToExcludeByProperty.Distinct().ToList();
                }

                // "any" keeps models with at least one output file. "fbx" and "vred" match any
                // output type whose lowercase form contains that word. Any other value must equal
                // the output type exactly, ignoring case.
                var modelIdsReqOutputMatch = new string[] { };
                if (!string.IsNullOrWhiteSpace(requiredOutputType))
                {
                    if (string.Compare(requiredOutputType, "any", true) == 0)
                    {
                        modelIdsReqOutputMatch = context.ModelOutputFiles.Select(mof => mof.ModelId).Distinct().ToArray();
                    }
                    else if (string.Compare(requiredOutputType, "fbx", true) == 0 || string.Compare(requiredOutputType, "vred", true) == 0)
                    {
                        modelIdsReqOutputMatch = (from existOutput in context.OutputFiles.Where(of => of.Type.ToLower().Contains(requiredOutputType.ToLower())).Select(of => of.Id)
                                                  from existMof in context.ModelOutputFiles.Where(mof => mof.OutputId == existOutput).Select(mof => mof.ModelId)
                                                  select existMof).Distinct().ToArray();
                    }
                    else
                    {
                        modelIdsReqOutputMatch = (from existOutput in context.OutputFiles.Where(of => of.Type.ToLower() == requiredOutputType.ToLower()).Select(of => of.Id)
                                                  from existMof in context.ModelOutputFiles.Where(mof => mof.OutputId == existOutput).Select(mof => mof.ModelId)
                                                  select existMof).Distinct().ToArray();
                    }
                }
                // Follows each uploaded file whose format is checked and equals the requested
                // format through its conversion logs to the output id. The ModelFiles join keeps
                // only ids that exist as models, and duplicates are harmless because the list is
                // only used with Contains.
                var modelIdsReqSourceFormat = new List<string>();
                if (requiredSourceFormats != null)
                {
                    foreach (var sourceFormat in requiredSourceFormats)
                    {
                        var modelIdsReqSourceFormat2 = (from existOutput in context.UploadedFiles.Where(uf => uf.CadFormatChecked && uf.CadFormat == sourceFormat).Select(uf => uf.Id)
                                                        from existMof in context.ConversionLogs.Where(cl => cl.InputFileId == existOutput).Select(cl => cl.OutputFileId)
                                                        from m in context.ModelFiles.Where(m => m.Id == existMof)
                                                        select m.Id);
                        modelIdsReqSourceFormat.AddRange(modelIdsReqSourceFormat2);
                    }
                }

                // Pre-search time covers the property, exclusion, output-type and source-format
                // lookups.
                timeLog.AppendLine(string.Format("[Pre-search]: {0}", DateTime.Now.Subtract(preSearchStart)));
                var startForReadPermissionModels = DateTime.Now;

                //Find folders the user has read permission to and join their contents
                System.Data.DataTable dtFolderTable = new System.Data.DataTable("ArrayOfFolder");
                // The columns match those of the helper tables, so each Merge below appends their
                // rows to this list.
                dtFolderTable.Columns.Add("Id");
                dtFolderTable.Columns.Add("Name");
                dtFolderTable.Columns.Add("Description");
                dtFolderTable.Columns.Add("ParentId");
                dtFolderTable.Columns.Add("Type");
                // Common folders are added unless hidden, and canWriteOnly asks the helpers for
                // ReadWrite instead of Read for both common and project folders. The user's own
                // folder tree is merged in every case, with no permission level passed.
                if (!hideCommonFolderContent)
                {
                    if (canWriteOnly)
                    {
                        dtFolderTable.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.ReadWrite));
                    }
                    else
                    {
                        dtFolderTable.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));
                    }
                }
                dtFolderTable.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(context, userId));
                if (canWriteOnly)
                {
                    dtFolderTable.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.ReadWrite));
                }
                else
                {
                    dtFolderTable.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));
                }

                // These ids feed the Contains below, which restricts the folder query to folders
                // the helpers returned.
                string[] folderIds = dtFolderTable.Rows.Cast<System.Data.DataRow>().Select(a => a["Id"] as string).ToArray();

                // The join of folder, folder content and model file yields one pair per folder and
                // model. A model linked from two readable folders appears twice with different
                // folders, because Distinct removes only identical pairs.
                var modelsWithReadPermission = from f in context.Folders.Where(f => folderIds.Contains(f.Id))
                                               from fc in context.FolderContents.Where(fc => fc.FolderId == f.Id)
                                               from m in context.ModelFiles
                                               where m.Id == fc.ContentId
                                               select new { m, f };

                modelsWithReadPermission = modelsWithReadPermission.Distinct();
                var startFilters = DateTime.Now;
                timeLog.AppendLine(string.Format("[ModelsWithReadPermission]: {0}", startFilters.Subtract(startForReadPermissionModels)));

                // Each Where only narrows the deferred query; nothing reaches the database until
                // Count and the enumeration further down.
                modelsWithReadPermission = modelsWithReadPermission.Where(r => r.f != null);
                if (!string.IsNullOrWhiteSpace(requiredOutputType))
                {
                    modelsWithReadPermission = modelsWithReadPermission.Where(a => modelIdsReqOutputMatch.Contains(a.m.Id));
                }
                if (!string.IsNullOrWhiteSpace(restrictToFolderId))
                {
                    if (restrictToFolderId == Guid.Empty.ToString())
                    {
                        modelsWithReadPermission = modelsWithReadPermission.Where(a => a.f == null);
                    }
                    else
                    {
                        // A given folder id keeps only pairs whose folder has exactly that id;
                        // contents of its subfolders do not match.
                        modelsWithReadPermission = modelsWithReadPermission.Where(a => (a.f != null && a.f.Id == restrictToFolderId));
                    }
                }
                if (hideCommonFolderContent)
                {
                    // Only pairs whose folder id equals the id returned by the helper are dropped
                    // here.
                    string commonFolderId = FolderHelper.GetCommonFolderId(context);
                    modelsWithReadPermission = modelsWithReadPermission.Where(a => (a.f != null && a.f.Id != commonFolderId));
                }
                if (modeIdsToExcludeByProperty.Count > 0)
                {
                    modelsWithReadPermission = modelsWithReadPermission.Where(a => !modeIdsToExcludeByProperty.Contains(a.m.Id));
                }
                // The source format filter applies whenever formats are given, so a format that
                // matches no models returns nothing.
                if (requiredSourceFormats != null && requiredSourceFormats.Length > 0)
                {
                    modelsWithReadPermission = modelsWithReadPermission.Where(a => modelIdsReqSourceFormat.Contains(a.m.Id));
                }
                if (!string.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    // A row matches when the model name, the folder name or, with
                    // searchProperties, the property match set contains the search. That set is
                    // empty when property search was skipped.
                    modelsWithReadPermission = modelsWithReadPermission.Where(a => a.m.Name.ToLower().Contains(search) || a.f.Name.ToLower().Contains(search) || (searchProperties && modelIdsPropertySearchMatch.Contains(a.m.Id)));
                }
                if (filter != null)
                {
                    if (filter.ContainsKey("Name"))
                    {
                        // Only the "Name" and "Folder" keys are read; each value is turned to a
                        // string and matched as a case-insensitive substring, and other keys are
                        // ignored.
                        string testStr = filter["Name"].ToString();
                        modelsWithReadPermission = modelsWithReadPermission.Where(a => a.m.Name.ToLower().Contains(testStr.ToLower()));
                    }
                    if (filter.ContainsKey("Folder"))
                    {
                        string testStr = filter["Folder"].ToString();
                        modelsWithReadPermission = modelsWithReadPermission.Where(a => a.f.Name.ToLower().Contains(testStr.ToLower()));
                    }
                }

                var startSort = DateTime.Now;
                timeLog.AppendLine(string.Format("[Apply search]: {0}", startSort.Subtract(startFilters)));

                // Counts all matches after filtering but before paging, and returns that total
                // through the ref parameter so the client can size its pager. The row loop below
                // lowers it for any skipped model.
                allModelCount = modelsWithReadPermission.Count();
                timeLog.AppendLine(string.Format("Model count {0}", allModelCount));

                // A sortOrder starting with "desc" sorts descending and anything else ascending.
                // An unknown sortField falls back to ModifiedDate here, and the table sort at the
                // end may reorder some of those.
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id":
                            modelsWithReadPermission = modelsWithReadPermission.OrderByDescending(a => a.m.Id);
                            break;
                        case "Name":
                            modelsWithReadPermission = modelsWithReadPermission.OrderByDescending(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            modelsWithReadPermission = modelsWithReadPermission.OrderByDescending(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            modelsWithReadPermission = modelsWithReadPermission.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            modelsWithReadPermission = modelsWithReadPermission.OrderByDescending(a => a.f.Id);
                            break;
                        case "Folder":
                            modelsWithReadPermission = modelsWithReadPermission.OrderByDescending(a => a.f.Name.ToLower());
                            break;
                        default:
                            modelsWithReadPermission = modelsWithReadPermission.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                    }
                }
                else
                {
                    switch (sortField)
                    {
                        case "Id":
                            modelsWithReadPermission = modelsWithReadPermission.OrderBy(a => a.m.Id);
                            break;
                        case "Name":
                            modelsWithReadPermission = modelsWithReadPermission.OrderBy(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            modelsWithReadPermission = modelsWithReadPermission.OrderBy(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            modelsWithReadPermission = modelsWithReadPermission.OrderBy(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            modelsWithReadPermission = modelsWithReadPermission.OrderBy(a => a.f.Id);
                            break;
                        case "Folder":
                            modelsWithReadPermission = modelsWithReadPermission.OrderBy(a => a.f.Name.ToLower());
                            break;
                        default:
                            modelsWithReadPermission = modelsWithReadPermission.OrderBy(a => a.m.ModifiedDate);
                            break;
                    }
                }
                // -1 disables either bound. For example, offset 20 and limit 10 return the 21st to
                // 30th matches in the chosen order.
                if (offset != -1)
                {
                    modelsWithReadPermission = modelsWithReadPermission.Skip(offset);
                }
                if (limit != -1)
                {
                    modelsWithReadPermission = modelsWithReadPermission.Take(limit);
                }

                var startMakeData = DateTime.Now;
                timeLog.AppendLine(string.Format("[SortPaginate]: {0}", startMakeData.Subtract(startSort)));

                // Enumerating runs the query. A model id that does not parse as a Guid is skipped
                // and taken off allModelCount, but only for rows on this page.
                foreach (var r in modelsWithReadPermission)
                {
                    var isValidModelId = Guid.TryParse(r.m.Id, out Guid modelId);
                    if (!isValidModelId)
                    {
                        allModelCount--;
                        continue;
                    }

                    System.Data.DataRow dr = returnDataTable.Rows.Add();
                    dr["Id"] = r.m.Id;
                    dr["Name"] = r.m.Name;
                    dr["FileSize"] = r.m.FileSize.ToString();
                    dr["ModifiedDate"] = r.m.ModifiedDate;
                    // "Orphaned" and permission None are defaults; a present folder overwrites the
                    // name and id, and the permission is refined in the second pass.
                    dr["Folder"] = "Orphaned";
                    dr["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.None);
                    if (r.f != null)
                    {
                        dr["Folder"] = r.f.Name;
                        dr["FolderId"] = r.f.Id;
                    }
                    // Marks the new row as unchanged, so it carries no pending-change state.
                    dr.AcceptChanges();
                }
            }
            // DataDir locates model folders for the glb check below; a blank value skips that
            // check for every row.
            var basePath = System.Configuration.ConfigurationManager.AppSettings["DataDir"];

            // Time spent in each enrichment phase is added up over all rows; htmlSpan holds the
            // permission lookups and is logged as [Permissions].
            var htmlSpan = new TimeSpan();
            var experienceSpan = new TimeSpan();
            var propertySpan = new TimeSpan();
            var outputSpan = new TimeSpan();
            var sourceSpan = new TimeSpan();
            var tagSpan = new TimeSpan();
            var pstreeSpan = new TimeSpan();
            // This is best when the number of models is low
            using (var context = new EFContext.Application.ApplicationDbContext())
            {
                // Each row triggers several database queries and helper calls, so this loop's cost
                // grows with the page size set by limit.
                for (int i = 0; i < returnDataTable.Rows.Count; i++)
                {
                    System.Data.DataRow dr = returnDataTable.Rows[i];
                    var modelId = dr["Id"].ToString();
                    DateTime currStamp = DateTime.Now;

                    var folderId = dr["FolderId"].ToString();
                    if (folderId != null)
                    {
                        // The permission level comes from the helper for this folder and user, and
                        // its enum name is stored as text.
                        dr["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.GetFolderUserPermission(context, folderId, userId, false));
                    }

                    htmlSpan = htmlSpan.Add(DateTime.Now.Subtract(currStamp));
                    currStamp = DateTime.Now;

                    // Experiences come from another VRData method and are attached only when at
                    // least one exists.
                    System.Data.DataTable dtExp = GetExperienceFilesForModelDataTable(modelId);
                    if (dtExp.Rows.Count > 0)
                    {
                        dr["ArrayOfExperience"] = dtExp;
                    }

                    experienceSpan = experienceSpan.Add(DateTime.Now.Subtract(currStamp));
                    currStamp = DateTime.Now;

                    //Get the ModelRendererRecommendationsDefault into data table.
                    System.Data.DataTable dtProp = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(context, modelId, true);
                    // The Id column is removed before the properties table is attached, so the
                    // client receives recommendations without their ids.
                    dtProp.Columns.Remove("Id");
                    if (dtProp.Rows.Count > 0)
                    {
                        dr["ArrayOfRendererRecommendation"] = dtProp;
                    }

                    propertySpan = propertySpan.Add(DateTime.Now.Subtract(currStamp));

                    if (getOutputs)
                    {
                        currStamp = DateTime.Now;
                        System.Data.DataTable dtOutput = GetModelOutputDataTable(modelId, userId);
                        if (dtOutput.Rows.Count > 0)
                        {
                            dr["ArrayOfOutput"] = dtOutput;
                        }
                        dr.AcceptChanges();

                        outputSpan = outputSpan.Add(DateTime.Now.Subtract(currStamp));

                        // The web viewer flag is set when any output row has a Type exactly equal
                        // to "GLTF" or "GLB"; this in-memory comparison is case-sensitive.
                        if (dtOutput.Rows.Cast<System.Data.DataRow>().Where(a => a["Type"] as string == "GLTF" || a["Type"] as string == "GLB").Any())
                        {
                            dr["ShowWebViewer"] = true;
                        }
                    }

                    if (getDocuments)
                    {
                        System.Data.DataTable dtDoc = GetModelAssociatedNonProcDataTable(modelId, userId);
                        if (dtDoc.Rows.Count > 0)
                        {
                            // The documents table is renamed before it is attached to the row.
                            dtDoc.TableName = "AssociatedNonProcFile";
                            dr["ArrayOfAssociatedNonProcFile"] = dtDoc;
                        }
                        dr.AcceptChanges();
                    }

                    if (showSourceInfo)
                    {
                        currStamp = DateTime.Now;
                        // The source file is the first uploaded file reached through a conversion
                        // log whose output is this model; with no such file the three source
                        // columns stay DBNull.
                        var inputGuids = context.ConversionLogs.Where(cl => cl.OutputFileId == modelId).Select(cl=>cl.InputFileId);
                        var sourceFile = inputGuids.SelectMany(cl_ifId => context.UploadedFiles.Where(uf=>uf.Id== cl_ifId)).FirstOrDefault();
                        if (sourceFile != null)
                        {
                            dr["SourceCadFormat"] = sourceFile.CadFormat;
                            dr["SourceFileName"] = sourceFile.FileName;
                            dr["SourceFileId"] = sourceFile.Id;
                        }
                        
                        // LastSubmit takes the submit time from the first conversion log for this
                        // model and stays DBNull when that value is null or no log exists.
                        var convSubmit = context.ConversionLogs.Where(cl => cl.OutputFileId == modelId)
                            .Select(cl => cl.TpmSubmitDateTime).FirstOrDefault();
                        if (convSubmit != null)
                        {
                            dr["LastSubmit"] = convSubmit.Value;
                        }

                        sourceSpan = sourceSpan.Add(DateTime.Now.Subtract(currStamp));
                    }

                    if (getOutputs)
                    {
                        currStamp = DateTime.Now;
                        // Stores the SAS url of the first remote-renderable record for the model,
                        // or DBNull when none exists; its time is counted with the outputs.
                        dr["ArrBlobSasUrl"] = context.RemoteRenderableModels.Where(a => a.ModelId == modelId).Select(a => a.SasUrl).FirstOrDefault();
                        outputSpan = outputSpan.Add(DateTime.Now.Subtract(currStamp));
                    }

                    if (enableTags)
                    {
                        currStamp = DateTime.Now;
                        // Tags come from TagHelper and are attached only when the model has at
                        // least one.
                        System.Data.DataTable dtTags = TagHelper.GetTagsForModel(modelId);
                        if (dtTags.Rows.Count > 0)
                        {
                            dr["ArrayOfTag"] = dtTags;
                        }
                        tagSpan = tagSpan.Add(DateTime.Now.Subtract(currStamp));
                    }

                    // Check whether there's a command file that can be created
                    if (!string.IsNullOrWhiteSpace(basePath))
                    {
                        currStamp = DateTime.Now;
                        // The folder checked is DataDir/VRData/<guid>, with the guid in lowercase
                        // hyphenated form. CreateCommandFile becomes true when that folder holds
                        // at least one .glb file.
                        if (Guid.TryParse(modelId, out Guid modelGuid))
                        {
                            // A model with no folder under DataDir leaves the flag false.
                            string modelDir = System.IO.Path.Combine(basePath, "VRData", modelGuid.ToString());
                            string testPath = System.IO.Directory.Exists(modelDir) ? System.IO.Directory.GetFiles(modelDir, "*.glb").FirstOrDefault() : null;
                            var fi = testPath != null ? new System.IO.FileInfo(testPath) : null;
                            if (fi != null && fi.Exists)
                            {
                                dr["CreateCommandFile"] = true;
                            }
                            pstreeSpan = pstreeSpan.Add(DateTime.Now.Subtract(currStamp));
                        }
                    }
                }
                // After enrichment, a sortField naming a column the database could not sort on is
                // applied to the finished table. Only the four columns listed are accepted, and
                // ToTable replaces the returned table with a sorted copy; for example,
                // "Permission" with sortOrder "descending" sorts by "Permission desc".
                if (sortField != "Id" && sortField != "Name" && sortField != "FileSize" && sortField != "ModifiedDate" && sortField != "FolderId" && sortField != "Folder" && !string.IsNullOrWhiteSpace(sortField) && returnDataTable.Columns.Contains(sortField))
                {
                    if (sortField == "ArrayOfExperience" || sortField == "ArrayOfRendererRecommendation" || sortField == "ArrayOfOutput" || sortField == "Permission")
                    {
                        var sortedViewer = returnDataTable.DefaultView;
                        sortedViewer.Sort = string.Format("{0} {1}", sortField, (sortOrder.StartsWith("desc") ? "desc" : "asc"));
                        returnDataTable = sortedViewer.ToTable();
                    }
                }
            }

            // Each accumulated span is appended after the per-row work, following the pre-search,
            // search and paging timings.
            timeLog.AppendLine(string.Format("[Permissions]: {0}", htmlSpan));
            timeLog.AppendLine(string.Format("[Experiences]: {0}", experienceSpan));
            timeLog.AppendLine(string.Format("[Properties]: {0}", propertySpan));
            timeLog.AppendLine(string.Format("[Outputs]: {0}", outputSpan));
            timeLog.AppendLine(string.Format("[Source]: {0}", sourceSpan));
            timeLog.AppendLine(string.Format("[Tags]: {0}", tagSpan));
            timeLog.AppendLine(string.Format("[ProductStructure]: {0}", pstreeSpan));

            // The timing text is stored as a usage log entry only when the DebugLevelLogging
            // setting parses as true.
            if (doDebug)
            {
                Logic.UsageLogHelper.AddUsageLogEntry("ModelList", "Timing", true, 0, userId, timeLog.ToString());
            }

            return returnDataTable;
        }

    }
}
