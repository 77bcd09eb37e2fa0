/*
 * Exposes HTTP POST endpoints that create, edit, delete and bulk-import CD records and their links
 * to conversions. The first three share one pattern. They turn away non-admins and empty bodies,
 * read the body as form data, multipart or JSON into a name/value collection, and then work
 * through a fresh ApplicationDbContext for each request. A CD is a TheoremCd row, and the
 * conversions it provides are TheoremCdConversion join rows keyed by CD id and conversion id,
 * which each handler keeps in step with the CD. The import endpoint saves an uploaded multipart
 * file into its own temp folder; if the file is XML, it is parsed and handed to
 * FileConversionHelper to update the database. Successful changes write a usage-log entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Collections.Specialized;

using System.Data.Entity; // Needed to get access to DbContext level functions, such as SaveChanges
using System.Xml;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Models;

namespace DraroTra.Controllers
{
    public partial class FileConversionController : ApiController
    {
        /// <summary>
        /// Creates a CD from InstallationPath, ReleaseDate and zero or more ProvidesConversions
        /// ids. The CD's name is the last segment of the trimmed path: for example,
        /// "\"C:\\Cds\\Disc7\" " trims to C:\Cds\Disc7 and gives the name Disc7. Every conversion
        /// id is checked before anything is written, so one unknown id returns 400 and adds no
        /// rows. If a CD with that name already exists, the reply is 200 "CD already defined"
        /// instead of an error, so repeating a request adds nothing.
        /// </summary>
        [HttpPost]
        [Route("Cds/New")]
        [EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage AddNewCd(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // The role check runs before the body is read, so a request turned away here never has
            // its content parsed; any non-null response ends the request.
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            var contentTypeHeader = request.Content.Headers.ContentType;
            // MediaType holds the bare type without parameters such as charset, so the JSON
            // comparison below still matches when a charset is sent; a missing header becomes ""
            // and matches none of the branches.
            string contentType = contentTypeHeader != null && contentTypeHeader.MediaType != null ? contentTypeHeader.MediaType : "";

            NameValueCollection kvpCollection = null;
            // The body is tested as form data first, then multipart, then JSON; if none match,
            // kvpCollection stays null when it is passed to GetValuesFromNvc.
            if (request.Content.IsFormData())
            {
                kvpCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                kvpCollection = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                kvpCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            string InstallationPath = WebApiHelper.GetValuesFromNvc(kvpCollection, "InstallationPath").FirstOrDefault();
            string ReleaseDate = WebApiHelper.GetValuesFromNvc(kvpCollection, "ReleaseDate").FirstOrDefault();
            string[] ProvidesConversions = WebApiHelper.GetValuesFromNvc(kvpCollection, "ProvidesConversions");
            // DateTime.Parse uses the current culture and throws if ReleaseDate is missing or
            // unparseable, before any database work takes place.
            DateTime releaseDate = DateTime.Parse(ReleaseDate);
            if (InstallationPath != null)
            {
                // Strips quotes, apostrophes, spaces and tabs from both ends only, as left around
                // a copied path; characters inside the path are kept.
                InstallationPath = InstallationPath.Trim('\"', '\'', ' ', '\t');
            }
            string cdName = System.IO.Path.GetFileName(InstallationPath);
            using (ApplicationDbContext NewContext = new ApplicationDbContext())
            {
                bool goodConversionIds = true;
                // Blank ids are skipped rather than rejected, so empty entries in the submitted
                // list are tolerated.
                foreach (string convId in ProvidesConversions)
                {
                    if (string.IsNullOrWhiteSpace(convId))
                    {
                        continue;
                    }
                    // Runs one existence query per id and stops at the first id with no matching
                    // conversion.
                    if (!NewContext.TheoremConversions.Where(a => a.Id == convId).Any())
                    {
                        goodConversionIds = false;
                        break;
                    }
                }
                if (!goodConversionIds)
                {
                    response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response.Content = new StringContent("Invalid input");
                    return response;
                }
                // Duplicates are found by name alone, so two paths ending in the same folder name
                // count as the same CD.
                if (NewContext.TheoremCds.Where(a => a.Name == cdName).Any())
                {
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent("CD already defined", System.Text.Encoding.UTF8);
                    return response;
                }
                // The id is a new GUID string; this first SaveChanges stores the CD before any of
                // its join rows are created.
                TheoremCd theoremCd = new TheoremCd() { Id = Guid.NewGuid().ToString(), Name = cdName, InstallationPath = InstallationPath, ReleaseDate = releaseDate };
                NewContext.TheoremCds.Add(theoremCd);
                NewContext.SaveChanges();
                // Looks up each id again; blank ids find no row and are skipped, so only existing
                // conversions get a join row, and the second SaveChanges stores all the join rows
                // at once.
                foreach (string convId in ProvidesConversions)
                {
                    var cdConv = NewContext.TheoremConversions.Where(a => a.Id == convId).FirstOrDefault();
                    if (cdConv != null)
                    {
                        TheoremCdConversion cdc = new TheoremCdConversion() { TheoremCdId = theoremCd.Id, TheoremConversionId = cdConv.Id };
                        NewContext.TheoremCdConversions.Add(cdc);
                    }
                }
                NewContext.SaveChanges();
            }
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("CD successfully added", System.Text.Encoding.UTF8);
            // Logging happens only on the success path after the context is disposed; the 400 and
            // "already defined" returns write no log entry.
            string LogValue = string.Format("User {0} created CD '{1}'", User.Identity.GetUserId(), cdName);
            UsageLogHelper.AddUsageLogEntry("SettingsChange", "NewCd", true, 3, User.Identity.GetUserId(), LogValue);

            return response;
        }
        /// <summary>
        /// Updates the CD with the given Id, deriving name, path and release date the same way
        /// AddNewCd does, and then makes its join rows match the ProvidesConversions list exactly.
        /// Links in the list that are missing are added, and links not in the list are removed;
        /// unknown ids in the list are ignored. If no CD has that Id, nothing changes and no log is
        /// written, but the reply is still 200 "CD successfully updated".
        /// </summary>
        [HttpPost]
        [Route("Cds/Edit")]
        [EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage EditCd(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            var contentTypeHeader = request.Content.Headers.ContentType;
            string contentType = contentTypeHeader != null && contentTypeHeader.MediaType != null ? contentTypeHeader.MediaType : "";

            NameValueCollection kvpCollection = null;
            if (request.Content.IsFormData())
            {
                kvpCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                kvpCollection = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                kvpCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string Id = WebApiHelper.GetValuesFromNvc(kvpCollection, "Id").FirstOrDefault();

            string InstallationPath = WebApiHelper.GetValuesFromNvc(kvpCollection, "InstallationPath").FirstOrDefault();
            string ReleaseDate = WebApiHelper.GetValuesFromNvc(kvpCollection, "ReleaseDate").FirstOrDefault();
            string[] ProvidesConversions = WebApiHelper.GetValuesFromNvc(kvpCollection, "ProvidesConversions");
            DateTime releaseDate = DateTime.Parse(ReleaseDate);
            if (InstallationPath != null)
            {
                InstallationPath = InstallationPath.Trim('\"', '\'', ' ', '\t');
            }
            // No check is made here on whether another CD already has this name.
            string cdName = System.IO.Path.GetFileName(InstallationPath);

            using (ApplicationDbContext NewContext = new ApplicationDbContext())
            {
                TheoremCd theoremCd = NewContext.TheoremCds.Where(a => a.Id == Id).FirstOrDefault();
                if (theoremCd != null)
                {
                    theoremCd.Name = cdName;
                    theoremCd.InstallationPath = InstallationPath;
                    theoremCd.ReleaseDate = releaseDate;

                    foreach (string convId in ProvidesConversions)
                    {
                        TheoremConversion tc = NewContext.TheoremConversions.Where(a => a.Id == convId).FirstOrDefault();
                        if (tc != null)
                        {
                            // Looks for an existing link between this CD and conversion, so an id
                            // that is already linked adds no second row.
                            TheoremCdConversion cdc = NewContext.TheoremCdConversions.Where(a => a.TheoremConversionId == tc.Id && a.TheoremCdId == theoremCd.Id).FirstOrDefault();
                            if (cdc == null)
                            {
                                cdc = new TheoremCdConversion() { TheoremCdId = theoremCd.Id, TheoremConversionId = tc.Id };
                                NewContext.TheoremCdConversions.Add(cdc);
                                // Saving inside the loop makes a new link visible to the lookup
                                // above on later passes, so an id listed twice still adds only one
                                // row.
                                NewContext.SaveChanges();
                            }
                        }
                    }
                    // Runs after the additions, so links saved just now are included; a link whose
                    // conversion id is not in the list is marked for removal. The final
                    // SaveChanges applies these removals together with the field changes. Example:
                    // with links {A, B} and a list {B, C}, C is added above and A is removed here,
                    // which leaves {B, C}.
                    foreach (TheoremCdConversion tc in NewContext.TheoremCdConversions.Where(a => a.TheoremCdId == theoremCd.Id))
                    {
                        if (!ProvidesConversions.Contains(tc.TheoremConversionId))
                        {
                            NewContext.TheoremCdConversions.Remove(tc);
                        }
                    }
                    NewContext.SaveChanges();
                    string LogValue = string.Format("User {0} edited CD '{1}'", User.Identity.GetUserId(), cdName);
                    UsageLogHelper.AddUsageLogEntry("SettingsChange", "EditCd", true, 3, User.Identity.GetUserId(), LogValue);
                }
            }
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("CD successfully updated", System.Text.Encoding.UTF8);

            return response;
        }
        /// <summary>
        /// Removes each CD whose id appears among the Id values, together with its join rows, in a
        /// single SaveChanges. Ids that match nothing count as zero and do not fail the request.
        /// The log records how many CD rows matched: for ids {X, Y} where only X exists, it logs
        /// "deleted 1 CDs".
        /// </summary>
        [HttpPost]
        [Route("Cds/Delete")]
        [EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage DeleteCd(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            var contentTypeHeader = request.Content.Headers.ContentType;
            string contentType = contentTypeHeader != null && contentTypeHeader.MediaType != null ? contentTypeHeader.MediaType : "";

            NameValueCollection kvpCollection = null;
            if (request.Content.IsFormData())
            {
                kvpCollection = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                kvpCollection = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                kvpCollection = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            string[] Ids = WebApiHelper.GetValuesFromNvc(kvpCollection, "Id");

            using (ApplicationDbContext NewContext = new ApplicationDbContext())
            {
                int numberCdsDeleted = 0;
                foreach (string cdId in Ids)
                {
                    var theoremCdSet = NewContext.TheoremCds.Where(a => a.Id == cdId);
                    // Count runs its own query before the removal is saved, so the total counts
                    // the rows that existed when each id was handled.
                    numberCdsDeleted += theoremCdSet.Count();
                    NewContext.TheoremCds.RemoveRange(theoremCdSet);
                    // Join rows are matched by CD id directly, so they are cleared even when no CD
                    // row has that id.
                    NewContext.TheoremCdConversions.RemoveRange(NewContext.TheoremCdConversions.Where(a => a.TheoremCdId == cdId));
                }
                NewContext.SaveChanges();
                string LogValue = string.Format("User {0} deleted {1} CDs", User.Identity.GetUserId(), numberCdsDeleted);
                UsageLogHelper.AddUsageLogEntry("SettingsChange", "DeleteCd", true, 3, User.Identity.GetUserId(), LogValue);
            }
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("CDs successfully deletes", System.Text.Encoding.UTF8);

            return response;
        }

        /// <summary>
        /// Accepts a multipart upload from an admin. If the first saved file has an .xml extension,
        /// it is parsed and passed to FileConversionHelper.ReadXmlDocumentAndUpdateDatabase. The
        /// checks run in this order: anonymous user, empty content, non-multipart content (415),
        /// then non-admin (403). The reply body is the JSON form of the "files" table built below.
        /// The status is 400 when the XML cannot be parsed, and 500 when the upload task faults or
        /// is cancelled or an exception escapes.
        /// </summary>
        [HttpPost]
        [Route("Cds/Import")]
        [EnableCorsAttribute("*", "*", "*", "ETag")]
        public async Task<HttpResponseMessage> ReceiveCDInfo(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // The anonymous check comes first; a signed-in user without the Admin role gets the
            // 403 response further down instead.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) { return response; }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            // Check if the request contains multipart/form-data.
            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }
            if (!User.IsInRole("Admin"))
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
                response.Content = new StringContent("Please log in with an account with sufficient privileges", System.Text.Encoding.UTF8);
                return response;
            }
            try
            {
                // Uploads are stored under a "Temp" folder inside the DataDir app setting, which
                // is created the first time it is needed.
                string tempDirRoot = System.Configuration.ConfigurationManager.AppSettings["DataDir"];

                string path = Path.Combine(tempDirRoot, "Temp");
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = Path.Combine(tempDirRoot, "Temp");
                }
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                bool dirFound = false;
                string fileGuid;
                string newDir;

                // Find a unique name for the directory into which files will be submitted for examination
                do
                {
                    fileGuid = Guid.NewGuid().ToString();
                    newDir = Path.Combine(path, fileGuid);
                    dirFound = Directory.Exists(newDir);
                } while (dirFound);

                Directory.CreateDirectory(newDir);

                // The columns set the shape of each entry in the JSON reply: name, size, rows and
                // error.
                DataTable dt = new DataTable("files");
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add("size", typeof(int));
                dt.Columns.Add("rows", typeof(int));
                dt.Columns.Add("error", typeof(string));
                List<string> ls = new List<string>();

                // Read the form data and return an async task.
                var streamProvider = new CustomMultipartFormDataStreamProvider(newDir);

                // The continuation's return value becomes the method's result. Because it is
                // awaited inside the try, an exception thrown within the continuation also reaches
                // the catch below.
                return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(t =>
                {
                    if (!t.IsFaulted && !t.IsCanceled)
                    {
                        // Throw an error if the files weren't uploaded
                        if (streamProvider.FileData.Count <= 0)
                        {
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent("No files received", Encoding.UTF8);
                            return response;
                        }

                        // Only the first uploaded file is examined; any later parts are not read.
                        string fileNameFull = streamProvider.FileData[0].LocalFileName;
                        string spi_file_error = "";

                        bool success = true;
                        // The extension is lower-cased before comparing, so ".XML" also matches;
                        // any other extension skips parsing and leaves success true.
                        if (Path.GetExtension(fileNameFull).ToLower() == ".xml")
                        {
                            try
                            {
                                using (FileStream fs = new FileStream(fileNameFull, FileMode.Open, FileAccess.Read))
                                {
                                    XmlDocument xmlDoc = new XmlDocument();
                                    // A null XmlResolver stops Load from fetching external DTDs or
                                    // entities that the uploaded document refers to.
                                    xmlDoc.XmlResolver = null;
                                    xmlDoc.Load(fs);
                                    FileConversionHelper.ReadXmlDocumentAndUpdateDatabase(xmlDoc);
                                    success = true;
                                }
                                // The upload folder is deleted only after a successful load and
                                // database update; after an XmlException it stays on disk.
                                System.IO.Directory.Delete(newDir, true);
                            }
                            catch (XmlException)
                            {
                                success = false;
                            }
                        }
                        foreach (string fileResult in ls)
                        {
                            FileInfo finfo = new FileInfo(fileResult);
                            if (finfo.Exists)
                            {
                                DataRow dr = dt.NewRow();
                                dr["name"] = finfo.Name;
                                dr["size"] = finfo.Length;
                                if (!string.IsNullOrWhiteSpace(spi_file_error))
                                {
                                    dr["error"] = spi_file_error;
                                }
                                dt.Rows.Add(dr);
                            }
                        }
                        string json = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                        string LogValue = string.Format("User {0} uploaded setting success = {1}", User.Identity.GetUserId(), success);
                        UsageLogHelper.AddUsageLogEntry("ConvSettingsFileUpload", "FileUpload", true, 3, User.Identity.GetUserId(), LogValue);

                        // The JSON table is sent either way; success alone decides between 200 and
                        // 400.
                        response = new HttpResponseMessage(success ? HttpStatusCode.OK : HttpStatusCode.BadRequest);
                        response.Content = new StringContent(json, System.Text.Encoding.UTF8);

                        return response;
                    }
                    else
                    {
                        // On fault or cancel, the task's exception is written to the file log and
                        // a usage entry records the folder GUID and the first saved file name, if
                        // there is one. The reply is 500 with both flags appended to the message.
                        string taskError = String.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
                        ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                        // Report error to Server log
                        string arguments = string.Format("id={0} name={1}", fileGuid, streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : "");
                        UsageLogHelper.AddUsageLogEntry("WebDataFileUpload", "FileUploadFailed", true, 3, User.Identity.GetUserId(), arguments);
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent("Upload failed." + taskError, Encoding.UTF8);
                        return response;
                    }
                });
            }
            catch (Exception exc)
            {
                // Records the full exception text in the usage log under its own category, while
                // the client gets only a generic "Upload failed." message.
                string excData = ExceptionUtility.WriteExceptionToString(exc);
                UsageLogHelper.AddUsageLogEntry("WebDataFileUploadError", "Error", true, 2, User.Identity.GetUserId(), string.Format("Exception raised during upload handling. {0}", excData));
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent("Upload failed.", Encoding.UTF8);
                return response;
            }
        }
    }
}
