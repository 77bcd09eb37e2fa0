/*
 * Computes a checksum string over the model files a user can read, so that a change in that list,
 * or optionally in each model's experiences, changes the result. Folder ids are gathered from
 * three folder trees, then folder contents are joined to model files and filtered by output type
 * and by folder, newest first. Each row is written into an in-memory table, experience rows are
 * nested into it if asked for, and the table is passed to WebApiHelper.DataTableToSha1String.
 */
using System;
using System.Linq;
using System.Data;
using System.IO.Compression;
using System.Web.Hosting;
using System.Web.Http;
using System.Net.Http;
using System.Net.Http.Headers;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using System.Web.Http.Results;
namespace DraroTra.Logic
{
    public partial class VRData
    {
        public string GetVrDataFileListChecksum(string userId, string requiredOutputType, string restrictToFolderId, bool includeExperience)
        {
            // The columns and their order here make up the content handed to the checksum call, so
            // changing them changes every checksum.
            var jsonTable = new DataTable("ArrayOfCADFile");
            jsonTable.Columns.Add("Id", typeof(string));
            jsonTable.Columns.Add("ModifiedDate", typeof(DateTime));
            jsonTable.Columns.Add("FolderId", typeof(string));
            jsonTable.Columns.Add("ArrayOfExperience", typeof(DataTable));

            requiredOutputType = requiredOutputType?.ToLower();

            using (var context = new ApplicationDbContext())
            {
                var modelIdsReqOutputMatch = new string[] { };
                if (!string.IsNullOrWhiteSpace(requiredOutputType))
                {
                    // The comparison is case-insensitive, and the input is already lowercased:
                    // "any" takes every model that has at least one output file, whatever its
                    // type.
                    if (String.Compare(requiredOutputType, "any", true) == 0)
                    {
                        modelIdsReqOutputMatch = context.ModelOutputFiles.Select(mof => mof.ModelId).Distinct().ToArray();
                    }
                    else if (String.Compare(requiredOutputType, "fbx", true) == 0 || String.Compare(requiredOutputType, "vred", true) == 0)
                    {
                        // For "fbx" or "vred" a type only needs to contain the text, so "fbx" also
                        // matches a lowercased type such as "fbx_binary"; every other value must
                        // match the whole type.
                        modelIdsReqOutputMatch = (from of in context.OutputFiles.Where(of => of.Type.ToLower().Contains(requiredOutputType.ToLower()))
                                                  from mof in context.ModelOutputFiles.Where(mof => mof.OutputId == of.Id)
                                                  select mof.ModelId).Distinct().ToArray();
                    }
                    else
                    {
                        modelIdsReqOutputMatch = (from of in context.OutputFiles.Where(of => of.Type.ToLower() == requiredOutputType.ToLower())
                                                  from mof in context.ModelOutputFiles.Where(mof => mof.OutputId == of.Id)
                                                  select mof.ModelId).Distinct().ToArray();
                    }
                }

                //get the folder Ids that this user has access (read or write) to
                DataTable jsonFolderTable = new DataTable("ArrayOfFolder");
                jsonFolderTable.Columns.Add("Id");
                jsonFolderTable.Columns.Add("Name");
                jsonFolderTable.Columns.Add("Description");
                jsonFolderTable.Columns.Add("ParentId");
                jsonFolderTable.Columns.Add("Type");

                //common
                jsonFolderTable.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));

                //MyFiles
                jsonFolderTable.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(context, userId));

                //Projects
                jsonFolderTable.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));

                // The three merged tables have no primary key, so an id may appear more than once;
                // Contains in the query below is unaffected by repeats.
                var folderIds = jsonFolderTable.Rows.Cast<DataRow>().Select(a => a["Id"] as string).ToArray();


                // Folders are joined to their contents and then to model files; Distinct works on
                // (model, folder) pairs, so a model held in two readable folders gives two rows.
                var res = context.Folders.Where(f => folderIds.Contains(f.Id)).SelectMany(f => context.FolderContents.Where(fc => fc.FolderId == f.Id),(f,fc) => new {f = f, fc = fc})
                                         .SelectMany(r => context.ModelFiles.Where(m => m.Id == r.fc.ContentId),(r,m) => new {m = m, f = r.f})
                                         .Distinct()
                                         .Where(r => r.f != null);

                if (!string.IsNullOrWhiteSpace(requiredOutputType))
                {
                    // This filter only applies when a type was given; with no type, the empty id
                    // array is never used.
                    res = res.Where(a => modelIdsReqOutputMatch.Contains(a.m.Id));
                }

                if (!string.IsNullOrWhiteSpace(restrictToFolderId))
                {
                    if (restrictToFolderId == (new Guid()).ToString())
                        res = res.Where(a => a.f == null);
                    else
                        res = res.Where(a => a.f != null && a.f.Id == restrictToFolderId);
                }

                // The rows are added in this order, newest model first, so the same set in a
                // different order would give a different table.
                res = res.OrderByDescending(a => a.m.ModifiedDate);

                ///////////////Add models in one table and experience in another - needs checksum on combination
                foreach (var model in res)
                {
                    Guid g;
                    // Models whose Id does not parse as a Guid are left out of the table and the
                    // checksum.
                    if (Guid.TryParse(model.m.Id, out g))
                    {
                        var dr = jsonTable.Rows.Add();
                        dr["Id"] = model.m.Id;
                        dr["FolderId"] = model.f.Id;
                        dr["ModifiedDate"] = model.m.ModifiedDate;
                        dr.AcceptChanges();
                    }
                }

                if (includeExperience)
                {
                    // This runs only after all model rows exist, so each row is visited once to
                    // attach its experiences.
                    for (int i = 0; i < jsonTable.Rows.Count; i++)
                    {
                        var drv = jsonTable.Rows[i];
                        //Add experiences
                        var modelId = drv["Id"].ToString();
                        DataTable jsonTable1 = new DataTable("Experience");
                        jsonTable1.Columns.Add("Id", typeof(string));
                        jsonTable1.Columns.Add("ModifiedDate", typeof(DateTime));
                        try
                        {
                            // OrderByDescending on a bool puts "ProductionLayout" experiences
                            // first, then sorts by newest ModifiedDate within each group.
                            var expFiles = context.ModelExperiences.Where(me => me.ModelId == modelId).SelectMany(me => context.ExperienceFiles.Where(e => e.Id == me.ExperienceId), (me, e) => e)
                                .OrderByDescending(a => (a.Type == "ProductionLayout"))
                                .ThenByDescending(a => a.ModifiedDate);

                            foreach (var expFile in expFiles)
                            {
                                var dr = jsonTable1.Rows.Add();
                                dr["Id"] = expFile.Id;
                                dr["ModifiedDate"] = expFile.ModifiedDate;
                            }

                            // A model with no experiences keeps a null ArrayOfExperience cell
                            // instead of an empty table.
                            if (jsonTable1.Rows.Count > 0)
                                drv["ArrayOfExperience"] = jsonTable1;
                        }
                        catch { }
                    }
                }
            }
            // The string is computed after the context is disposed, from the in-memory table
            // alone, so no database call is needed for it.
            return WebApiHelper.DataTableToSha1String(jsonTable);
        }
    }
}
