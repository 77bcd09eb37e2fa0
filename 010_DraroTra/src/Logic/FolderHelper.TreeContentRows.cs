/*
 * Builds a DataTable describing a folder's subtree and, on request, appends rows for the files
 * stored in those folders. The public entry point first gets the folder rows, then optionally adds
 * content counts and content rows. The ParentId column is ensured before content is added because
 * every content row records the folder that holds it. Each row-adding helper reads one folder's
 * non-folder entries, keeps those whose content id matches a record in one typed file table, and
 * appends one row per match tagged with a fixed Type string.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Logic;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        /// <summary>
        /// With only the five required arguments, the table holds just the descendant folder rows,
        /// plus counts if contentCounts is true, because all six content flags default to false.
        /// </summary>
        public static DataTable GetFolderDescendantsTreeDataTable(ApplicationDbContext context, string userId, string folderId, bool includeFolder, bool recursive, bool contentCounts, bool getModels = false, bool getGuides = false, bool getNonProc = false, bool getScanData = false, bool get360Viewer = false, bool getQrImgTargets = false)
        {
            DataTable dt = GetFolderSubFolderDescendantsTable(context, userId, folderId, includeFolder, recursive);
            if (contentCounts)
            {
                AddContentCountsToFolderTree(context, dt);
            }

            // One true flag is enough to enter this block; the same six flags are passed on so
            // that AddContentToFolderTree can choose which kinds to add.
            if (getModels || getGuides || getNonProc || getScanData || get360Viewer || getQrImgTargets)
            {
                // Ensure ParentId column exists
                if (!dt.Columns.Contains("ParentId"))
                {
                    // Added without a type argument, so the column holds strings, and rows already
                    // in the table get DBNull in it.
                    dt.Columns.Add("ParentId");
                }
                AddContentToFolderTree(context, dt, getModels, getGuides, getNonProc, getScanData, get360Viewer, getQrImgTargets);
            }

            return dt;
        }

        /// <summary>
        /// Appends one "Model" row per model file listed in the given folder and returns how many
        /// rows it added.
        /// </summary>
        private static int AddFolderModelsToTreeDataTable(ApplicationDbContext context, System.Data.DataTable dt, string folderId)
        {
            int modelCount = 0;
            var folderContentIds = context.FolderContents
                .Where(a => a.FolderId == folderId && !a.IsFolder)
                .Select(a => a.ContentId);
            // SelectMany acts as a join: a content id with no matching ModelFiles record yields
            // nothing, so guides, scans and other kinds in the same folder are skipped here. The
            // query is deferred and runs against the database when the foreach starts.
            var folderModels = folderContentIds.SelectMany(fcid => context.ModelFiles.Where(a => a.Id == fcid).Select(m => new { Id = m.Id, Name = m.Name }));
            foreach (var model in folderModels)
            {
                // Rows.Add() appends an empty row before its fields are set, so the table must
                // already have Id, Name, Type and ParentId columns, or the indexer throws
                // ArgumentException after the row is already in the table.
                var modelRecord = dt.Rows.Add();
                modelRecord["Id"] = model.Id;
                modelRecord["Name"] = model.Name;
                modelRecord["Type"] = "Model";
                modelRecord["ParentId"] = folderId;
                modelCount++;
            }
            // For example, a folder with three non-folder entries, two of them models, gets two
            // new rows here and returns 2.
            return modelCount;
        }

        /// <summary>
        /// Same pattern as the model helper, but matches against GuideFiles and tags rows "Guide".
        /// </summary>
        private static int AddFolderGuideToTreeDataTable(ApplicationDbContext context, System.Data.DataTable dt, string folderId)
        {
            int guideCount = 0;
            var folderContentIds = context.FolderContents
                .Where(a => a.FolderId == folderId && !a.IsFolder)
                .Select(a => a.ContentId);
            var folderGuides = folderContentIds.SelectMany(fcid => context.GuideFiles.Where(a => a.Id == fcid).Select(g => new { Id = g.Id, Name = g.Name }));
            foreach (var guide in folderGuides)
            {
                var guideRecord = dt.Rows.Add();
                guideRecord["Id"] = guide.Id;
                guideRecord["Name"] = guide.Name;
                guideRecord["Type"] = "Guide";
                guideRecord["ParentId"] = folderId;
                guideCount++;
            }
            return guideCount;
        }

        /// <summary>
        /// Same pattern, matching NonProcFiles and tagging rows "NonProcFile".
        /// </summary>
        private static int AddFolderNonProcFileToTreeDataTable(ApplicationDbContext context, System.Data.DataTable dt, string folderId)
        {
            int nonProcCount = 0;
            var folderContentIds = context.FolderContents
                .Where(a => a.FolderId == folderId && !a.IsFolder)
                .Select(a => a.ContentId);
            var folderNonProcs = folderContentIds.SelectMany(fcid => context.NonProcFiles.Where(a => a.Id == fcid).Select(np => new { Id = np.Id, Name = np.Name }));
            foreach (var nproc in folderNonProcs)
            {
                var nonProcRecord = dt.Rows.Add();
                nonProcRecord["Id"] = nproc.Id;
                nonProcRecord["Name"] = nproc.Name;
                nonProcRecord["Type"] = "NonProcFile";
                nonProcRecord["ParentId"] = folderId;
                nonProcCount++;
            }
            return nonProcCount;
        }

        /// <summary>
        /// Same pattern, matching ScanDataFiles and tagging rows "ScanData".
        /// </summary>
        private static int AddFolderScanDataToTreeDataTable(ApplicationDbContext context, System.Data.DataTable dt, string folderId)
        {
            int scanDataCount = 0;
            var folderContentIds = context.FolderContents
                .Where(a => a.FolderId == folderId && !a.IsFolder)
                .Select(a => a.ContentId);
            var folderScanDatas = folderContentIds.SelectMany(fcid => context.ScanDataFiles.Where(a => a.Id == fcid).Select(s => new { Id = s.Id, Name = s.Name }));
            foreach (var scanData in folderScanDatas)
            {
                var scanDataRecord = dt.Rows.Add();
                scanDataRecord["Id"] = scanData.Id;
                scanDataRecord["Name"] = scanData.Name;
                scanDataRecord["Type"] = "ScanData";
                scanDataRecord["ParentId"] = folderId;
                scanDataCount++;
            }
            return scanDataCount;
        }

        /// <summary>
        /// Same pattern, matching _360ViewerFiles and tagging rows "Viewer360". The returned count
        /// equals the number of rows appended, which is zero when nothing matches.
        /// </summary>
        private static int AddFolder360ViewerToTreeDataTable(ApplicationDbContext context, System.Data.DataTable dt, string folderId)
        {
            int viewer360Count = 0;
            var folderContentIds = context.FolderContents
                .Where(a => a.FolderId == folderId && !a.IsFolder)
                .Select(a => a.ContentId);
            var folder360Viewers = folderContentIds.SelectMany(fcid => context._360ViewerFiles.Where(a => a.Id == fcid).Select(tv => new { Id = tv.Id, Name = tv.Name }));
            foreach (var viewer360 in folder360Viewers)
            {
                var viewer360Record = dt.Rows.Add();
                viewer360Record["Id"] = viewer360.Id;
                viewer360Record["Name"] = viewer360.Name;
                viewer360Record["Type"] = "Viewer360";
                viewer360Record["ParentId"] = folderId;
                viewer360Count++;
            }
            return viewer360Count;
        }
    }
}
