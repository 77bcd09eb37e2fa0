using System;
using System.Linq;
using System.Web;
using System.Data;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;

using DraroTra.EFModels.FolderStructure;
using DraroTra.EFContext.FileConversion;
using DraroTra.EFContext.FolderStructure;
using DraroTra.EFContext.AppUsers;
using DraroTra.EFModels.AppUser;
using DraroTra.EFModels.Setting;
using System.Security.Policy;
#if NONX_VERSION
#endif


namespace DraroTra.Logic
{
    public partial class VRData
    {
		public string GetVrDataFileListChecksumAdmin(string userId, string requiredOutputType, string restrictToFolderId, bool includeExperience)
		{
			DataTable CADFiles = new DataTable("ArrayOfCADFile");
			CADFiles.Columns.Add("Id", typeof(string));
			CADFiles.Columns.Add("ModifiedDate", typeof(DateTime));
			CADFiles.Columns.Add("ArrayOfExperience", typeof(DataTable));

			requiredOutputType = requiredOutputType?.ToLower();

			using (var context = new ApplicationDbContext()) {

				string[] modelIdsReqOutputMatch = new string[] { };

				if (!string.IsNullOrWhiteSpace(requiredOutputType)) {
					if (string.Compare(requiredOutputType, "any", true) == 0) {
						modelIdsReqOutputMatch = context.ModelOutputFiles.Select(mof => mof.ModelId).Distinct().ToArray<string>();
					} else if (string.Compare(requiredOutputType, "fbx", true) == 0 || string.Compare(requiredOutputType, "vred", true) == 0) {
						modelIdsReqOutputMatch = context.OutputFiles.Where(of => of.Type.ToLower().Contains(requiredOutputType.ToLower())).Select(of => of.Id).SelectMany(of => context.ModelOutputFiles.Where(mof => mof.OutputId == of).Select(mof => mof.ModelId)).Distinct().ToArray<string>();
					} else {
						modelIdsReqOutputMatch = context.OutputFiles.Where(of => of.Type.ToLower() == requiredOutputType.ToLower()).Select(of => of.Id).SelectMany(of => context.ModelOutputFiles.Where(mof => mof.OutputId == of).Select(mof => mof.ModelId)).Distinct().ToArray<string>();
					}
				}

				var ModelandFolder = from m in context.ModelFiles
									 from fc in context.FolderContents.Where(fc => fc.ContentId == m.Id).DefaultIfEmpty()
									 from f in context.Folders.Where(f => f.Id == fc.FolderId).DefaultIfEmpty()
									 select new { m, f };

				ModelandFolder = ModelandFolder.Distinct();

				if (!string.IsNullOrWhiteSpace(requiredOutputType)) {
					ModelandFolder = ModelandFolder.Where(a => modelIdsReqOutputMatch.Contains(a.m.Id));
				}

				if (!string.IsNullOrWhiteSpace(restrictToFolderId)) {
					if (restrictToFolderId == Guid.Empty.ToString()) { // We are looking for models which have no parent folders, root folders.
						ModelandFolder = ModelandFolder.Where(a => a.f == null);
					} else { // Filter by specific folder.
						ModelandFolder = ModelandFolder.Where(a => a.f != null && a.f.Id == restrictToFolderId);
					}
				}

				ModelandFolder = ModelandFolder.OrderByDescending(a => a.m.ModifiedDate);

				foreach (var m in ModelandFolder) {
					Guid objectGuid = Guid.Empty;
					if (Guid.TryParse(m.m.Id, out objectGuid)) {
						DataRow r = CADFiles.Rows.Add(new object[0]);
						r["Id"] = m.m.Id;
						r["ModifiedDate"] = m.m.ModifiedDate;
						r.AcceptChanges();
					}
				}

				if (includeExperience) {
					for (int i = 0; i < CADFiles.Rows.Count; i++) {
						DataRow currentCADFileRow = CADFiles.Rows[i];
						string modelId = currentCADFileRow["Id"].ToString();
						DataTable experience = new DataTable("Experience");
						experience.Columns.Add("Id", typeof(string));
						experience.Columns.Add("ModifiedDate", typeof(DateTime));

						var ModelerExperienceAndFile = from me in context.ModelExperiences.Where(me => me.ModelId == modelId)
													   from e in context.ExperienceFiles.Where(e => e.Id == me.ExperienceId)
													   select e;

						foreach (var e in ModelerExperienceAndFile.OrderByDescending(a => a.Type == "ProductionLayout").ThenByDescending(a => a.ModifiedDate)) {
							DataRow newRow = experience.Rows.Add(new object[0]);
							newRow["Id"] = e.Id;
							newRow["ModifiedDate"] = e.ModifiedDate;
						}

						if (experience.Rows.Count > 0) {
							currentCADFileRow["ArrayOfExperience"] = experience;
						}
					}
				}
			}

			return WebApiHelper.DataTableToSha1String(CADFiles);
		}
    }
}
