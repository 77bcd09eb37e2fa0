/*
 * Builds a DataTable describing one model file, looked up by id, for a given user. A query
 * left-joins the model to any folder holding it and fills the basic columns and the user's folder
 * permission. A second pass over the resulting rows attaches nested tables (experiences, renderer
 * recommendations, outputs, associated non-proc files and, if enabled, tags), plus the source
 * upload details and a remote SAS url. The source-info and tag columns are added only under the
 * same conditions that later write to them. Lookups done directly in this method share one
 * ApplicationDbContext, which stays open until the table is returned.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        public DataTable GetSingleVrDataFileListDataTable(string userId, string id, bool showSourceInfo)
        {
            var enableTags = false;
            // If EnableTags is missing or doesn't parse as a bool, TryParse leaves enableTags
            // false, so the tag column and the tag lookup are both skipped.
            bool.TryParse(ConfigurationManager.AppSettings["EnableTags"], out enableTags);

            var dataTable = new DataTable("ArrayOfCADFile");
            dataTable.Columns.Add("Id", typeof(string));
            dataTable.Columns.Add("Name", typeof(string));
            dataTable.Columns.Add("Image", typeof(string));
            dataTable.Columns.Add("FileSize", typeof(string));
            dataTable.Columns.Add("ModifiedDate", typeof(DateTime));
            dataTable.Columns.Add("Folder", typeof(string));
            dataTable.Columns.Add("FolderId", typeof(string));
            dataTable.Columns.Add("Permission", typeof(string));
            // The nested-table columns stay DBNull unless the matching lookup returns at least one
            // row.
            dataTable.Columns.Add("ArrayOfExperience", typeof(DataTable));
            dataTable.Columns.Add("ArrayOfOutput", typeof(DataTable));
            dataTable.Columns.Add("ArrayOfAssociatedNonProcFile", typeof(DataTable));
            dataTable.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));
            dataTable.Columns.Add("Version", typeof(int));
            dataTable.Columns.Add("Placeholder", typeof(string));
            dataTable.Columns.Add("ArrBlobSasUrl", typeof(string));
            // The second pass writes these four columns only when showSourceInfo is true. Without
            // that check, indexing a column that was never added would throw.
            if (showSourceInfo)
            {
                dataTable.Columns.Add("SourceCadFormat", typeof(string));
                dataTable.Columns.Add("SourceFileName", typeof(string));
                dataTable.Columns.Add("SourceFileId", typeof(string));
                dataTable.Columns.Add("LastSubmit", typeof(DateTime));
            }

            if (enableTags)
            {
                dataTable.Columns.Add("ArrayOfTag", typeof(DataTable));
            }

            using (var context = new ApplicationDbContext())
            {
                // DefaultIfEmpty makes both joins left joins, so a model with no FolderContents
                // entry still yields a row with f null. A model held in two folders yields two
                // rows, one per folder. An unknown id yields no rows, and an empty table is
                // returned.
                var query = from m in context.ModelFiles
                            from fc in context.FolderContents.Where(fc => fc.ContentId == m.Id).DefaultIfEmpty()
                            from f in context.Folders.Where(f => f.Id == fc.FolderId).DefaultIfEmpty()
                            where m.Id == id
                            select new { m, f };

                foreach (var item in query.Distinct())
                {
                    var row = dataTable.Rows.Add();
                    row["Id"] = item.m.Id;
                    row["Name"] = item.m.Name;
                    row["FileSize"] = item.m.FileSize.ToString();
                    row["ModifiedDate"] = item.m.ModifiedDate;
                    // These defaults stand for an orphaned model: Folder is "Orphaned", Permission
                    // is the name of None, and FolderId stays DBNull. The code below overwrites
                    // them when a folder was joined.
                    row["Folder"] = "Orphaned";
                    row["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel),
                        FolderHelper.FolderPermissionLevel.None);
                    if (item.f != null)
                    {
                        row["Folder"] = item.f.Name;
                        row["FolderId"] = item.f.Id;
                        // The permission is resolved separately for each folder row, so a model
                        // held in several folders can show a different permission on each row.
                        var folderPermissionLevel = FolderHelper.GetFolderUserPermission(
                            context,
                            item.f.Id,
                            userId,
                            false);
                        row["Permission"] = Enum.GetName(
                            typeof(FolderHelper.FolderPermissionLevel),
                            folderPermissionLevel);
                    }

                    row.AcceptChanges();
                }

                // This pass runs once per row. For a model in several folders, it repeats every
                // lookup below with the same modelId and attaches separate nested tables to each
                // row.
                for (var r = 0; r < dataTable.Rows.Count; r++)
                {
                    var dataRow = dataTable.Rows[r];
                    var modelId = dataRow["Id"].ToString();

                    var experienceFiles = GetExperienceFilesForModelDataTable(modelId);
                    if (experienceFiles.Rows.Count > 0)
                    {
                        dataRow["ArrayOfExperience"] = experienceFiles;
                    }

                    var recommendedRenderer = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(context, modelId, true);
                    // The Id column is stripped from the recommendations before nesting.
                    // Columns.Remove throws if the returned table has no Id column.
                    recommendedRenderer.Columns.Remove("Id");
                    if (recommendedRenderer.Rows.Count > 0)
                    {
                        dataRow["ArrayOfRendererRecommendation"] = recommendedRenderer;
                    }

                    var associatedConverterOutputs = GetModelOutputDataTable(modelId, userId);
                    if (associatedConverterOutputs.Rows.Count > 0)
                    {
                        dataRow["ArrayOfOutput"] = associatedConverterOutputs;
                    }

                    var associatedNonProcFiles = GetModelAssociatedNonProcDataTable(modelId, userId);
                    if (associatedNonProcFiles.Rows.Count > 0)
                    {
                        // The nested table is renamed so that it carries the singular element
                        // name.
                        associatedNonProcFiles.TableName = "AssociatedNonProcFile";
                        dataRow["ArrayOfAssociatedNonProcFile"] = associatedNonProcFiles;
                    }

                    // The writes below (source info, SAS url, tags) come after AcceptChanges, so
                    // the row ends up in the Modified state.
                    dataRow.AcceptChanges();

                    if (showSourceInfo)
                    {
                        // This stays an unexecuted query and is folded into the join below, so a
                        // single database call finds the upload behind this model's conversion.
                        var uploadedFileIds = from cl in context.ConversionLogs
                                              where cl.OutputFileId == modelId
                                              select (cl.InputFileId);

                        // With no ordering, this code does not fix which upload is chosen when
                        // several conversion logs exist.
                        var uploadedFile = (from cl_ifId in uploadedFileIds
                                            from uf in context.UploadedFiles
                                            where uf.Id == cl_ifId
                                            select uf).FirstOrDefault();

                        if (uploadedFile != null)
                        {
                            dataRow["SourceCadFormat"] = uploadedFile.CadFormat;
                            dataRow["SourceFileName"] = uploadedFile.FileName;
                            dataRow["SourceFileId"] = uploadedFile.Id;
                        }
                        var submitDateTime = (from cl in context.ConversionLogs
                                              where cl.OutputFileId == modelId
                                              select (cl.TpmSubmitDateTime)).FirstOrDefault();
                        // The value is null when no conversion log exists or when the log has no
                        // submit time. In both cases LastSubmit stays DBNull.
                        if (submitDateTime != null)
                        {
                            dataRow["LastSubmit"] = submitDateTime.Value;
                        }
                    }


                    // Takes the SAS url of a remote-renderable record for this model, or null if
                    // there is none.
                    var blob = (from a in context.RemoteRenderableModels
                                where a.ModelId == modelId
                                select a.SasUrl).FirstOrDefault();
                    dataRow["ArrBlobSasUrl"] = blob;

                    if (enableTags)
                    {
                        var tags = TagHelper.GetTagsForModel(modelId);
                        if (tags.Rows.Count > 0)
                        {
                            dataRow["ArrayOfTag"] = tags;
                        }
                    }
                }

                return dataTable;
            }
        }
    }
}
