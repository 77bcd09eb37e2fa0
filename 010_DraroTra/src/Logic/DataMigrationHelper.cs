/*
 * Moves application data between the live SQLite-backed database and a zip backup, in both
 * directions. Export copies seven tables into a fresh SQLite file, then zips each model's VRData
 * folder, each experience's ExperienceData folder and that file as Database.db. Import unpacks
 * such a zip into a temporary folder and reads the bundled Database.db. It then merges models,
 * folders, experiences and outputs into the live context, copying their folders into DataDir and
 * skipping records whose Id already exists. Both directions read the data root from the DataDir
 * app setting, and each returns per-category counts as human-readable notes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Logic.Database;
using DraroTra.Logic.Database.Sqlite;
using DraroTra.Models;

namespace DraroTra.Logic
{
    /// <summary>
    /// Holds no fields, so each call is independent; all shared state is the ApplicationDbContext
    /// and the DataDir folder passed through or read from configuration.
    /// </summary>
    public class DataMigrationHelper
    {
        #region Import

        /// <summary>
        /// Merges a backup zip made by ExportModels into the live database and DataDir, and fills
        /// notes with one "Copied X of Y" line per category.
        /// </summary>
        public bool ImportModels(ApplicationDbContext context, string backupFilepath, out List<string> notes)
        {
            bool result = true;
            notes = new List<string>();

            string sqlite_dbFilepath = null;

            // A fresh GUID subfolder under DataDir\TEMP keeps concurrent or repeated imports from
            // extracting over each other.
            string dataImportTempDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "TEMP", Guid.NewGuid().ToString());
            using (FileStream zipFileToOpen = new FileStream(backupFilepath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive archive = new ZipArchive(zipFileToOpen, ZipArchiveMode.Read))
            {
                if (!Directory.Exists(dataImportTempDir))
                {
                    Directory.CreateDirectory(dataImportTempDir);
                }
                // The zip stream is closed as soon as extraction ends; everything after this works
                // on the extracted copy.
                archive.ExtractToDirectory(dataImportTempDir);
                // Only a Database.db at the top level of the extracted tree is picked up, which
                // matches the entry name ExportModels writes.
                sqlite_dbFilepath = Directory.GetFiles(dataImportTempDir, "Database.db", SearchOption.TopDirectoryOnly).FirstOrDefault();
            }

            string sqlSourceDatabaseName = "Data Source=" + sqlite_dbFilepath;
            using (var conn_from = new SQLiteConnection(sqlSourceDatabaseName))
            {
                conn_from.Open();

                int foundModelCnt = 0;
                int foundFolderCnt = 0;
                int foundExpCnt = 0;
                int foundOutputCnt = 0;
                int modelCopyCnt = 0;
                int folderCopyCnt = 0;
                int expCopyCnt = 0;
                int outputCopyCnt = 0;
                // Order matters: TakeModelOutputsFromBackup looks for output files in the live
                // VRData folders, which TakeModelsFromBackup fills by copying each new model's
                // folder, so models must be imported first.
                TakeModelsFromBackup(context, conn_from, dataImportTempDir, out foundModelCnt, out modelCopyCnt);
                TakeFoldersFromBackup(context, conn_from, dataImportTempDir, out foundFolderCnt, out folderCopyCnt);
                TakeExperiencesFromBackup(context, conn_from, dataImportTempDir, out foundExpCnt, out expCopyCnt);
                TakeModelOutputsFromBackup(context, conn_from, dataImportTempDir, out foundOutputCnt, out outputCopyCnt);

                notes.Add(String.Format("Copied {0} of {1} models from backup", modelCopyCnt, foundModelCnt));
                notes.Add(String.Format("Copied {0} of {1} folders from backup", folderCopyCnt, foundFolderCnt));
                notes.Add(String.Format("Copied {0} of {1} model experiences from backup", expCopyCnt, foundExpCnt));
                notes.Add(String.Format("Copied {0} of {1} model outputs from backup", outputCopyCnt, foundOutputCnt));

                conn_from.Close();
            }

            // Forces finalizers to run so any SQLite objects still holding the extracted
            // Database.db open release it before the whole temp folder is deleted recursively.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Directory.Delete(dataImportTempDir, true);

            return result;
        }
        #endregion

        #region Export

        /// <summary>
        /// Writes a zip to backupFilepath holding the model and experience folders plus a SQLite
        /// copy of the related tables, and fills notes with counts.
        /// </summary>
        public bool ExportModels(ApplicationDbContext context, string backupFilepath, out List<string> notes)
        {
            bool result = true;
            notes = new List<string>();
            DatabaseIntegrityHelper dbIntegrity = new DatabaseIntegrityHelper();

            // The staging database sits beside the target zip with ".db" appended, e.g.
            // "C:\b\backup.zip" gives "C:\b\backup.zip.db"; it is deleted once it has been added
            // to the archive.
            string sqlite_dbFilepath = backupFilepath + ".db";
            SQLiteConnection.CreateFile(sqlite_dbFilepath);

            // Create the schemas in the destination database
            using (var conn_to = new SQLiteConnection("Data Source=" + sqlite_dbFilepath))
            using (var conn_from = new SQLiteConnection(context.Database.Connection.ConnectionString))
            {
                conn_to.Open();
                conn_from.Open();

                // These are the tables ImportModels later reads back; each is created in the
                // staging file from the live context's definition and then filled row by row.
                var tables = new string[]
                {
                    "ModelFiles",
                    "Folders",
                    "FolderContents",
                    "ModelExperiences",
                    "ModelOutputs",
                    "ExperienceFiles",
                    "OutputFiles"
                };

                foreach (var tableName in tables)
                {
                    #region Create table in result database
                    // The CREATE statement comes from the live context, so the staging table gets
                    // the live schema for that table.
                    string tableSql = SqliteSqlHelper.GetSqliteDatabaseTableDefinition(context, tableName);
                    using (var createTableCmd = new SQLiteCommand(tableSql, conn_to))
                    {
                        createTableCmd.ExecuteNonQuery();
                    }
                    // Column names are taken from the parsed definition in declared order; the
                    // insert step pairs them with the source reader's columns by position, so the
                    // two orders have to line up.
                    var cols = SqliteSqlHelper.ParseSqliteTableDefintion(tableSql).Select(a => a.Name).ToList();
                    #endregion

                    #region Copy table to result database
                    // Each table is copied inside its own transaction on the destination
                    // connection.
                    CopyTableContents(tableName, cols, conn_from, conn_to);
                    #endregion
                }

                conn_from.Close();
                conn_to.Close();
            }

            // Get all files in the mapped directories
            int copiedModelCnt = 0;
            int copiedExpCnt = 0;
            int copiedOutputCnt = 0;
            string ProjectBase = ConfigurationManager.AppSettings["DataDir"];
            // FileMode.Create truncates any existing file at backupFilepath, and FileShare.None
            // keeps others out while the archive is written.
            using (FileStream zipFileToOpen = new FileStream(backupFilepath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                using (ZipArchive archive = new ZipArchive(zipFileToOpen, ZipArchiveMode.Create))
                {
                    // Only files directly inside each model folder are archived; subfolders are
                    // not walked. Every .bin file adds one to the model count, so a folder with
                    // two .bin files counts as two.
                    var modelFileRecords = context.ModelFiles.Select(a => a.Id);
                    foreach (var modelId in modelFileRecords)
                    {
                        string modelSrcDir = Path.Combine(ProjectBase, "VRData", modelId);
                        if (Directory.Exists(modelSrcDir))
                        {
                            var allFiles = Directory.GetFiles(modelSrcDir);
                            foreach (var f in allFiles)
                            {
                                // Entry names use backslashes and mirror the DataDir layout, e.g.
                                // "VRData\{modelId}\file.bin", which is what ImportModels expects
                                // after extraction.
                                archive.CreateEntryFromFile(f, @"VRData\" + modelId + @"\" + Path.GetFileName(f), CompressionLevel.Fastest);
                                // Case-insensitive extension match, so ".BIN" counts too.
                                if (String.Compare(Path.GetExtension(f), ".bin", true) == 0)
                                {
                                    copiedModelCnt++;
                                }
                            }
                        }
                    }

                    // Joins every output file to each model it is linked to; an output linked to
                    // two models appears twice.
                    var modelOutputs = context.OutputFiles.SelectMany(of => context.ModelOutputFiles.Where(a => a.OutputId == of.Id), (of, mo) => new { Id = of.Id, Filepath = of.Filepath, ModelId = mo.ModelId });
                    foreach (var output in modelOutputs)
                    {
                        var outDir = Path.GetDirectoryName(output.Filepath);
                        var shouldBeOutDir = Path.Combine(ProjectBase, "VRData", output.ModelId);
                        // Output files are not archived separately; they travel inside the model
                        // folder above, so only outputs whose file sits directly in that model's
                        // VRData folder (compared case-insensitively) are counted as copied.
                        if (String.Compare(outDir, shouldBeOutDir, true) == 0)
                        {
                            copiedOutputCnt++;
                        }
                    }

                    // Each experience folder's top-level files are archived under
                    // "ExperienceData\{expId}\".
                    var expFileRecords = context.ExperienceFiles.Select(a => a.Id);
                    foreach (var expId in expFileRecords)
                    {
                        string expSrcDir = Path.Combine(ProjectBase, "ExperienceData", expId);
                        if (Directory.Exists(expSrcDir))
                        {
                            int cnt = 0;
                            var allFiles = Directory.GetFiles(expSrcDir);
                            foreach (string f in allFiles)
                            {
                                archive.CreateEntryFromFile(f, @"ExperienceData\" + expId + @"\" + Path.GetFileName(f), CompressionLevel.Fastest);
                                cnt += 1;
                            }

                            // An experience is counted only when its folder held at least one
                            // file; empty or missing folders add nothing.
                            if (cnt > 0)
                            {
                                copiedExpCnt += 1;
                            }
                        }
                    }

                    // The staging database goes in last, after both connections are closed, so the
                    // file is complete when it is read into the archive.
                    archive.CreateEntryFromFile(sqlite_dbFilepath, @"Database.db", CompressionLevel.Fastest);
                    File.Delete(sqlite_dbFilepath);
                }
            }

            notes.Add(String.Format("Copied {0} models", copiedModelCnt));
            notes.Add(String.Format("Copied {0} model experiences", copiedExpCnt));
            notes.Add(String.Format("Copied {0} model outputs", copiedOutputCnt));

            GC.Collect();
            GC.WaitForPendingFinalizers();

            return result;
        }
        /// <summary>
        /// Streams every row of tableName from conn_from into the same-named table on conn_to,
        /// using the insert text and parameters built by MakeInsertStatementsFromSelectQuery.
        /// </summary>
        private bool CopyTableContents(string tableName, List<string> insertColNames, SQLiteConnection conn_from, SQLiteConnection conn_to)
        {
            bool result = true;

            // A single transaction per table means all its inserts are committed together at the
            // end.
            using (var transaction = conn_to.BeginTransaction())
            using (var command3 = conn_to.CreateCommand())
            {
                command3.Transaction = transaction;
                command3.CommandText = "PRAGMA foreign_keys = 0;";
                command3.ExecuteNonQuery();

                // The table name is formatted straight into the SQL, so it has to come from a
                // fixed list such as the one in ExportModels.
                using (var selectCmd = new SQLiteCommand(string.Format(@"SELECT * FROM {0};", tableName), conn_from))
                using (var r = selectCmd.ExecuteReader())
                {
                    // The sequence is lazy: each row is read, and its parameters are added to
                    // command3, only when the loop asks for the next statement, so binding always
                    // happens just before that statement runs.
                    foreach (var insertTableQry in MakeInsertStatementsFromSelectQuery(command3, r, tableName, insertColNames))
                    {
                        if (insertTableQry == null)
                        {
                            break;
                        }

                        command3.CommandText = insertTableQry;
                        command3.ExecuteNonQuery();
                    }
                }

                // Foreign key checks are requested off before the first insert and on again here,
                // before the commit.
                command3.CommandText = "PRAGMA foreign_keys = 1;";
                command3.ExecuteNonQuery();

                transaction.Commit();
            }

            return result;
        }

        private List<string> GetTableNamesFromSqliteDatabase(ApplicationDbContext context)
        {
            List<string> result = new List<string>();

            const string qry = @"SELECT name FROM sqlite_master WHERE type = 'table';";
            var queryTask = context.Database.SqlQuery(typeof(string), qry).ToListAsync();
            queryTask.Wait();
            result.AddRange(queryTask.Result.Select(a => a.ToString()));

            return result;
        }
        /// <summary>
        /// Yields one INSERT statement per source row and, as a side effect, adds that row's values
        /// to cmd.Parameters under names built from insertColNames.
        /// </summary>
        private IEnumerable<string> MakeInsertStatementsFromSelectQuery(SQLiteCommand cmd, SQLiteDataReader read0, string destTableName, List<string> insertColNames)
        {
            cmd.Parameters.Clear();

            StringBuilder sb = new StringBuilder();
            // The column list is the same for every row, so it is built once; for columns [Id,
            // Name] it reads "INSERT INTO T (Id, Name ) VALUES ".
            sb.AppendFormat("INSERT INTO {0} (", destTableName);
            for (int i = 0; i < insertColNames.Count; i++)
            {
                sb.AppendFormat("{0}", insertColNames[i]);
                if (i < insertColNames.Count - 1)
                {
                    sb.Append(",");
                }
                sb.Append(" ");
            }
            sb.Append(") VALUES ");

            // Store the datatypes for the source columns
            Type[] colTypes = new Type[read0.FieldCount];

            // Only the length of this array is used below: it sets how many columns each row
            // binds, so insertColNames must have at least as many entries as the reader has
            // fields.
            for (int i = 0; i < read0.FieldCount; i++)
            {
                colTypes[i] = read0.GetFieldType(i);
            }

            // For columns [Id, Name] each row adds "(  @Id,  @Name);", giving "INSERT INTO T (Id,
            // Name ) VALUES (  @Id,  @Name);".
            while (read0.Read())
            {
                StringBuilder sb2 = new StringBuilder();
                sb2.Append("(");
                for (int i = 0; i < colTypes.Length; i++)
                {
                    // The value at reader index i is bound to the i-th destination name, so the
                    // pairing is positional, not by column name.
                    string newColumnName = "@" + insertColNames[i];
                    object newValue = read0.GetValue(i);

                    sb2.AppendFormat("  {0}{1}", newColumnName, (i < colTypes.Length - 1 ? "," : null));
                    // The value goes in as a parameter rather than as literal text, so quotes or
                    // binary data in it need no escaping.
                    cmd.Parameters.AddWithValue(newColumnName, newValue);
                }
                sb2.Append(");");

                string outStatement = sb.ToString() + sb2.ToString();
                // Nothing is yielded for an empty table, and the caller then runs no inserts.
                yield return outStatement;
            }
        }

        #endregion

        #region Import/Export Other Methods
        /// <summary>
        /// Imports each backup model whose extracted folder holds a .bin file: found counts those
        /// folders, copied counts those whose Id was not yet in the live database.
        /// </summary>
        private void TakeModelsFromBackup(ApplicationDbContext context, SQLiteConnection conn_from, string zipExtractDir, out int foundModelCount, out int copiedModelCount)
        {
            foundModelCount = 0;
            copiedModelCount = 0;

            string ProjectBase = ConfigurationManager.AppSettings["DataDir"];
            using (var commandSel_ModelFiles = new SQLiteCommand(@"SELECT * FROM ModelFiles;", conn_from))
            {
                var reader = commandSel_ModelFiles.ExecuteReader();
                while (reader.Read())
                {
                    // The model Id doubles as its folder name under VRData on both the backup side
                    // and the live side.
                    string modelId = reader["Id"] as string;
                    string fromDir = Path.Combine(zipExtractDir, "VRData", modelId);
                    string toDir = Path.Combine(ProjectBase, "VRData", modelId);
                    // Rejects Ids that would resolve outside the VRData folder on either side,
                    // such as "..\x" or a rooted path; such rows are skipped silently and not
                    // counted.
                    if (!IsPathInsideDirectory(Path.Combine(zipExtractDir, "VRData"), fromDir) || !IsPathInsideDirectory(Path.Combine(ProjectBase, "VRData"), toDir))
                    {
                        continue;
                    }
                    // Only the top level of the folder is searched, and the first .bin found
                    // stands for the model's size and dates.
                    string potentialModelFile = Directory.Exists(fromDir) ? Directory.GetFiles(fromDir, "*.bin", SearchOption.TopDirectoryOnly).FirstOrDefault() : null;
                    if (File.Exists(potentialModelFile))
                    {
                        foundModelCount++;
                        // Models already present by Id are counted as found but neither copied nor
                        // changed.
                        if (context.ModelFiles.Where(a => a.Id == modelId).Any() == false)
                        {
                            // Copies the whole folder recursively and overwrites same-named files,
                            // which also brings in any output files stored with the model.
                            DirectoryCopy(fromDir, toDir, true, true);

                            FileInfo fileInfo = new FileInfo(potentialModelFile);
                            if (fileInfo.Exists)
                            {
                                ModelFile mFile = new ModelFile
                                {
                                    Id = modelId,
                                    Name = reader["Name"] as string,
                                    FileSize = fileInfo.Length,
                                    CreatedDate = fileInfo.CreationTime,
                                    ModifiedDate = fileInfo.LastWriteTime
                                };
                                context.ModelFiles.Add(mFile);
                                context.SaveChanges();
                                copiedModelCount++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges backup folders by name and then adds their content links, mapping each backup
        /// folder Id to the live Id its contents now belong under.
        /// </summary>
        private void TakeFoldersFromBackup(ApplicationDbContext context, SQLiteConnection conn_from, string zipExtractDir, out int foundFolderCount, out int copiedFolderCount)
        {
            foundFolderCount = 0;
            copiedFolderCount = 0;

            // Every backup folder ends up in this map, either pointing at a same-named live folder
            // or at the Id of the newly added one; a repeated source Id would make Add throw.
            Dictionary<string, string> sourceFolderIdsToNewFolderIds = new Dictionary<string, string>();
            using (var commandSel = new SQLiteCommand(@"SELECT * FROM Folders;", conn_from))
            {
                var reader = commandSel.ExecuteReader();
                while (reader.Read())
                {
                    string folderId = reader["Id"] as string;
                    string folderName = reader["Name"] as string;
                    string description = reader["Description"] as string;
                    string owner = reader["Owner"] as string;

                    foundFolderCount++;

                    // Search for existing folder by name
                    Folder existingFolder = context.Folders.Where(a => a.Name == folderName).FirstOrDefault();
                    // Name match merges: no new row is made, the folder is not counted as copied,
                    // and its contents are attached to the live folder's Id.
                    if (existingFolder != null) // existing folder found
                    {
                        string copyIntoFolderId = existingFolder.Id;
                        sourceFolderIdsToNewFolderIds.Add(folderId, copyIntoFolderId);
                    }
                    else // add as new folder
                    {
                        // The backup Id is kept unless a live folder already uses it, in which
                        // case a new GUID is issued and the map records the change.
                        string copyIntoFolderId = folderId;
                        if (context.Folders.Where(a => a.Id == folderId).Any()) // Replace the old ID to prevent duplicate ID errors
                        {
                            copyIntoFolderId = Guid.NewGuid().ToString();
                        }

                        if (owner != null) // Try pairing folder owner from existing ApplicationUser records
                        {
                            owner = context.Users.Where(a => a.Email == folderName).Select(a => a.Id).FirstOrDefault();
                        }

                        existingFolder = new Folder
                        {
                            Id = copyIntoFolderId,
                            Name = folderName,
                            Description = description,
                            Owner = owner
                        };
                        context.Folders.Add(existingFolder);
                        context.SaveChanges();

                        sourceFolderIdsToNewFolderIds.Add(folderId, copyIntoFolderId);

                        copiedFolderCount++;
                    }
                }
            }

            // Runs after all folders exist so every content link can target its mapped live folder
            // Id.
            foreach (var folderMap in sourceFolderIdsToNewFolderIds)
            {
                using (var commandSel_FolderContents = new SQLiteCommand(@"SELECT * FROM FolderContents WHERE FolderId = @fid;", conn_from))
                {
                    commandSel_FolderContents.Parameters.AddWithValue(@"@fid", folderMap.Key);
                    var reader = commandSel_FolderContents.ExecuteReader();
                    while (reader.Read())
                    {
                        string sourceFolderId = folderMap.Key;
                        string folderIdInLive = folderMap.Value;
                        string contentId = reader["ContentId"] as string;
                        bool isFolder = false;
                        // IsFolder may come back as text or as a number depending on how it was
                        // stored; "True"/"true" parse as text, a stored 1 converts to true, and
                        // null or DBNull stay false.
                        object isFolderValue = reader["IsFolder"];
                        if (isFolderValue is string)
                        {
                            bool.TryParse((string)isFolderValue, out isFolder);
                        }
                        else if (isFolderValue != null && !(isFolderValue is DBNull))
                        {
                            isFolder = Convert.ToBoolean(isFolderValue);
                        }

                        // Skips a link when the live folder already holds that ContentId;
                        // ContentId itself is taken as-is from the backup, not remapped.
                        var existingRecord = context.FolderContents.Where(a => a.FolderId == folderIdInLive && a.ContentId == contentId).FirstOrDefault();
                        if (existingRecord == null)
                        {
                            existingRecord = new FolderContent
                            {
                                FolderId = folderIdInLive,
                                ContentId = contentId,
                                IsFolder = isFolder
                            };
                            context.FolderContents.Add(existingRecord);
                            context.SaveChanges();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Imports experiences linked to models in the backup, copying each new experience folder
        /// and recreating its model link.
        /// </summary>
        private void TakeExperiencesFromBackup(ApplicationDbContext context, SQLiteConnection conn_from, string zipExtractDir, out int foundExpCount, out int copiedExpCount)
        {
            foundExpCount = 0;
            copiedExpCount = 0;

            string ProjectBase = ConfigurationManager.AppSettings["DataDir"];
            // The inner join yields one row per model-experience pair, so an experience with no
            // model link is never read, and one linked to two models is read and counted twice.
            using (var commandSel_ExpFiles = new SQLiteCommand(@"SELECT ModelExperiences.ModelId AS ModelId, ExperienceFiles.* FROM ExperienceFiles INNER JOIN ModelExperiences ON ModelExperiences.ExperienceId = ExperienceFiles.Id;", conn_from))
            {
                var reader = commandSel_ExpFiles.ExecuteReader();
                while (reader.Read())
                {
                    string modelId = reader["ModelId"] as string;
                    string expId = reader["Id"] as string;
                    string fromDir = Path.Combine(zipExtractDir, "ExperienceData", expId);
                    string toDir = Path.Combine(ProjectBase, "ExperienceData", expId);
                    if (!IsPathInsideDirectory(Path.Combine(zipExtractDir, "ExperienceData"), fromDir) || !IsPathInsideDirectory(Path.Combine(ProjectBase, "ExperienceData"), toDir))
                    {
                        continue;
                    }

                    // An experience counts as found only when its extracted folder holds an .exp
                    // file at the top level.
                    string potentialExperienceFile = Directory.Exists(fromDir) ? Directory.GetFiles(fromDir, "*.exp", SearchOption.TopDirectoryOnly).FirstOrDefault() : null;
                    if (File.Exists(potentialExperienceFile))
                    {
                        foundExpCount++;
                        // Already-present experiences are left untouched, including their model
                        // links.
                        if (context.ExperienceFiles.Where(a => a.Id == expId).Any() == false)
                        {
                            DirectoryCopy(fromDir, toDir, true, true);

                            FileInfo fileInfo = new FileInfo(potentialExperienceFile);
                            if (fileInfo.Exists)
                            {
                                ExperienceFile expFile = new ExperienceFile
                                {
                                    Id = expId,
                                    Name = reader["Name"] as string,
                                    Type = reader["Type"] as string,
                                    Description = reader["Description"] as string,
                                    FileSize = fileInfo.Length,
                                    CreatedDate = fileInfo.CreationTime,
                                    ModifiedDate = fileInfo.LastWriteTime
                                };
                                context.ExperienceFiles.Add(expFile);
                                context.SaveChanges();
                                copiedExpCount++;

                                // The link is added only after the experience row is saved, so the
                                // referenced ExperienceFile already exists.
                                if (context.ModelExperiences.Where(a => a.ModelId == modelId && a.ExperienceId == expId).Any() == false)
                                {
                                    ModelExperience mExp = new ModelExperience
                                    {
                                        ModelId = modelId,
                                        ExperienceId = expId
                                    };
                                    context.ModelExperiences.Add(mExp);
                                    context.SaveChanges();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers backup output records whose file is already present in the live model folder;
        /// no files are copied here, since the model import brought them over.
        /// </summary>
        private void TakeModelOutputsFromBackup(ApplicationDbContext context, SQLiteConnection conn_from, string zipExtractDir, out int foundOutputCount, out int copiedOutputCount)
        {
            foundOutputCount = 0;
            copiedOutputCount = 0;

            string ProjectBase = ConfigurationManager.AppSettings["DataDir"];
            // One row per model-output pair; outputs with no model link in the backup are never
            // read.
            using (var commandSel_OutFiles = new SQLiteCommand(@"SELECT ModelOutputs.ModelId AS ModelId, OutputFiles.* FROM OutputFiles INNER JOIN ModelOutputs ON ModelOutputs.OutputId = OutputFiles.Id;", conn_from))
            {
                var reader = commandSel_OutFiles.ExecuteReader();
                while (reader.Read())
                {
                    string modelId = reader["ModelId"] as string;
                    string outId = reader["Id"] as string;
                    string newFilepath = reader["Filepath"] as string;
                    // Only the file name of the backup's stored path is kept and rebased onto the
                    // live data root, e.g. a stored "D:\old\VRData\m1\out.csv" becomes
                    // DataDir\VRData\m1\out.csv.
                    string newPath = Path.Combine(ProjectBase, "VRData", modelId, Path.GetFileName(newFilepath));
                    // A null or escaping model Id cannot reach the filesystem: null makes
                    // Path.Combine throw, and an escaping one is skipped here.
                    if (!IsPathInsideDirectory(Path.Combine(ProjectBase, "VRData"), newPath))
                    {
                        continue;
                    }

                    // Outputs whose file was not placed by the model import (for example because
                    // the model already existed and was not copied) are neither found nor added.
                    FileInfo fileInfo = new FileInfo(newPath);
                    if (fileInfo.Exists)
                    {
                        foundOutputCount++;
                        // The new record stores the rebased path, not the one from the backup.
                        if (context.OutputFiles.Where(a => a.Id == outId).Any() == false)
                        {
                            OutputFile expFile = new OutputFile
                            {
                                Id = outId,
                                Name = reader["Name"] as string,
                                Type = reader["Type"] as string,
                                Filepath = newPath,
                                FileSize = fileInfo.Length,
                                CreatedDate = fileInfo.CreationTime,
                                ModifiedDate = fileInfo.LastWriteTime
                            };
                            context.OutputFiles.Add(expFile);
                            context.SaveChanges();
                            copiedOutputCount++;

                            if (context.ModelOutputFiles.Where(a => a.ModelId == modelId && a.OutputId == outId).Any() == false)
                            {
                                ModelOutput mOut = new ModelOutput
                                {
                                    ModelId = modelId,
                                    OutputId = outId,
                                };
                                context.ModelOutputFiles.Add(mOut);
                                context.SaveChanges();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks that path resolves to somewhere strictly below baseDir, comparing fully resolved
        /// paths without regard to case.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDir, string path)
        {
            // Forcing exactly one trailing separator stops a sibling like "...\VRData2" from
            // matching base "...\VRData", and means the base itself (e.g. from an empty Id) does
            // not count as inside.
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // ".." segments are resolved first, so "VRData\..\x" becomes DataDir\x and fails the
            // prefix test.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursively copies sourceDirName into destDirName, creating folders as needed; throws
        /// DirectoryNotFoundException when the source is missing.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo sourceDir = new DirectoryInfo(sourceDirName);

            if (!sourceDir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Subfolders are listed before the destination is created, so a destination made
            // inside the source is not copied into itself.
            DirectoryInfo[] dirs = sourceDir.GetDirectories();

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = sourceDir.GetFiles();
            // With overwrite false, an existing file of the same name makes CopyTo throw; with
            // true it is replaced.
            foreach (FileInfo file in files)
            {
                string tempPath = Path.Combine(destDirName, file.Name);
                file.CopyTo(tempPath, overwrite);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                // Each subfolder recurses with the same flags, so the whole tree below the source
                // is reproduced.
                foreach (DirectoryInfo subdir in dirs)
                {
                    string tempPath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, tempPath, copySubDirs, overwrite);
                }
            }
        }
        #endregion
    }
}
