/*
 * Builds named DataTables of a model's or experience's output files, a template instance's session
 * comments and an external scene's anchor positions, and looks up the folder that holds a model.
 * Each table method opens and disposes its own ApplicationDbContext, while GetModelFolder runs on
 * the context the caller passes in. The model-output and anchor methods return an empty table with
 * the columns in place when DoesUserHaveAccessToModel fails. Output rows appear only for files
 * that exist on disk; records with no CreatedDate get their dates and size filled from the file
 * and are saved.
 */
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using System;
using System.Data;
using System.Linq;
using System.IO;


namespace DraroTra.Logic
{
	public partial class VRData
	{
		public DataTable GetModelOutputDataTable(string modelId, string userId)
		{
			// Columns added without a type are string columns, so Id and Size are stored as text.
			DataTable DT = new DataTable("Outputs");
			DT.Columns.Add("Id");
			DT.Columns.Add("Name");
			DT.Columns.Add("Type");
			DT.Columns.Add("Size");

			using (var context = new ApplicationDbContext())
			{
				if (DoesUserHaveAccessToModel(context, userId, modelId))
				{
					// Joins the model's output links to OutputFiles, sorted by Type then Name;
					// ToList reads every result before the loop, which lets SaveChanges run while
					// iterating.
					var list = (context.ModelOutputFiles.Where(mo => mo.ModelId == modelId).Select(mo => mo.OutputId)
				.SelectMany(oid => context.OutputFiles.Where(of => of.Id == oid), (oid, of) => new { oid, of }).OrderBy(x => x.of.Type).ThenBy(x => x.of.Name).Select(x => x.of)).ToList();
					foreach (OutputFile item in list)
					{
						var fi = new FileInfo(item.Filepath);
						if (fi != null)
						{
							// A record whose file is missing from disk gets no row, so the table
							// can have fewer rows than the query returned.
							if (fi.Exists)
							{
								DataRow r = DT.Rows.Add();
								r["Id"] = item.Id;
								r["Name"] = item.Name;
								r["Type"] = item.Type;
								// A null CreatedDate marks a record whose file metadata was never
								// stored; the dates and size are copied from the file once and
								// reused on later calls.
								if (item.CreatedDate == null)
								{
									item.CreatedDate = fi.CreationTime;
									item.ModifiedDate = fi.LastWriteTime;
									item.FileSize = fi.Length;
									// SaveChanges runs once per backfilled record, after the query
									// results have been read into a list.
									context.SaveChanges();
								}
								// Size always comes from the stored FileSize, so a file changed
								// after its backfill still shows the stored length.
								r["Size"] = item.FileSize;
							}
						}
					}
				}
			}

			return DT;
		}

        public DataTable GetExperienceOutputDataTable(string expId)
        {
            DataTable DT = new DataTable("Outputs");
            DT.Columns.Add("Id");
            DT.Columns.Add("Name");
            DT.Columns.Add("Type");
            DT.Columns.Add("Size");

            using (var context = new ApplicationDbContext())
            {
				// Unlike the model version, this runs no access check and no ordering, so rows
				// come in whatever order the database returns.
				var list = (context.ExperienceOutputFiles.Where(mo => mo.ExperienceId == expId).Select(mo => mo.OutputId)
				.SelectMany(oid => context.OutputFiles.Where(of => of.Id == oid), (oid, of) => of)).ToList();
				foreach (OutputFile item in list)
                {
                    var fi = new FileInfo(item.Filepath);
                    if (fi != null)
                    {
                        if (fi.Exists)
                        {
                            DataRow r = DT.Rows.Add();
                            r["Id"] = item.Id;
                            r["Name"] = item.Name;
                            r["Type"] = item.Type;
                            if (item.CreatedDate == null)
                            {
                                item.CreatedDate = fi.CreationTime;
                                item.ModifiedDate = fi.LastWriteTime;
                                item.FileSize = fi.Length;
                                context.SaveChanges();
                            }
                            r["Size"] = item.FileSize;
                        }
                    }
                }
            }

            return DT;
        }

		public DataTable GetTemplateInstanceCommentDataTable(string templateInstanceId)
		{
			DataTable DT = new DataTable("Comments");
			DT.Columns.Add("Id");
			DT.Columns.Add("Name");
			DT.Columns.Add("CreatedDate", typeof(DateTime));
			DT.Columns.Add("Type");
			DT.Columns.Add("Size");

            using (var context = new ApplicationDbContext())
            {

				// The query is not materialized; it is enumerated directly and returns comment
				// rows ordered by creation time.
				var list = context.TemplateInstanceFiles.Where(a => a.TemplateInstanceId == templateInstanceId)
                    .SelectMany(tif => context.MultiUserSessionComments.Where(a => a.Id == tif.CommentId), (tif, c) => new { tif, c })
                    .OrderBy(x => x.c.CreatedDate)
                    .Select(x => x.c);
                foreach (var item in list)
                {
                    DataRow r = DT.Rows.Add();
                    r["Id"] = item.Id;
                    // The Name column carries the comment's SessionName.
                    r["Name"] = item.SessionName;
                    r["CreatedDate"] = item.CreatedDate;
                    r["Type"] = item.Type;
                    r["Size"] = item.FileSize;
                }

            }

			return DT;
		}

        public DataTable GetAnchorPositionsDataTable(string externalSceneId, string userId)
        {
            DataTable DT = new DataTable("AnchorPosition");
            DT.Columns.Add("Id");
            DT.Columns.Add("Name");
            DT.Columns.Add("Position");
            DT.Columns.Add("Rotation");

            using (var context = new ApplicationDbContext())
            {
                if (DoesUserHaveAccessToModel(context, userId, externalSceneId))
                {
                    var ap = context.ExternalSceneAnchorPositions.Where(esap => esap.ExternalSceneId == externalSceneId).OrderBy(esap => esap.Name).Select(esap => esap);
                    foreach (var item in ap)
                    {
                        DataRow r = DT.Rows.Add();
                        r["Id"] = item.Id;
                        r["Name"] = item.Name;
                        // Coordinates are joined with commas via string.Format, so PosX 1, PosY 2,
                        // PosZ 3 becomes "1,2,3".
                        r["Position"] = string.Format("{0},{1},{2}",item.PosX, item.PosY, item.PosZ);
                        r["Rotation"] = string.Format("{0},{1},{2}", item.RotX, item.RotY, item.RotZ);
                        // AcceptChanges leaves each row Unchanged instead of Added, unlike the
                        // other tables.
                        r.AcceptChanges();
                    }
                }
            }
            return DT;
        }

        public Folder GetModelFolder(ApplicationDbContext context, string modelId)
		{
			// Returns the first folder whose contents list the model, or null when no folder does.
			return context.FolderContents.Where(fc => fc.ContentId == modelId)
					.SelectMany(fc => context.Folders.Where(f => f.Id == fc.FolderId), (fc, f) => f).FirstOrDefault();
		}
	}
}
