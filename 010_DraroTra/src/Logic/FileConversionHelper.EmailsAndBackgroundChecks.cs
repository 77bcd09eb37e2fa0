/*
 * Sends HTML notification emails when a file processing job ends, picks unique model names within
 * a library component, and runs background upkeep that reconciles the data directory with the
 * database. Both email methods build the same HTML table of upload and job details and send it
 * through EmailHelper.SendMailRecordToEventLog, but only when the SmtpServerAvailable app setting
 * parses as true. MakeModelNameUniqueForLibComponent calls IsModelNameInUseForLibComponent in a
 * loop, raising a numeric suffix until the name is free. Each background method opens its own
 * ApplicationDbContext: TidyupPartialUploads deletes old partial-upload chunks and rows without
 * files, and the CheckFor methods add rows for Guid-named items found on disk, logging each one.
 */
using CredentialManagement;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Configuration;

namespace DraroTra.Logic
{
    public static partial class FileConversionHelper
    {
        #region Emails

        /// <summary>
        /// Returns true only when a send was attempted and the helper reported success; it returns
        /// false without sending when the SMTP setting is missing, unparseable or false.
        /// </summary>
        public static bool sendEmail_OnProcessingOk(HttpRequestMessage request,
                                            string userEmail,
                                            string fileName,
                                            long fileSize,
                                            string fileFormat,
                                            DateTime? uploadDate,
                                            int tpmJobId,
                                            DateTime? tpmSubmitDate,
                                            DateTime? tpmCompleteDate,
                                            string tpmStatus)
        {
            bool emailSucceeded = false;

            bool smtpAvailable = false;
            // TryParse leaves the value false when the setting is absent or not a valid boolean,
            // so email stays off unless the setting is explicitly true.
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpAvailable);
            // Because this flag is fixed at true, the condition below depends only on the SMTP
            // setting.
            bool emailOnFileProcessingOk = true;
            if (smtpAvailable & emailOnFileProcessingOk)
            {
                string serverRoot = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");
                // The user manager from the request's OWIN context is handed to EmailHelper along
                // with the message.
                var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

                string infoString = null;
                System.Text.StringBuilder infoBuilder = new System.Text.StringBuilder();
                infoBuilder.Append("<table>");
                // Free-text values are HTML-encoded before they go into table cells, so markup in
                // a file name appears as text instead of changing the email layout.
                infoBuilder.AppendFormat("<tr><td><b>File Name</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(fileName));
                // Converts bytes to kilobytes with decimal division and rounds up, so 1500 bytes
                // gives 1.46 and shows as "2Kb", 1024 gives "1Kb" and 0 gives "0Kb".
                infoBuilder.AppendFormat("<tr><td><b>File Size</b></td><td>{0}</td></tr>", Math.Ceiling((decimal)fileSize / 1024).ToString() + "Kb");
                infoBuilder.AppendFormat("<tr><td><b>File Format</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(fileFormat));
                infoBuilder.AppendFormat("<tr><td><b>Uploaded By</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(userEmail));
                // The "F" pattern writes the full date and long time in the current culture; a
                // missing date leaves the cell empty.
                infoBuilder.AppendFormat("<tr><td><b>Uploaded Date</b></td><td>{0}</td></tr>", uploadDate.HasValue ? uploadDate.Value.ToString("F") : null);
                infoBuilder.AppendFormat("<tr><td><b>JobId</b></td><td>{0}</td></tr>", tpmJobId);
                infoBuilder.AppendFormat("<tr><td><b>Processing Submit</b></td><td>{0}</td></tr>", tpmSubmitDate.HasValue ? tpmSubmitDate.Value.ToString("F") : null);
                infoBuilder.AppendFormat("<tr><td><b>Processing End</b></td><td>{0}</td></tr>", tpmCompleteDate.HasValue ? tpmCompleteDate.Value.ToString("F") : null);
                infoBuilder.AppendFormat("<tr><td><b>Status</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(tpmStatus));
                infoBuilder.Append("</table>");

                // The table built above becomes the body after a one-line summary; the message
                // goes to the uploader's address.
                var emailMessage = new IdentityMessage { Destination = userEmail, Subject = string.Format("TVP server '{0}': File processing completed", serverRoot), Body = string.Format("<p>Your uploaded file was processed by pipeline server '{0}' successfully.</p>{1}", serverRoot, infoBuilder.ToString()) };

                infoString = null;
                // The informational text returned through infoString is not used here; only the
                // boolean result is returned.
                emailSucceeded = EmailHelper.SendMailRecordToEventLog(userManager, emailMessage, false, out infoString);
            }

            return emailSucceeded;
        }

        /// <summary>
        /// On failure the admin address from EmailToAdminAddress is always emailed, and the
        /// uploader may also be emailed. The return value reflects the last send attempted, so when
        /// the user email is sent its result replaces the admin result.
        /// </summary>
        public static bool sendEmail_OnProcessingFail(HttpRequestMessage request,
                                                string userEmail,
                                                string fileName,
                                                long fileSize,
                                                string fileFormat,
                                                DateTime? uploadDate,
                                                int tpmJobId,
                                                DateTime? tpmSubmitDate,
                                                DateTime? tpmCompleteDate,
                                                string tpmStatus,
                                                string tpmError,
                                                bool emailUser)
        {
            bool emailSucceeded = false;

            bool smptAvailable = false;
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smptAvailable);
            if (smptAvailable)
            {
                string serverRoot = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");
                var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

                string infoString = null;
                System.Text.StringBuilder infoBuilder = new System.Text.StringBuilder();
                infoBuilder.Append("<table>");
                infoBuilder.AppendFormat("<tr><td><b>File Name</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(fileName));
                infoBuilder.AppendFormat("<tr><td><b>File Size</b></td><td>{0}</td></tr>", Math.Ceiling((decimal)fileSize / 1024).ToString() + "Kb");
                infoBuilder.AppendFormat("<tr><td><b>File Format</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(fileFormat));
                infoBuilder.AppendFormat("<tr><td><b>Uploaded By</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(userEmail));
                infoBuilder.AppendFormat("<tr><td><b>Uploaded Date</b></td><td>{0}</td></tr>", uploadDate.HasValue ? uploadDate.Value.ToString("F") : null);
                infoBuilder.AppendFormat("<tr><td><b>JobId</b></td><td>{0}</td></tr>", tpmJobId);
                infoBuilder.AppendFormat("<tr><td><b>Processing Submit</b></td><td>{0}</td></tr>", tpmSubmitDate.HasValue ? tpmSubmitDate.Value.ToString("F") : null);
                infoBuilder.AppendFormat("<tr><td><b>Processing End</b></td><td>{0}</td></tr>", tpmCompleteDate.HasValue ? tpmCompleteDate.Value.ToString("F") : null);
                infoBuilder.AppendFormat("<tr><td><b>Status</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(tpmStatus));
                // Unlike the success email, the table adds an Error row holding the encoded error
                // text.
                infoBuilder.AppendFormat("<tr><td><b>Error</b></td><td>{0}</td></tr>", HttpUtility.HtmlEncode(tpmError));
                infoBuilder.Append("</table>");

                // send email to Pipeline Server Admin
                string siteAdmin = ConfigurationManager.AppSettings["EmailToAdminAddress"];
                // The admin message names the uploader by HTML-encoded email, since that address
                // is placed directly in the paragraph.
                var emailMessage1 = new IdentityMessage { Destination = siteAdmin, Subject = string.Format("TVP server '{0}': File processing failure", serverRoot), Body = string.Format("<p>'{2}' uploaded a file to pipeline server '{0}' but an error status was received when processing it.</p>{1}", serverRoot, infoBuilder.ToString(), HttpUtility.HtmlEncode(userEmail)) };
                infoString = null;
                emailSucceeded = EmailHelper.SendMailRecordToEventLog( userManager, emailMessage1, false, out infoString);

                // send email to user responsible for the upload
                if( string.Compare( siteAdmin, userEmail, ignoreCase: true) != 0 & emailUser)
                {
                    // The uploader is emailed only when emailUser is true and their address
                    // differs from the admin address, ignoring case, so an admin who uploads the
                    // file does not get the same failure twice.
                    var emailMessage2 = new IdentityMessage { Destination = userEmail, Subject = string.Format("TVP server '{0}': File processing failure", serverRoot), Body = string.Format("<p>Your uploaded file was processed by pipeline server '{0}' but an error status was received.</p>{1}<p>A similar email has been sent to the site administrator.</p>", serverRoot, infoBuilder.ToString()) };
                    infoString = null;
                    // This overwrites the admin send result, so the method's return value then
                    // reports only whether the user email succeeded.
                    emailSucceeded = EmailHelper.SendMailRecordToEventLog(userManager, emailMessage2, false, out infoString);
                }
            }

            return emailSucceeded;
        }


        #endregion

        #region Unique Model Names

        /// <summary>
        /// Joins renderer recommendations named ":Lib_Component" whose value equals libComp,
        /// through the model-to-recommendation link table, to model files with the given name.
        /// Any() turns the query into an existence check, so it returns true if at least one model
        /// with that name is linked to that component.
        /// </summary>
        public static bool IsModelNameInUseForLibComponent(EFContext.Application.ApplicationDbContext context, string modelName, string libComp)
        {
            var models = from p in context.RendererRecommendations
                         where p.Name == ":Lib_Component" && p.Value == libComp
                         from mr in context.ModelRendererRecommendations
                         where mr.RendererRecommendationId == p.Id
                         from mf in context.ModelFiles
                         where mf.Id == mr.ModelId && mf.Name == modelName
                         select p.Value;

            return models.Any();
        }

        /// <summary>
        /// Returns modelName unchanged when it is free, otherwise appends or raises a trailing
        /// number, checking the database once per candidate. For example, if "Part" and "Part_1"
        /// are taken, it tries "Part_1" and then returns "Part_2"; a blank name that is taken
        /// becomes "_1".
        /// </summary>
        public static string MakeModelNameUniqueForLibComponent(EFContext.Application.ApplicationDbContext context, string modelName, string libComp)
        {
            // the specified model name might be blank
            var newName = modelName;
            var inUse = true;
            while( inUse)
            {
                inUse = IsModelNameInUseForLibComponent(context, newName, libComp);
                if( inUse)
                {
                    // The first group is greedy, so in "A_2_5" it captures "A_2" and the number 5,
                    // which gives "A_2_6". The pattern is not anchored at the end, so "Part_12x"
                    // matches "Part_12", becomes "Part_13" and loses the trailing "x".
                    var regex = new System.Text.RegularExpressions.Regex(@"(.*)_(\d+)");
                    var mtch = regex.Match(newName);
                    if( mtch.Success)
                    {
                        // so the new name contains a number to add to the sequence
                        // get the current number
                        var number = int.Parse(mtch.Groups[2].Value);
                        // int.Parse throws OverflowException if the digit run is too large for an
                        // int, which stops the loop.
                        newName = mtch.Groups[1].Value + "_" + (number + 1).ToString();
                    }
                    else
                    {
                        // Names with no underscore-number part start the sequence at 1.
                        newName += "_1";
                    }
                }
            }

            return newName;
        }

        #endregion


        # region Background Tasks

        /// <summary>
        /// Runs two passes over the UploadedFileChunks table, where each row's Id is also the
        /// chunk's file name in the PartialUploads folder: first it deletes rows and files older
        /// than 48 hours, then it removes any remaining row whose file is gone.
        /// </summary>
        public static void TidyupPartialUploads(string tesDataDir)
        {
            string thePartialUploadsDir = Path.Combine( tesDataDir, "PartialUploads");
            // Directory.GetFiles throws if the PartialUploads folder does not exist, and then no
            // cleanup runs.
            var files = Directory.GetFiles( thePartialUploadsDir);

            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                bool chunksDeleted = false;

                // delete entries and files two days old or older
                var twoDaysAgo = DateTime.Now.Subtract(new TimeSpan(48, 0, 0));
                // The cutoff uses local time and is compared directly with ReceiveDate. ToArray
                // loads the rows before the loop, so the same array can be passed to RemoveRange
                // afterwards.
                var chunks = context.UploadedFileChunks.Where(a => a.ReceiveDate < twoDaysAgo).ToArray();
                foreach (var chunk in chunks)
                {
                    try
                    {
                        // The flag is set before the delete is tried, and exceptions are
                        // swallowed, so every old row is still removed even if its file could not
                        // be deleted; that file then stays on disk.
                        chunksDeleted = true;
                        File.Delete(Path.Combine(thePartialUploadsDir, chunk.Id));
                    }
                    catch
                    {
                    }
                }
                if( chunksDeleted)
                {
                    // All old rows are removed in a single SaveChanges, so the second pass below
                    // no longer sees them.
                    context.UploadedFileChunks.RemoveRange(chunks);
                    context.SaveChanges();
                }

                // remove entries in database that have no corresponding partial file
                chunksDeleted = false;
                // Checks each remaining row against the file system, one File.Exists call per row,
                // and collects the removals so they can be saved in one batch.
                foreach (var chunk in context.UploadedFileChunks)
                {
                    if (!File.Exists(Path.Combine(thePartialUploadsDir, chunk.Id)))
                     {
                        context.UploadedFileChunks.Remove(chunk);
                        chunksDeleted = true;
                    }
                }
                if (chunksDeleted)
                {
                    context.SaveChanges();
                }
            }

        }

        /// <summary>
        /// Takes the model ids found in the data directory, skips any that are not Guids, and for
        /// each id without a ModelFiles row adds one built from the CAD file's name, size and
        /// timestamps.
        /// </summary>
        public static void CheckForModelsNotInDb()
        {
            var vrData = new VRData(System.Text.Encoding.UTF8);
            var allModelIds = vrData.GetArrayOfModelIdsInDataDir();
            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                // get model enties that have been identified by their Id
                for (int ctr = 0; ctr < allModelIds.Length; ctr++)
                {
                    var modelId = allModelIds[ctr];
                    Guid g;
                    if (Guid.TryParse(modelId, out g))
                    {
                        // Normalizes the id to Guid's default lower-case, hyphenated form, so a
                        // folder named in upper case or with braces still matches rows stored in
                        // that form.
                        modelId = g.ToString();
                        var modelEntry = context.ModelFiles.Where(a => a.Id == modelId).FirstOrDefault();

                        if (modelEntry == null)
                        {
                            // add an entry for this file
                            var cadFileBinary = vrData.GetCadFileBinary(modelId);
                            // An id with no existing CAD file gets no row and no log entry, so the
                            // check can be run again later.
                            if (cadFileBinary != null && cadFileBinary.Exists)
                            {
                                // The model's name is the CAD file name without its extension,
                                // e.g. "Bracket.stp" gives "Bracket".
                                modelEntry = new EFModels.FileConversion.ModelFile { Id = modelId, Name = Path.GetFileNameWithoutExtension(cadFileBinary.Name), FileSize = cadFileBinary.Length, CreatedDate = cadFileBinary.CreationTime, ModifiedDate = cadFileBinary.LastWriteTime };
                                context.ModelFiles.Add(modelEntry);
                                // Saving after each addition commits it right away, so if a later
                                // item fails, the rows already added stay in the database.
                                context.SaveChanges();

                                var logString = string.Format("Found model '{0}' with Id {1}", modelEntry.Name, modelEntry.Id);
                                // Records each discovered model in the usage log under the
                                // "DatabaseUpdate" category.
                                UsageLogHelper.AddUsageLogEntry("DatabaseUpdate", "FindModelsInFileSystem", false, 2, null, logString);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same steps as the model check for experience files: Guid-named ids with no
        /// ExperienceFiles row get a row built from the file on disk.
        /// </summary>
        public static void CheckForExperiencesNotInDb()
        {
            var vrData = new VRData(System.Text.Encoding.UTF8);
            var allExperiencesIds = vrData.GetArrayOfExperienceIdsInDataDir();
            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                // get experience enties that have been identified by their Id
                for (int ctr = 0; ctr < allExperiencesIds.Length; ctr++)
                {
                    var experienceId = allExperiencesIds[ctr];
                    Guid g;
                    if (Guid.TryParse(experienceId, out g))
                    {
                        experienceId = g.ToString();
                        // The id was normalized above, so the lookup compares against the
                        // lower-case hyphenated Guid form.
                        var experienceEntry = context.ExperienceFiles.Where(a => a.Id == experienceId).FirstOrDefault();

                        if (experienceEntry == null)
                        {
                            // add an entry for this file
                            var cadFileBinary = vrData.GetExperienceFile(experienceId);
                            if (cadFileBinary != null && cadFileBinary.Exists)
                            {
                                experienceEntry = new EFModels.FileConversion.ExperienceFile()
                                {
                                    Id = experienceId,
                                    Name = Path.GetFileNameWithoutExtension(cadFileBinary.Name),
                                    FileSize = cadFileBinary.Length,
                                    CreatedDate = cadFileBinary.CreationTime,
                                    ModifiedDate = cadFileBinary.LastWriteTime
                                };
                                context.ExperienceFiles.Add(experienceEntry);
                                context.SaveChanges();

                                var logString = string.Format("Found experience '{0}' with Id {1}", experienceEntry.Name, experienceEntry.Id);
                                // This entry uses the category spelling "DataBaseUpdate" and the
                                // action "FindModelsInFileSystem", which differ from the model
                                // check's log entry.
                                UsageLogHelper.AddUsageLogEntry("DataBaseUpdate", "FindModelsInFileSystem", false, 2, null, logString);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same steps for external scenes, adding an ExternalScenes row for each
        /// Guid-named scene file with no row.
        /// </summary>
        public static void CheckForExternalScenesNotInDb()
        {
            var vrData = new VRData(System.Text.Encoding.UTF8);
            var allExternalSceneIds = vrData.GetArrayOfExternalSceneIdsInDataDir();
            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                // get external scene entries that have been identified by their Id
                for (int ctr = 0; ctr < allExternalSceneIds.Length; ctr++)
                {
                    var externalSceneId = allExternalSceneIds[ctr];
                    Guid g;
                    if (Guid.TryParse(externalSceneId, out g))
                    {
                        externalSceneId = g.ToString();
                        var externalSceneEntry = context.ExternalScenes.Where(a => a.Id == externalSceneId).FirstOrDefault();

                        if (externalSceneEntry == null)
                        {
                            // add an entry for this file
                            var cadFileBinary = vrData.GetExternalSceneFile(externalSceneId);
                            // Scenes whose file is missing are skipped and are tried again on the
                            // next run.
                            if (cadFileBinary != null && cadFileBinary.Exists)
                            {
                                externalSceneEntry = new EFModels.ExternalScene
                                {
                                    Id = externalSceneId,
                                    Name = Path.GetFileNameWithoutExtension(cadFileBinary.Name),
                                    FileSize = cadFileBinary.Length,
                                    CreatedDate = cadFileBinary.CreationTime,
                                    ModifiedDate = cadFileBinary.LastWriteTime
                                };
                                context.ExternalScenes.Add(externalSceneEntry);
                                context.SaveChanges();

                                var logString = string.Format("Found external scene '{0}' with Id {1}", externalSceneEntry.Name, externalSceneEntry.Id);
                                UsageLogHelper.AddUsageLogEntry("DataBaseUpdate", "FindModelsInFileSystem", false, 2, null, logString);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each Guid-named model folder under DataDir/VRData, passes every file not filtered
        /// out below to SaveModelOutputFileInfo with a format label. This method does not check for
        /// existing records itself, so each qualifying file is passed on and logged on every run.
        /// </summary>
        public static void CheckForAdditionalOutputFilesNotInDb()
        {
            var vrData = new VRData(System.Text.Encoding.UTF8);
            var allModelIds = vrData.GetArrayOfModelIdsInDataDir();
            // Path.Combine throws ArgumentNullException if the DataDir setting is missing.
            var VRDataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData");
            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                // get model entries that have been identified by their Id
                for (int ctr = 0; ctr < allModelIds.Length; ctr++)
                {
                    var modelId = allModelIds[ctr];
                    Guid g;
                    if (Guid.TryParse(modelId, out g))
                    {
                        modelId = g.ToString();
                        var modelDir = Path.Combine(VRDataDir, modelId);
                        // Directory.GetFiles throws if a model id from the data directory has no
                        // folder at this path, which ends the whole scan.
                        var files = Directory.GetFiles(modelDir).ToArray();
                        foreach (var file in files)
                        {
                            var fileName = Path.GetFileNameWithoutExtension(file);
                            // The extension is lower-cased, so extension checks ignore case, but
                            // the file-name checks below are case-sensitive.
                            var ext = Path.GetExtension(file).ToLower();
                            // Skips the listed extensions and the FBX files named VRED, VRED_AO,
                            // ALIAS and MAYA; everything else counts as an additional output.
                            if (ext != ".bellelin" && // bellelin file
                                ext != ".gco" && // gco file
                                ext != ".bin" && // material file
                                ext != ".png" && // png file
                                ext != ".xml" && // log file
                                !(ext == ".fbx" && (fileName == "VRED" || fileName == "VRED_AO" || fileName == "ALIAS" || fileName == "MAYA"))) // FBX format file
                            {
                                var fileInfo = new FileInfo(file);
                                // Exists skips a file that was removed after the folder was
                                // listed.
                                if (fileInfo != null && fileInfo.Exists)
                                {
                                    var theFileName = Path.GetFileName(file);
                                    var theFileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);

                                    // Only the FBX-style base names in this list keep their name
                                    // as the format label; any other file gets a label taken from
                                    // its extension.
                                    if (theFileNameWithoutExtension != "FBX_DEFAULT" && // FBX format file
                                        theFileNameWithoutExtension != "FBX_UNREAL" && // FBX format file
                                        theFileNameWithoutExtension != "FBX" && // FBX format file
                                        theFileNameWithoutExtension != "VRED" && // FBX format file
                                        theFileNameWithoutExtension != "VRED_AO" && // FBX format file
                                        theFileNameWithoutExtension != "ALIAS" && // FBX format file
                                        theFileNameWithoutExtension != "MAYA")  // FBX format file
                                    {
                                        // The label is the upper-case extension without its dot,
                                        // e.g. "mesh.obj" gives "OBJ", while "FBX_UNREAL.fbx"
                                        // keeps "FBX_UNREAL"; a file with no extension gets an
                                        // empty label.
                                        theFileNameWithoutExtension = ext.StartsWith(".") ? ext.Substring(1).ToUpper() : ext.ToUpper();
                                    }

                                    // Passes the model id, the file name with extension, the full
                                    // path and the format label computed above.
                                    SaveModelOutputFileInfo(modelId, theFileName, file, theFileNameWithoutExtension);

                                    // Logs the file's base name and model id under the
                                    // "FindAdditionalOutputsInFileSystem" action for each file
                                    // passed on.
                                    var logString = string.Format("Found output file '{0}' for model {1}", Path.GetFileNameWithoutExtension(file), modelId);
                                    UsageLogHelper.AddUsageLogEntry("DataBaseUpdate", "FindAdditionalOutputsInFileSystem", false, 2, null, logString);
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
