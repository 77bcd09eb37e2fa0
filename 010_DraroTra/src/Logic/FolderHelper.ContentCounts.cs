/*
 * Counts a folder's contents by file kind. Each method joins the folder's FolderContents links to
 * one file table on ContentId, then counts the matches. The methods share no state and can be
 * called in any order. Each takes the caller's context and makes its own query.
 */
using System;
using System.Linq;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Repo;
using DraroTra.EFModels;
using DraroTra.EFModels.ExperienceDefinitions;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.QrCodes;
using DraroTra.EFModels.TrackedItems;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        
        /// <summary>
        /// Links whose ContentId has no row in GuideFiles are dropped by the inner join. A folder
        /// with two guide links and one scan-data link gives 2 here.
        /// </summary>
        public static int GetGuideCountForFolder(ApplicationDbContext context, string folderId)
        {
            // Count() runs the query at once. If the same guide is linked twice in the folder, it
            // is counted twice. An unknown folderId gives 0.
            return
                (from fc in context.FolderContents
                 join guideFile in context.GuideFiles
                        on fc.ContentId equals guideFile.Id
                 where fc.FolderId == folderId
                 select guideFile.Id).Count();
        }

        /// <summary>
        /// Same join-and-count pattern, matched against NonProcFiles.
        /// </summary>
        public static int GetNonProcCountForFolder(ApplicationDbContext context, string folderId)
        {
            return
                (from fc in context.FolderContents
                 join nonProc in context.NonProcFiles
                        on fc.ContentId equals nonProc.Id
                 where fc.FolderId == folderId
                 select nonProc.Id).Count();
        }

        /// <summary>
        /// Same pattern against ScanDataFiles. For the example folder above this gives 1.
        /// </summary>
        public static int GetScanDataCountForFolder(ApplicationDbContext context, string folderId)
        {
            return
                (from fc in context.FolderContents
                 join scanData in context.ScanDataFiles
                        on fc.ContentId equals scanData.Id
                 where fc.FolderId == folderId
                 select scanData.Id).Count();
        }
        /// <summary>
        /// Same pattern against _360ViewerFiles.
        /// </summary>
        public static int Get360ViewerCountForFolder(ApplicationDbContext context, string folderId)
        {
            return
                (from fc in context.FolderContents
                 join viewer in context._360ViewerFiles
                        on fc.ContentId equals viewer.Id
                 where fc.FolderId == folderId
                 select viewer.Id).Count();
        }
        /// <summary>
        /// Same pattern against QrCodeImageTargets.
        /// </summary>
        public static int GetQrCodeImageTargetCountForFolder(ApplicationDbContext context, string folderId)
        {
            return
                (from fc in context.FolderContents
                 join qrCode in context.QrCodeImageTargets
                        on fc.ContentId equals qrCode.Id
                 where fc.FolderId == folderId
                 select qrCode.Id).Count();
        }

        
    }
}
