using System.Linq;
using DraroTra.EFContext.Application;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        /// <summary>
        /// Counts ModelFile records that have no corresponding FolderContent entry.
        /// </summary>
        public static int GetOrphanedModelCount(ApplicationDbContext context)
        {
            // Matching uses only ContentId, with no content-type check, so a file is treated as
            // filed if any FolderContent row of any kind carries the same id value.
            return context.ModelFiles
                .Where(f => !context.FolderContents.Any(fc => fc.ContentId == f.Id))
                .Select(f => f.Id)
                .Select(id => id)
                .Count();
        }

        /// <summary>
        /// Counts ModelExperience records whose ModelId has no corresponding FolderContent entry.
        /// </summary>
        public static int GetOrphanedExperienceCount(ApplicationDbContext context)
        {
            // Orphan status depends on the parent model's id, not the experience's own id, so
            // every experience of an unfiled model counts even if the experience itself is listed
            // in FolderContents.
            return context.ModelExperiences
                .Where(e => !context.FolderContents.Any(fc => fc.ContentId == e.ModelId))
                .Select(e => e.Id)
                .Select(id => id)
                .Distinct()
                .Count();
        }

        /// <summary>
        /// Counts GuideFile records that have no corresponding FolderContent entry.
        /// </summary>
        public static int GetOrphanedGuideCount(ApplicationDbContext context)
        {
            return context.GuideFiles
                .Where(f => !context.FolderContents.Any(fc => fc.ContentId == f.Id))
                .Select(f => f.Id)
                .Select(id => id)
                .Count();
        }

        /// <summary>
        /// Counts NonProcFile records that have no corresponding FolderContent entry.
        /// </summary>
        public static int GetOrphanedNonProcCount(ApplicationDbContext context)
        {
            return context.NonProcFiles
                .Where(f => !context.FolderContents.Any(fc => fc.ContentId == f.Id))
                .Select(f => f.Id)
                .Select(id => id)
                .Count();
        }

        /// <summary>
        /// Counts ScanDataFile records that have no corresponding FolderContent entry.
        /// </summary>
        public static int GetOrphanedScanDataCount(ApplicationDbContext context)
        {
            return context.ScanDataFiles
                .Where(f => !context.FolderContents.Any(fc => fc.ContentId == f.Id))
                .Select(f => f.Id)
                .Select(id => id)
                .Count();
        }
    }
}
