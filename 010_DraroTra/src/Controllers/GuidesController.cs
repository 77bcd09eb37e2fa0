/*
 * Serves the Guides web API: listing, describing, downloading, uploading, creating, editing and
 * deleting guide files, and reading their renderer recommendations. Listing and info calls get
 * DataTables from VRData and serialize them as JSON or XML, chosen from the Accept header.
 * Downloads check the caller's Permission column before streaming the file from disk. Uploads
 * stream a multipart body into a fresh GuideData/<guid> folder, validate the form, check folder
 * write permission, then either update an existing GuideFile row and move the file into that
 * guide's folder, or insert a new row whose Id is the folder name. Create, edit and delete calls
 * accept urlencoded form, multipart or JSON bodies parsed into one NameValueCollection, and they
 * place guides into folders through FolderHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using DormeVia;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using CsvHelper;
using Microsoft.AspNet.Identity;
using XmlWriter = System.Xml.XmlWriter;
using XmlWriterSettings = System.Xml.XmlWriterSettings;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFContext.Application;
using Microsoft.AspNet.Identity.EntityFramework;
using DraroTra.Logic;
using System.Web;
using System.Collections;
using System.Text.Json;
using DraroTra.EFMigrations;
using System.Web.Http.Cors;
using System.IO.Compression;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.Identity.Client;
using NodaTime;
using System.Web.Http.Results;
using Microsoft.Owin.Security.OpenIdConnect;
using DocumentFormat.OpenXml.Drawing.Diagrams;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Security.Principal;

namespace DraroTra.Controllers
{
	/// <summary>
	/// Collection of functions for listing, uploading, and downloading guides
	/// </summary>
	[RoutePrefix("Guides")]
	public class GuidesController : ApiController
	{
		/// <summary>
		/// Returns a list of file names for valid guide files accessible by the user
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		[HttpGet]
		[Route("")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnGuideFileList(HttpRequestMessage request)
		{
			// JSON is chosen only when some Accept entry has exactly the media type
			// application/json. A missing Accept header, or any other type such as text/json,
			// falls back to XML.
			string mimeType = "application/xml";
			if (request.Headers.Accept != null)
				if (request.Headers.Accept.Any(a => a.MediaType == "application/json"))
					mimeType = "application/json";
			
			// set up the user id value
			string userId = User.Identity.GetUserId();
			string userName = User.Identity.GetUserName();
			// Admin and SubAdmin share the admin listing path below, which does not receive the
			// canWrite filter.
			bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
			
			// -1 means "not supplied". The bootstrap-table parser overwrites these by ref when the
			// query carries them, and pagination is applied only when both startRow and
			// displayCount have moved off -1.
			int startRow = -1;
			int displayCount = -1;
			string sortName = "ModifiedDate";
			string sortOrder = "desc";
			string searchText = null;
			Dictionary<string, object> columnFilters = null;

			WebApiHelper.ParseBootstrapTableQueryValues(request,
					ref startRow, ref displayCount,
					ref sortName, ref sortOrder,
					ref searchText, ref columnFilters);
			
			// The defaults are applied again after parsing because the values go through by ref. A
			// blank sort value written back by the parser still falls back to newest-modified
			// first.
			if (string.IsNullOrWhiteSpace(sortName))
				sortName = "ModifiedDate";
			if (string.IsNullOrWhiteSpace(sortOrder))
				sortOrder = "desc";
			
			// Query keys below are matched case-insensitively (string.Compare with ignoreCase
			// true). Only the first occurrence of each key is used.
			var pairs = request.GetQueryNameValuePairs().ToArray();
			
			bool canWriteOnly = false;
			// canWrite counts only as the text "true" in any letter case. Values such as "1" or
			// "yes" leave canWriteOnly false.
			var canWrite = pairs.Where(a => string.Compare(a.Key, "canWrite", true) == 0).Select(a => a.Value).FirstOrDefault();
			if (canWrite != null && canWrite.ToLower() == "true")
				canWriteOnly = true;
			
			// ProjectId and FolderId are accepted as the same parameter, and whichever appears
			// first in the query wins. When neither is present, null is passed to the data layer.
			string folderId = pairs.Where(a => string.Compare(a.Key, "ProjectId", true) == 0
					|| string.Compare(a.Key, "FolderId", true) == 0)
					.Select(a => a.Value).FirstOrDefault();
			bool hideCommon = false;
			string sHideCommon = pairs.Where(a => string.Compare(a.Key, "HideCommon", true) == 0).Select(a => a.Value).FirstOrDefault();
			// TryParse leaves hideCommon false when the value is missing or is not a boolean
			// string.
			bool.TryParse(sHideCommon, out hideCommon);
			
			VRData vrD = new VRData(Encoding.UTF8);
			int totalMatches = 0;
			DataTable dt = null;
			// Admins get a listing without the canWrite flag. Everyone else gets the user-scoped
			// listing, which can be narrowed to writable guides. Both report the full match count
			// through totalMatches.
			if (isAdmin)
			{
				dt = vrD.GetGuideFileListDataTableAdmin(userId, startRow, displayCount, sortName, sortOrder, searchText, columnFilters,
						folderId, hideCommon, out totalMatches);
			}
			else
			{
				dt = vrD.GetGuideFileListDataTable(userId, startRow, displayCount, sortName, sortOrder, searchText, columnFilters,
						folderId, hideCommon, canWriteOnly, out totalMatches);
			}

			if (mimeType.Contains("application/json"))
			{
				// For example, startRow 20 with displayCount 10 gives paginate true, so
				// totalMatches is sent as the overall count for the pager. A request with no
				// paging values sends paginate false.
				bool paginate = (startRow != -1 && displayCount != -1);
				return WebApiHelper.DataTableToJsonResponse(dt, paginate, totalMatches, true);
			}
			else
			{
				bool paginate = (startRow != -1 && displayCount != -1);
				// The table name and the "Guide" row name are handed to the XML writer, giving an
				// ArrayOfGuide document with one Guide element per row.
				dt.TableName = "ArrayOfGuide";
				return WebApiHelper.DataTableToXmlResponse(dt, "Guide", true, paginate, totalMatches);
			}
		}


		/// <summary>
		/// Returns information about a guide in json format, rather than downloading the whole file.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="request"></param>
		/// <returns></returns>
		[HttpGet]
		[Route("{id}/info")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnGuideFileInfo(string id, HttpRequestMessage request)
		{
			// Same content negotiation as the listing: only an exact application/json Accept entry
			// switches the response away from XML.
			var mimeType = "application/xml";
			if (request.Headers.Accept != null)
				if (request.Headers.Accept.Any(a => a.MediaType == "application/json"))
					mimeType = "application/json";

			// set up the user id value
			var userId = User.Identity.GetUserId();
			var userName = User.Identity.GetUserName();
			bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
			
			IEnumerable<KeyValuePair<string, string>> pairs = request.GetQueryNameValuePairs().ToArray();
			
			VRData vrD = new VRData(Encoding.UTF8);
			DataTable dt = null;
			// The id is passed on as received, without the GUID normalization that the download
			// endpoint applies. The returned table carries the caller's Permission for this guide.
			dt = vrD.GetSingleGuideFileInfoDataTable(userId, id);
			// No row means the guide is unknown to this lookup, so 404 is returned before any
			// permission check.
			if (dt.Rows.Count == 0)
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			
			// The Permission column is read only when exactly one row comes back. The value "None"
			// yields 403, and any other value lets the info through.
			if (dt.Rows.Count == 1)
			{
				var permission = dt.Rows[0]["Permission"] as string;
				if (permission == "None")
				{
					return new HttpResponseMessage(HttpStatusCode.Forbidden);
				}
			}
			
			if (mimeType.Contains("application/json"))
			{
				// The info response is never paginated, so the row count itself is reported as the
				// total.
				return WebApiHelper.DataTableToJsonResponse(dt, false, dt.Rows.Count, true);
			}
			else
			{
				dt.TableName = "ArrayOfGuide";
				return WebApiHelper.DataTableToXmlResponse(dt, "Guide", true, false, dt.Rows.Count);
			}
		}


		/// <summary>
		/// Returns a specific guide file from the server after checking user permissions.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		[HttpHead]
		[HttpGet]
		[Route("{id}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnGuideFile(string id)
		{
			// Normalizes the id to lowercase hyphenated form before any lookup. For example,
			// "{AB12CD34-0000-0000-0000-00000000000F}" becomes
			// "ab12cd34-0000-0000-0000-00000000000f". Text that is not a GUID gives 404 without
			// touching the database.
			if (Guid.TryParse(id, out var id_g))
				id = id_g.ToString();
			else
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			
			VRData vrD = new VRData(Encoding.UTF8);
			// Uses the same per-user info lookup as the info endpoint, so downloads obey the same
			// Permission rule.
			DataTable infoDt = vrD.GetSingleGuideFileInfoDataTable(User.Identity.GetUserId(), id);
			if (infoDt == null || infoDt.Rows.Count == 0)
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			
			if (infoDt.Rows.Count == 1)
			{
				var permission = infoDt.Rows[0]["Permission"] as string;
				if (permission == "None")
				{
					return new HttpResponseMessage(HttpStatusCode.Forbidden);
				}
			}
			
			// The file is resolved only after the permission check passes. A null result, or a
			// path that no longer exists on disk, gives 404.
			FileInfo fi = vrD.GetGuideFile(id);
			
			if (fi == null || !fi.Exists)
			{
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			}

			// setup cache-control header
			string fileName = null;
			// A private Cache-Control tells shared caches not to store a file that depends on the
			// user's permissions.
			var cc = new CacheControlHeaderValue();
			cc.Private = true;
			
			// The file is served as generic binary. This method handles both GET and HEAD, and
			// both share the same helper call.
			var at = new MediaTypeHeaderValue("application/octet-stream");
			var customHeaders = new Dictionary<string, string>();
			var response = WebApiHelper.ReturnFileAsHttpResponse(Request, fi, fileName, cc, at, customHeaders);
			// Only successful responses are recorded as model access events, together with the
			// guide id and the file's name on disk.
			if (response.IsSuccessStatusCode)
				UsageLogHelper.RecordModelAccessEvent(User.Identity.GetUserId(), id, fi.Name);
			return response;
		}

		/// <summary>
		/// Takes in an uploaded guide file, ownership information, and the id of a layout.
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		[HttpPost]
		[Route("")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public async Task<HttpResponseMessage> ReceiveUploadedGuide(HttpRequestMessage request)
		{
			HttpResponseMessage response = null;
			var results = new List<HttpResponseMessage>();

			// Check to ensure user is logged in
			response = WebApiHelper.RedirectAnonymousUsers(User);
			if (response != null)
				return response;
			
			response = WebApiHelper.RedirectNullContent(request);
			if (response != null)
				return response;
			
			// Check to ensure user is logged in
			response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[]
			{
				"Admin",
				"CadFileUploader",
				"SubAdmin"
			});
			if (response != null)
				return response;
			

			// Make sure the request contains mime multipart content
			if (!request.Content.IsMimeMultipartContent())
			{
				response = new HttpResponseMessage(System.Net.HttpStatusCode.UnsupportedMediaType);
				response.Content = new StringContent("MimeType must be multipart/form-data");
				return response;
			}

			// We initially create a new folder for the uploaded guide, passing it into the stream provider,
			// which will place the file in that folder once complete.
			string dataDir = ConfigurationManager.AppSettings["DataDir"];
			string guideDataDir = System.IO.Path.Combine(dataDir, "GuideData");
			if (!Directory.Exists(guideDataDir))
				Directory.CreateDirectory(guideDataDir);

			string userId = User.Identity.GetUserId();
			
			// Create a unique random folder name for storing the file during the upload
			string newDir;
			string fileGuid;
			bool directoryExists = false;
			// Picks a GUID whose folder does not exist yet. A collision is practically impossible,
			// so the loop normally runs once. fileGuid later becomes the Id of a new guide, so the
			// upload already sits in that guide's folder.
			do
			{
				fileGuid = Guid.NewGuid().ToString();
				newDir = System.IO.Path.Combine(guideDataDir, fileGuid);
				directoryExists = Directory.Exists(newDir);
			} while (directoryExists);
			Directory.CreateDirectory(newDir);
			
			// DataTable used for returning result files, not currently used or populated
			DataTable dt = new DataTable("files");
			dt.Columns.Add("name");
			dt.Columns.Add("size", typeof(int));
			dt.Columns.Add("info");
			dt.Columns.Add("error");

			var layoutMapping = new List<string>();

			// The provider writes each file part into newDir while the body is read, and collects
			// the plain form fields into FormData.
			var streamProvider = new CustomMultipartFormDataStreamProvider(newDir);

			// These are under the Content-Disposition header of each part. Example:
			// MIME-Version: 1.0
			// Content-Type:multipart/form-data; boundary="HVXYt9m5adpr_pWi8cIvy3YMJrmvU-r93Q"
			// --boundary
			// Content-Type: application/octet-stream
			// Content-Disposition: form-data; name="file"; filename="testCross.usdz"
			return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>(t =>
			{
				if (!t.IsFaulted && !t.IsCanceled)
				{
					var form = streamProvider.FormData;
					// FirstOrDefault means only the first value of a repeated field is used.
					// Folder, Layout and Id go through the GUID-aware reader, while Name,
					// Description and the flags are read as plain text.
					var guideName = form.GetValuesFromNvc("Name").FirstOrDefault();
					var guideDescription = form.GetValuesFromNvc("Description").FirstOrDefault();
					var folderId = form.GetGuidValuesFromNvc("Folder").FirstOrDefault();
					var layoutGuid = form.GetGuidValuesFromNvc("Layout").FirstOrDefault();
					var guideId = form.GetGuidValuesFromNvc("Id").FirstOrDefault();
					var sOverwrite = form.GetValuesFromNvc("Overwrite").FirstOrDefault();
					var sLayoutOption = form.GetValuesFromNvc("LayoutOption").FirstOrDefault();
					bool overwrite = false;
					// Overwrite stays false when it is missing or is not a boolean string.
					bool.TryParse(sOverwrite, out overwrite);

					bool changeFolder = false;
					var sChangeFolder = form.GetValuesFromNvc("ChangeFolder").FirstOrDefault();
					// ChangeFolder accepts boolean text or the value "on" that an HTML checkbox
					// sends. The "on" comparison is case-sensitive, so "On" leaves it false.
					if (!bool.TryParse(sChangeFolder, out changeFolder))
						if (sChangeFolder != null && string.Compare(sChangeFolder, "on") == 0)
							changeFolder = true;
					
					bool createNewLayout = false;
					bool useDefaultLayout = false;
					// LayoutOption is compared ignoring case. Any other value, including none,
					// means the Layout field must carry the layout id when a new guide is being
					// added.
					if (string.Compare(sLayoutOption, "new", true) == 0)
						createNewLayout = true;
					else if (string.Compare(sLayoutOption, "default", true) == 0)
						useDefaultLayout = true;
					
					/////////////////////////////
					// INPUT VALIDATION
					/////////////////////////////
					
					// There is at least 1 file, lets use multi-file support to get all special info
					// from the remaining parts of the multi-part form
					if (streamProvider.FileData.Count <= 0)
					{
						response = new HttpResponseMessage(HttpStatusCode.BadRequest);
						response.Content = new StringContent("No files received", System.Text.Encoding.UTF8);
						return response;
					}
					
					// Only the first file part is treated as the guide file, and its local path
					// drives the dates, size and storage location below.
					var localFileName = streamProvider.FileData[0].LocalFileName;
					
					// Check to make sure we have all the info we need
					var errorMessages = new List<string>();
					bool allDataValid = true;
					// Overwriting needs the Id of the guide to replace. A new guide instead needs
					// Folder, and needs Layout unless a layout option is given.
					if (overwrite && string.IsNullOrWhiteSpace(guideId))
					{
						errorMessages.Add("Id is required when overwriting a guide");
						allDataValid = false;
					}

					if (string.IsNullOrWhiteSpace(guideName))
					{
						errorMessages.Add("Name is required");
						allDataValid = false;
					}
					
					// Check to see if we should enforce minimal naming policies
					bool checkForValidFilename = false;
					// The name policy applies only when the RejectGuideIfNameIsInvalidFilename
					// setting parses as true. A missing or invalid setting disables it.
					bool.TryParse(ConfigurationManager.AppSettings["RejectGuideIfNameIsInvalidFilename"], out checkForValidFilename);
					if (checkForValidFilename)
					{
						string[] badCharacters;
						var testRandom = Guid.NewGuid();
						// The name is tested with a fresh GUID prefixed to it, so the check runs
						// on that combined string rather than on the bare name.
						if (!WebApiHelper.IsValidWindowsFilename(testRandom.ToString() + guideName, out badCharacters))
						{
							errorMessages.Add("Name must be usable as a valid Windows filename");
							allDataValid = false;
						}
					}
					
					// When overwriting, Folder is not required, because write permission is then
					// judged on the existing guide's current folder.
					if (!overwrite && string.IsNullOrWhiteSpace(folderId))
					{
						errorMessages.Add("Folder (id) is required");
						allDataValid = false;
					}
					
					if (!overwrite && !createNewLayout && !useDefaultLayout && string.IsNullOrWhiteSpace(layoutGuid))
					{
						errorMessages.Add("Layout (id) is required if we're not creating a new layout for this guide");
						allDataValid = false;
					}
					
					if (!allDataValid)
					{
						// The uploaded file is already on disk, so its temporary folder is removed
						// before the 400 reply. All messages are joined, e.g. "Name is required.
						// Folder (id) is required".
						Directory.Delete(newDir, true);
						response = new HttpResponseMessage(HttpStatusCode.BadRequest);
						var errorMessage = String.Join(". ", errorMessages);
						response.Content = new StringContent(errorMessage, System.Text.Encoding.UTF8);
						return response;
					}
				
					////////////////////////////
					// END INPUT VALIDATION
					////////////////////////////
					
					// Build up a FileInfo to capture dates
					var fi = new FileInfo(localFileName);
					
					string existingFolderId = null;
					// get the folder id containing thie guide
					if (overwrite && guideId != null)
					{
						using (var subContext = new ApplicationDbContext())
						{
							var testRecord = subContext.GuideFiles.Where(a => a.Id == guideId).Select(a => a.Id).Any();
							if (testRecord)
								existingFolderId = FolderHelper.GetItemFolderId(subContext, guideId);
						}
					}
					
					// Before adding to the databases, check for permission to write to that folder.
					bool userHasWritePermission = false;
					using (var permCheckContext = new ApplicationDbContext())
					{
						// Admin and SubAdmin pass by role. An overwrite is checked against the
						// guide's current folder, and a new guide against the posted Folder. The
						// >= comparison lets ReadWrite and any higher level through.
						if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
						{
							userHasWritePermission = true;
						}
						else if (overwrite)
						{
							userHasWritePermission = FolderHelper.GetFolderUserPermission(permCheckContext, existingFolderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite;
						}
						else
						{
							userHasWritePermission = FolderHelper.GetFolderUserPermission(permCheckContext, folderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite;
						}
					}

					if (!userHasWritePermission)
					{
						// A denial is logged as an Error. The temporary upload folder is then
						// deleted and 403 is returned, so nothing reaches the database.
						UsageLogHelper.AddUsageLogEntry("GuideUploadError", "PermissionDenied", true,
								(int)LogSeverity.Error, userId,
								$"User {User.Identity.GetUserName()} does " +
								$"not have permission to write to the folder {folderId}");

						Directory.Delete(newDir, true);
						response = new HttpResponseMessage(HttpStatusCode.Forbidden);
						response.Content = new StringContent("No permission to write to project, " +
								"file not uploaded.", System.Text.Encoding.UTF8);
						return response;
					}
					
					// The layout is resolved only after permission passes. layoutGuid reaches the
					// database only when a new GuideFile row is inserted; an overwrite of an
					// existing row leaves its ProductionLayoutId as it was.
					if (createNewLayout)
					{
						string layoutExperienceId = null;
						string experience1Type = "Guide";
						// The interpolation of a constant yields the fixed name "Factory Layout
						// for Guide". The new experience's id comes back through the ref argument.
						string experienceName1 = $"Factory Layout for {"Guide"}";
						ExperienceDataHelper.CreateFactoryLayoutExperience(experience1Type, experienceName1, null,
								false, null, ref layoutExperienceId);

						layoutGuid = layoutExperienceId;
					}
					else if (useDefaultLayout)
					{
						string defaultLayoutId = null;
						using (var subContext = new ApplicationDbContext())
						{
							// "default" takes the layout id stored under the
							// DefaultLayoutForGuidesExperienceId setting, instead of creating a
							// new experience.
							TesSettingsHelper.GetValueByName(subContext, "DefaultLayoutForGuidesExperienceId",
									ref defaultLayoutId);
						}

						layoutGuid = defaultLayoutId;
					}
					
					
					// One context is shared by the record update or insert, the recommendation
					// update and the folder placement that follow.
					using (var subContext = new ApplicationDbContext())
					{
						GuideFile guideFile = null;
						// The existing row is looked up only for overwrites, so a plain upload
						// always takes the insert branch.
						if (overwrite && guideId != null)
							guideFile = subContext.GuideFiles.Where(a => a.Id == guideId).FirstOrDefault();
						
						if (guideFile != null)
						{
							// record found, editing record
							UsageLogHelper.AddUsageLogEntry("GuideUpload", "Overwrite", true,
									(int) LogSeverity.Info, userId,
									$"Found existing Guide with given id");

							/////////////////////////////////////
							// Check Package Permissions
							var hasExistingOwnerRecord = subContext.GuideOwners.Any(a => a.GuideId == fileGuid && a.UserId == userId);
							bool userHasManagePermission = User.IsInRole("Admin");
							if (!userHasManagePermission)
							{
								// See if this folder is a private project folder, and if the given user is an owner of that project
								if (FolderHelper.IsProjectFolder(subContext, folderId))
								{
									userHasManagePermission = FolderHelper.GetFolderUserPermission(subContext, folderId, userId, true) == FolderHelper.FolderPermissionLevel.ReadWriteManage;
								}
								else
								{
									// Not a project folder, allow unless it is the common folder
									if (FolderHelper.GetCommonFolderId(subContext) != folderId)
										userHasManagePermission = true;
								}
							}

							bool enforceOwnerCheck = false;
							if (!hasExistingOwnerRecord && !userHasManagePermission && enforceOwnerCheck)
							{
								UsageLogHelper.AddUsageLogEntry("GuideUploadError", "PermissionDenied", true,
										(int)LogSeverity.Error, userId,
										$"User {User.Identity.GetUserName()} has permission to write to the folder {folderId} but is not the guide's owner");

								Directory.Delete(newDir, true);
								response = new HttpResponseMessage(HttpStatusCode.Forbidden);
								response.Content = new StringContent("Only guide owner can edit, " +
										"file not uploaded.", System.Text.Encoding.UTF8);
								return response;
							}
			
							// An overwrite refreshes only the modified date, ModifiedBy and file
							// size. Name, Description and layout from the form are not applied to
							// the existing row.
							guideFile.ModifiedDate = fi.LastWriteTime;
							guideFile.ModifiedBy = userId;
							guideFile.FileSize = fi.Length;
							subContext.SaveChanges();
							// Check Package Permissions
							/////////////////////////////////////
						}
						else
						{
							// record missing, adding new record
							if (overwrite)
							{
								UsageLogHelper.AddUsageLogEntry("GuideUpload", "Overwrite", true,
										(int) LogSeverity.Info, userId,
										$"Existing Guide not found with given Id, will save as a new Guide");
								overwrite = false;
							}
							
							// The new row's Id is the temporary folder name, so the uploaded file
							// is already stored under GuideData/<Id> and needs no move.
							guideFile = new GuideFile
							{
								Id = fileGuid,
								Name = guideName,
								Description = guideDescription,
								CreatedDate = fi.CreationTime,
								ModifiedDate = fi.LastWriteTime,
								FileSize = fi.Length,
								ProductionLayoutId = layoutGuid,
								CreatedBy = userId,
								ModifiedBy = userId
							};
							subContext.GuideFiles.Add(guideFile);
							// The guide row is saved before its GuideOwner row is added, each with
							// its own SaveChanges. The uploading user becomes the recorded owner.
							subContext.SaveChanges();
							
							// Add owner of this file to the GuideOwner table
							var guideOwner = new GuideOwner() { GuideId = fileGuid, UserId = userId };
							subContext.GuideOwners.Add(guideOwner);
							subContext.SaveChanges();
						}


						////////////////////////////////////
						// Manage File Upload Locations

						// We upload the file to a folder named with the uniqueish name
						// the client first sent to us. If we are overwriting, the file is moved
						// to the original folder that is associated with our guide, which overwrites
						// the original guide. If we are adding a new guide, the folder name from the
						// client is used as the new guide's id.
						if (overwrite && guideFile != null && guideFile.Id != fileGuid)
						{
							var destDir = System.IO.Path.Combine(guideDataDir, guideFile.Id);
							// The file keeps its uploaded name inside the existing guide's folder.
							var destFilename = System.IO.Path.Combine(destDir, System.IO.Path.GetFileName(localFileName));

							// Up to 10 attempts, 250 ms apart, wait out about 2.5 seconds of I/O
							// errors, such as a file still held open while the old guide is being
							// read.
							int simultaneousDownloadWaitTries = 0;
							int simultaneousDownloadWaitMaxTries = 10;
							bool fileCopiedSuccessfully = false;

							while (!fileCopiedSuccessfully && simultaneousDownloadWaitTries < simultaneousDownloadWaitMaxTries)
							{
								try
								{
									// The guide's folder is deleted and recreated, so the old file
									// is replaced by the new one rather than merely added next to
									// it.
									if (Directory.Exists(destDir))
										Directory.Delete(destDir, true);

									Directory.CreateDirectory(destDir);
									System.IO.File.Copy(localFileName, destFilename);
									// The flag is set before the temporary folder is removed, so
									// an error in that removal ends the loop without copying
									// again.
									fileCopiedSuccessfully = true;
									Directory.Delete(newDir, true);
								}
								catch
								{
									simultaneousDownloadWaitTries++;
									System.Threading.Thread.Sleep(250);
								}
							}

							// This 500 comes after the GuideFile row has already been saved with
							// the new size and dates.
							if (!fileCopiedSuccessfully)
							{
								response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
								response.Content = new StringContent("Upload failed, the guide file could not be placed.", System.Text.Encoding.UTF8);
								return response;
							}

							// new id must be guid used for folder, and persist over session
							fileGuid = guideFile.Id;
						}
						
						// Manage File Upload Locations
						////////////////////////////////////


						///////////////////////////////
						// Find and parse renderer recommendations
						var formData = streamProvider.FormData;
						// Renderer recommendations come from the same form fields. An "Uploaded
						// By" entry with the uploader's user name is appended before they are
						// saved for the guide.
						var recommendations1 = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);
						// Add the Uploader
						string uploader = User.Identity.GetUserName();
						recommendations1.Add(new KeyValuePair<string, string>("Uploaded By", uploader));
						

						// Update guide recommendations
						RendererRecommendationHelper.UpdateGuideRendererRecommendations(subContext, guideFile.Id, recommendations1, true);
						// Find and parse renderer recommendations
						///////////////////////////////
						
						/////////////////////////////////////////////
						// Optionally change folders
						if (changeFolder && overwrite)
						{
							var id = fileGuid;

							// The source is the guide's current folder, looked up by the posted
							// Id. The destination is the posted Folder.
							var sourceFolderId = FolderHelper.GetItemFolderId(subContext, guideId);
							var destFolderId = folderId;
							var destFolderName = FolderHelper.GetFolderName(subContext, destFolderId);
					
							// Verify current permissions on source and dest folder
							if (FolderHelper.GetFolderUserPermission(subContext, sourceFolderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite &&
									FolderHelper.GetFolderUserPermission(subContext, destFolderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite)
							{
								// The guide is assigned to the single destination folder, then its
								// project property is derived from that folder.
								FolderHelper.SetAsFolderContent(subContext, id, new []{destFolderId});
								FolderHelper.SetModelProjectPropertyBasedOnFolder(subContext, id);
						
								string text = $"Guide {id} moved to folder {destFolderName}.";
						
								UsageLogHelper.AddUsageLogEntry("GuideEdit", "FolderChange", true, 
										(int) LogSeverity.Info, userId, 
										text);
							}
							else
							{
								// A failed move is logged at Info level only, and the upload still
								// answers 200.
								UsageLogHelper.AddUsageLogEntry("GuidelEdit", "FolderChangeFail", true, 
										(int) LogSeverity.Info, userId, 
										$"Lack of permissons");
							}
						}
						
						// INSERT new
						else if (!overwrite)
						{
							var id = fileGuid;
							var destFolderName = FolderHelper.GetFolderName(subContext, folderId);
							// Placement checks ReadWrite on the posted folder again, with no role
							// shortcut. When it fails, the guide row stays saved and only a log
							// entry records it.
							if (FolderHelper.GetFolderUserPermission(subContext, folderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite)
							{
								FolderHelper.SetAsFolderContent(subContext, id, new []{folderId});
								FolderHelper.SetModelProjectPropertyBasedOnFolder(subContext, id);
						
								string text = $"Guide {id} moved to folder {destFolderName}.";
						
								UsageLogHelper.AddUsageLogEntry("GuideEdit", "FolderChange", true, 
										(int) LogSeverity.Info, userId, 
										text);
							}
							else
							{
								UsageLogHelper.AddUsageLogEntry("GuidelEdit", "FolderChangeFail", true, 
										(int) LogSeverity.Info, userId, 
										$"Lack of permissons");
							}
						}
			
						// Optionally change folders
						/////////////////////////////////////////////
					}

					// The upload event records the final guide id and the uploaded file's name.
					UsageLogHelper.RecordFileUploadEvent(User.Identity.GetUserId(), fileGuid,
							System.IO.Path.GetFileName(localFileName));
					
					response = new HttpResponseMessage(HttpStatusCode.OK);
					response.Content = new StringContent("Guide uploaded successfully", System.Text.Encoding.UTF8);
					return response;
				}
				// The reply text concatenates the flags without a space, e.g. "Upload
				// failed.Faulted = True, Canceled = False".
				string filePathNames = $"Faulted = {t.IsFaulted}, Canceled = {t.IsCanceled}";
				ExceptionUtility.LogExceptionToFile(t.Exception, string.Format("upload fault/cancel"));
				
				response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
				response.Content = new StringContent("Upload failed." + filePathNames, System.Text.Encoding.UTF8);
				return response;
			});
		}
		

		/// <summary>
		/// Creates an empty new guide file to be filled in later with actual 
		/// upload (or different edit calls).
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		[HttpPost]
		[Route("New")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage NewGuide(HttpRequestMessage request)
		{
			HttpResponseMessage response = null;
			
			// Creation needs one of these roles. The role check runs before the empty-content
			// check.
			string[] adminRoles = new string[]
			{
				"Admin",
				"SubAdmin",
				"CadFileUploader"
			};
			
			// Check to ensure user is logged in
			response = WebApiHelper.RedirectUnlessInAnyListedRole(User, adminRoles);
			if (response != null)
				return response;
			
			response = WebApiHelper.RedirectNullContent(request);
			if (response != null)
				return response;
			
			string userId = User.Identity.GetUserId();
			
			// GuideData is created on first use, the same as in the upload path.
			string dataDir = ConfigurationManager.AppSettings["DataDir"];
			string guideDataDir = System.IO.Path.Combine(dataDir, "GuideData");
			if (!Directory.Exists(guideDataDir))
				Directory.CreateDirectory(guideDataDir);

			NameValueCollection formData = null;
			
			var contentType = request.Content.Headers.ContentType;
			// mimeType is empty when the body has no Content-Type, so such a body matches none of
			// the parsers below.
			string mimeType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";
			
			// Body formats are tried in order: urlencoded form, multipart fields, then JSON only
			// for the exact application/json type. Anything else leaves formData null.
			if (request.Content.IsFormData())
			{
				// Is form data
				formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			}
			else if (request.Content.IsMimeMultipartContent())
			{
				// Is multipart, but not file
				formData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
			}
			else if (mimeType == "application/json")
			{
				formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}
			

			var guideName = formData.GetValuesFromNvc("Name").FirstOrDefault();
			var guideDescription = formData.GetValuesFromNvc("Description").FirstOrDefault();
			var folderId = formData.GetGuidValuesFromNvc("Folder").FirstOrDefault();
			var layoutGuid = formData.GetGuidValuesFromNvc("Layout").FirstOrDefault();
			// Recommendations are parsed now but saved only after the guide record exists.
			var recommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);
			var sLayoutOption = formData.GetValuesFromNvc("LayoutOption").FirstOrDefault();
			bool createNewLayout = false;
			bool useDefaultLayout = false;
			if (string.Compare(sLayoutOption, "new", true) == 0)
				createNewLayout = true;
			else if (string.Compare(sLayoutOption, "default", true) == 0)
				useDefaultLayout = true;
			
			
			/////////////////////////////
			// INPUT VALIDATION
			/////////////////////////////
			
			// Check to make sure we have all the info we need
			var errorMessages = new List<string>();
			bool allDataValid = true;
			if (string.IsNullOrWhiteSpace(guideName))
			{
				errorMessages.Add("Name is required");
				allDataValid = false;
			}

			// Check to see if we should enforce minimal naming policies
			var checkForValidFilename = false;
			bool.TryParse(ConfigurationManager.AppSettings["RejectGuideIfNameIsInvalidFilename"], out checkForValidFilename);
			if (checkForValidFilename)
			{
				string[] badCharacters;
				var testRandom = Guid.NewGuid();
				if (!WebApiHelper.IsValidWindowsFilename(testRandom.ToString() + guideName, out badCharacters))
				{
					errorMessages.Add("Name must be usable as a valid Windows filename");
					allDataValid = false;
				}
			}
			
			if (string.IsNullOrWhiteSpace(folderId))
			{
				errorMessages.Add("Folder (id) is required");
				allDataValid = false;
			}

			// A layout id is required unless LayoutOption is "new" or "default", compared ignoring
			// case.
			if (!createNewLayout && !useDefaultLayout && string.IsNullOrWhiteSpace(layoutGuid))
			{
				errorMessages.Add("Layout (id) is required if we're not creating a new layout");
				allDataValid = false;
			}

			// Fields are validated before any file or record is created, so a 400 here leaves
			// nothing behind.
			if (!allDataValid)
			{
				response = new HttpResponseMessage(HttpStatusCode.BadRequest);
				var errorMessage = String.Join(". ", errorMessages);
				response.Content = new StringContent(errorMessage, System.Text.Encoding.UTF8);
				return response;
			}
			////////////////////////////
			// END INPUT VALIDATION
			////////////////////////////


			// Before adding to the databases, check for permission to write to that folder.
			bool userHasWritePermission = false;
			// Admin and SubAdmin pass by role. Other users need ReadWrite or higher on the posted
			// folder.
			using (var subContext = new ApplicationDbContext())
			{
				if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
				{
					userHasWritePermission = true;
				}
				else
				{
					userHasWritePermission = FolderHelper.GetFolderUserPermission(subContext, folderId, User.Identity.GetUserId()) >= FolderHelper.FolderPermissionLevel.ReadWrite;
				}
			}

			if (!userHasWritePermission)
			{
				UsageLogHelper.AddUsageLogEntry("GuideCreateError", "PermissionDenied", true,
						(int) LogSeverity.Error, User.Identity.GetUserId(),
						$"user {User.Identity.GetUserName()} does " +
						$"not have permission to write to the folder {folderId}");
				
				var message = "No permission to write to project, file not created.";
				response = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response.Content = new StringContent(message, System.Text.Encoding.UTF8);
				return response;
			}
			
			// Generate guide record
			string fileGuid = GuideHelper.CreateGuideFile(guideName, guideDescription, out string outFilePath);

			if (createNewLayout)
			{
				string layoutExperienceId = null;
				string experience1Type = "Guide";
				string experienceName1 = $"Factory Layout for {"Guide"}";
				ExperienceDataHelper.CreateFactoryLayoutExperience(experience1Type, experienceName1, null,
						false, null, ref layoutExperienceId);

				layoutGuid = layoutExperienceId;
			}
			else if (useDefaultLayout)
			{
				string defaultLayoutId = null;
				using (var subContext = new ApplicationDbContext())
				{
					TesSettingsHelper.GetValueByName(subContext, "DefaultLayoutForGuidesExperienceId",
							ref defaultLayoutId);
				}

				layoutGuid = defaultLayoutId;
			}
			
			using (var subContext = new ApplicationDbContext())
			{
				// The created file's timestamps and length fill the record, just as an uploaded
				// file's do.
				var fi = new FileInfo(outFilePath);
				var guideFile = new GuideFile
				{
					Id = fileGuid,
					Name = guideName,
					Description = guideDescription,
					CreatedDate = fi.CreationTime,
					ModifiedDate = fi.LastWriteTime,
					FileSize = fi.Length,
					ProductionLayoutId = layoutGuid,
					CreatedBy = userId,
					ModifiedBy = userId
				};
				subContext.GuideFiles.Add(guideFile);
				subContext.SaveChanges();
							
				// Add owner of this file to the GuideOwner table
				var guideOwner = new GuideOwner() { GuideId = fileGuid, UserId = userId };
				subContext.GuideOwners.Add(guideOwner);
				// The creator becomes the guide's recorded owner, saved after the GuideFile row.
				subContext.SaveChanges();
				
				// Add any renderer recommendations
				RendererRecommendationHelper.UpdateGuideRendererRecommendations(subContext, guideFile.Id, recommendations, true);
				
				var destFolderName = FolderHelper.GetFolderName(subContext, folderId);
				// Placement re-checks ReadWrite on the folder without the role shortcut. When it
				// fails, SetAsFolderContent is not called and only a log entry is written, while
				// the reply is still 200.
				if (FolderHelper.GetFolderUserPermission(subContext, folderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite)
				{
					FolderHelper.SetAsFolderContent(subContext, fileGuid, new []{folderId});
					FolderHelper.SetModelProjectPropertyBasedOnFolder(subContext, fileGuid);
						
					string text = $"Guide {fileGuid} moved to folder {destFolderName}.";
						
					UsageLogHelper.AddUsageLogEntry("GuideEdit", "FolderChange", true, 
							(int) LogSeverity.Info, userId, 
							text);
				}
				else
				{
					UsageLogHelper.AddUsageLogEntry("GuidelEdit", "FolderChangeFail", true, 
							(int) LogSeverity.Info, userId, 
							$"Lack of permissons");
				}
			}

			response = new HttpResponseMessage(HttpStatusCode.OK);
			response.Content = new StringContent("Guide created successfully");
			return response;
		}
		

		/// <summary>
		/// Edit guide information.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="request"></param>
		/// <returns></returns>
		[HttpPut]
		[Route("{id}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage EditGuideData(string id, HttpRequestMessage request)
		{
			HttpResponseMessage response = null;
			
			// An id that is not a GUID becomes null, which validation below reports as "(Guide) Id
			// is required".
			if (Guid.TryParse(id, out var id_g))
				id = id_g.ToString();
			else
				id = null;

			
			// Editing needs one of these roles. Write permission is then judged per folder further
			// down.
			string[] adminRoles = new string[]
			{
				"Admin",
				"SubAdmin",
				"CadFileUploader"
			};
			
			// Check to ensure user is logged in
			response = WebApiHelper.RedirectUnlessInAnyListedRole(User, adminRoles);
			if (response != null)
				return response;
			
			response = WebApiHelper.RedirectNullContent(request);
			if (response != null)
				return response;
			
			// Same body parsing as NewGuide: urlencoded, multipart fields, or JSON with the exact
			// media type.
			var contentType = request.Content.Headers.ContentType;
			string mimeType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";
			
			NameValueCollection formData = null;
			if (request.Content.IsFormData())
			{
				// Is form data
				formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			}
			else if (request.Content.IsMimeMultipartContent())
			{
				// Is multipart, but not file
				formData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
			}
			else if (mimeType == "application/json")
			{
				formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}

			var guideName = formData.GetValuesFromNvc("Name").FirstOrDefault();
			var guideDescription = formData.GetValuesFromNvc("Description").FirstOrDefault();
			string folderId = formData.GetGuidValuesFromNvc("Folder").FirstOrDefault();
			
			// A valid SubFolderId overrides Folder. For example, Folder=A and SubFolderId=B gives
			// folderId B, while SubFolderId "x" becomes null and A is kept.
			var subFolderId = formData.GetValuesFromNvc("SubFolderId").FirstOrDefault();
			if (Guid.TryParse(subFolderId, out var subFolderId_g))
				subFolderId = subFolderId_g.ToString();
			else
				subFolderId = null;
			if (subFolderId != null)
			{
				folderId = subFolderId;
			}
			
			var layoutGuid = formData.GetGuidValuesFromNvc("Layout").FirstOrDefault();
			string layoutOption = formData.GetValuesFromNvc("LayoutOption").FirstOrDefault();
			// All OwnerId values are kept, not just the first, and are handed to the owner update
			// below.
			string[] ownerIds = formData.GetGuidValuesFromNvc("OwnerId");
			bool changeFolder = false;
			var sChangeFolder = formData.GetValuesFromNvc("ChangeFolder").FirstOrDefault();
			// The same checkbox rule as uploads: boolean text or a case-sensitive "on".
			if (!bool.TryParse(sChangeFolder, out changeFolder))
				if (sChangeFolder != null && string.Compare(sChangeFolder, "on") == 0)
					changeFolder = true;

			/////////////////////////////
			// INPUT VALIDATION
			/////////////////////////////
			bool editPermissions = true;
			// Both options compare ignoring case. Unlike create, a Layout value is not required
			// here.
			bool createNewLayout = string.Compare(layoutOption, "new", true) == 0;
			bool useDefaultLayout = string.Compare(layoutOption, "default", true) == 0;
			
			var errorMessages = new List<string>();
			bool allDataValid = true;
			// Check to make sure we have all the info we need
			if (string.IsNullOrWhiteSpace(id))
			{
				errorMessages.Add("(Guide) Id is required");
				allDataValid = false;
			}

			if (string.IsNullOrWhiteSpace(guideName))
			{
				errorMessages.Add("Name is required");
				allDataValid = false;
			}

			// Check to see if we should enforce minimal naming policies
			var checkForValidFilename = false;
			bool.TryParse(ConfigurationManager.AppSettings["RejectGuideIfNameIsInvalidFilename"], out checkForValidFilename);
			if (checkForValidFilename)
			{
				string[] badCharacters;
				var testRandom = Guid.NewGuid();
				if (!WebApiHelper.IsValidWindowsFilename(testRandom.ToString() + guideName, out badCharacters))
				{
					errorMessages.Add("Name must be usable as a valid Windows filename");
					allDataValid = false;
				}
			}
			
			// Folder (or SubFolderId) is required even when ChangeFolder is off, although it is
			// then used only for the move.
			if (string.IsNullOrWhiteSpace(folderId))
			{
				errorMessages.Add("Folder (id) is required");
				allDataValid = false;
			}
			
			if (!allDataValid)
			{
				response = new HttpResponseMessage(HttpStatusCode.BadRequest);
				var errorMessage = String.Join(". ", errorMessages);
				response.Content = new StringContent(errorMessage, System.Text.Encoding.UTF8);
				return response;
			}
			
			string userId = User.Identity.GetUserId();
			// If we're creating a new layout, build a new experience from the asset system
			if (createNewLayout)
			{
				string layoutExperienceId = null;
				string experience1Type = "Guide";
				string experienceName1 = $"Factory Layout for {"Guide"}";
				ExperienceDataHelper.CreateFactoryLayoutExperience(experience1Type, experienceName1, null,
						false, null, ref layoutExperienceId);

				layoutGuid = layoutExperienceId;
			}
			else if (useDefaultLayout)
			{
				string defaultLayoutId = null;
				using (var subContext = new ApplicationDbContext())
				{
					TesSettingsHelper.GetValueByName(subContext, "DefaultLayoutForGuidesExperienceId",
							ref defaultLayoutId);
				}

				layoutGuid = defaultLayoutId;
			}

			// Lets update the record
			using (var subContext = new ApplicationDbContext())
			{
				// The guide's current folder decides the right to edit. The target folder is
				// checked only when moving.
				string oldFolderId = FolderHelper.GetItemFolderId(subContext, id);
				
				// Before adding to the databases, check for permission to write to that folder.
				// Check against the old folder; also check against the new folder if needed
				bool userHasFolderPermission = FolderHelper.GetFolderUserPermission(subContext, oldFolderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite;
				// Without ReadWrite on the current folder nothing is written, and the method still
				// answers 200.
				if (userHasFolderPermission)
				{
					var guideFile = subContext.GuideFiles.Where(a => a.Id == id).FirstOrDefault();
					// A missing GuideFile row skips the name and description update, but the owner
					// and recommendation updates below still run for the id.
					if (guideFile != null)
					{
						guideFile.Name = guideName;
						guideFile.Description = guideDescription;
						// With no Layout and no layout option, layoutGuid is null and the existing
						// ProductionLayoutId is kept.
						if (layoutGuid != null)
							guideFile.ProductionLayoutId = layoutGuid;
						subContext.SaveChanges();
					}

					if (editPermissions)
					{
						// update owners
						GuideHelper.UpdateGuideOwners(subContext, id, ownerIds);
					}
					
					// Update renderer recommendations if provided
					var recommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);
					// Unlike upload, no "Uploaded By" entry is added to the recommendations here.
					RendererRecommendationHelper.UpdateGuideRendererRecommendations(subContext, id, recommendations, true);


					/////////////////////////////////////////////
					// Move folders (projects)
					if (changeFolder)
					{
						// Despite its name, this holds the destination folder's name, which is
						// used in the move log message.
						var sourceFolderName = FolderHelper.GetFolderName(subContext, folderId);
						
						// Verify current permissions on source and dest folder
						if (FolderHelper.GetFolderUserPermission(subContext, oldFolderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite &&
								FolderHelper.GetFolderUserPermission(subContext, folderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite)
						{
							FolderHelper.SetAsFolderContent(subContext, id, new []{folderId});
							FolderHelper.SetModelProjectPropertyBasedOnFolder(subContext, id);
						
							string text = $"Guide {id} moved to folder {sourceFolderName}.";
						
							UsageLogHelper.AddUsageLogEntry("GuideEdit", "FolderChange", true, 
									(int) LogSeverity.Info, userId, 
									text);
						}
						else
						{
							UsageLogHelper.AddUsageLogEntry("GuidelEdit", "FolderChangeFail", true, 
									(int) LogSeverity.Info, userId, 
									$"Lack of permissons");
						}
					}
					// END move folders (projects)
					/////////////////////////////////////////////
				}
			}
			
			response = new HttpResponseMessage(HttpStatusCode.OK);
			response.Content = new StringContent("Guide edit successful", System.Text.Encoding.UTF8);
			return response;
		}
		

		/// <summary>
		/// Deletes the guide files with the ids provided.
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		[HttpDelete]
		[Route("")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage DeleteGuideFiles(HttpRequestMessage request)
		{
			HttpResponseMessage response = null;
			
			// Deletion needs one of these roles. Each guide is then checked against its own
			// folder, with no role shortcut.
			string[] adminRoles = new string[]
			{
				"Admin",
				"SubAdmin",
				"CadFileUploader"
			};
			
			// Check to ensure user is logged in
			response = WebApiHelper.RedirectUnlessInAnyListedRole(User, adminRoles);
			if (response != null)
				return response;
			
			response = WebApiHelper.RedirectNullContent(request);
			if (response != null)
				return response;
			
			var userId = User.Identity.GetUserId();
			
			// Extract some query values from the request
			var contentType = request.Content.Headers.ContentType;
			string mimeType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";
			
			NameValueCollection formData = null;
			if (request.Content.IsFormData())
			{
				// Is form data
				formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			}
			else if (request.Content.IsMimeMultipartContent())
			{
				// Is multipart, but not file (file uses different function; we expect the body to be form key/value pairs)
				formData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
			}
			else if (mimeType == "application/json")
			{
				formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}

			var guidIds = formData.GetValuesFromNvc("Id");
			var sDeleteLayout = formData.GetValuesFromNvc("DeleteLayout").FirstOrDefault();

			// Normalizes each id in place. Entries that are not GUIDs become null and are skipped
			// in the delete loop.
			int count = guidIds.Count();
			for (int i = 0; i < count; i++)
			{
				if (Guid.TryParse(guidIds[i], out var id_g))
					guidIds[i] = id_g.ToString();
				else
					guidIds[i] = null;
			}

			int deletedCount = 0;
			int insufficientPermissionsCount = 0;
			string dataDir = ConfigurationManager.AppSettings["DataDir"];
			string guideDataDir = System.IO.Path.Combine(dataDir, "GuideData");
			// Only try if some guid was correctly passed in
			if (count > 0)
			{
				using (var subContext = new ApplicationDbContext())
				{
					for (int i = 0; i < count; i++)
					{
						var guideId = guidIds[i];
						if (guideId != null)
						{
							// Check permissions on this guide
							string folderId = FolderHelper.GetItemFolderId(subContext, guideId);
							if (FolderHelper.GetFolderUserPermission(subContext, folderId, userId) < FolderHelper.FolderPermissionLevel.ReadWrite)
							{
								insufficientPermissionsCount++;
								continue;
							}
							
							// Delete the guide files
							var guideFiles = subContext.GuideFiles.Where(a => a.Id == guideId).ToArray();
							foreach (var guideFile in guideFiles)
							{
#pragma warning disable CA1305 // Specify IFormatProvider
								string deletedGuideLog = $"Guide Id={guideFile.Id} Name={guideFile.Name}";
								UsageLogHelper.AddUsageLogEntry("Guide", "Delete", true,
									(int) LogSeverity.Info, User.Identity.GetUserId(), deletedGuideLog);
#pragma warning restore CA1305 // Specify IFormatProvider
							}
							// The guide rows and their recommendation rows are saved for each
							// guide before its disk folder is touched. A failed save throws before
							// any file is deleted.
							subContext.GuideFiles.RemoveRange(guideFiles);
							guideFiles = null;
							
							// Delete any recommendation records from this element
							var recommendations = subContext.GuideRendererRecommendations.Where(a => a.GuideId == guideId).ToArray();
							subContext.GuideRendererRecommendations.RemoveRange(recommendations);
							recommendations = null;
							
							subContext.SaveChanges();

							// If we succeeded at deleting the database records, delete the actual files stored on disk
							
							// create path
							var fileDataDir = System.IO.Path.Combine(guideDataDir, guideId);
							
							// Remove the cached data (if any) for it
							if (Directory.Exists(fileDataDir))
								Directory.Delete(fileDataDir, true);
							
							// The count rises for every permitted id, even when no GuideFile row
							// matched it.
							deletedCount++;
						}
					}
					
					subContext.SaveChanges();
				}

				response = new HttpResponseMessage(HttpStatusCode.OK);
				// For example, three ids with one refused give "Deleted 2 guide(s). Insufficient
				// permissions to delete 1 guide(s)."
				string content = $"Deleted {deletedCount} guide(s).";
				
				if (insufficientPermissionsCount > 0)
					content = $"{content} Insufficient permissions to delete {insufficientPermissionsCount} guide(s).";
					
				response.Content = new StringContent(content, System.Text.Encoding.UTF8);
			}
			else
			{
				response = new HttpResponseMessage(HttpStatusCode.BadRequest);
				response.Content = new StringContent("Invalid input");
			}
			return response;
		}
		

		/// <summary>
		/// Returns renderer recommendations as attachements for guides
		/// </summary>
		/// <param name="id"></param>
		/// <param name="request"></param>
		/// <returns></returns>
		[HttpGet]
		[Route("{id}/RendererRecommendations")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnRenderRecommendationsForGuide(string id, HttpRequestMessage request)
		{
			HttpResponseMessage response = null;
			
			// Only anonymous users are turned away. No folder permission is checked before the
			// recommendations are returned.
			response = WebApiHelper.RedirectAnonymousUsers(User);
			if (response != null)
				return response;
			
			var mimeType = "application/xml";
			if (request.Headers.Accept != null)
				if (request.Headers.Accept.Any(a => a.MediaType == "application/json"))
					mimeType = "application/json";

			DataTable dt = null;
			using (var subContext = new ApplicationDbContext())
			{
				// The id is passed as received, without GUID normalization, and the table is built
				// before the context is disposed.
				dt = RendererRecommendationHelper.GetGuideRendererRecommendationsDataTable(subContext, id, true);
			}

			// Remove tracking Id from results
			dt.Columns.Remove("Id");
			dt.TableName = "ArrayOfRendererRecommendation";
			
			if (mimeType.Contains("application/json"))
			{
				// The response is not paginated, so 0 is passed as the total count.
				response = WebApiHelper.DataTableToJsonResponse(dt, false, 0, true);
			}
			else
			{
				response = WebApiHelper.DataTableToXmlResponse(dt, "RendererRecommendation", true, false, 0);
			}

			return response;
		}
	}
}
