namespace DraroTra.Controllers
{
	using Microsoft.AspNet.Identity;
	using Microsoft.AspNet.Identity.Owin;
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Configuration;
	using System.Data;
	using System.Data.Entity;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Net.Http.Formatting;
	using System.Net.Http.Headers;
	using System.Text;
	using System.Threading.Tasks;
	using System.Web;
	using System.Web.Http;
	using System.Web.Http.Cors;
	using DraroTra.EFContext.Application;
	using DraroTra.EFModels;
	using DraroTra.EFModels.FileConversion;
	using DraroTra.EFModels.FolderStructure;
	using DraroTra.Logic;
	using DraroTra.Models;
	using static DraroTra.Logic.JsonHelper;
	using static DraroTra.Logic.WebApiHelper;

    [RoutePrefix("ExternalScenes")]
	public class ExternalSceneController : ApiController
	{
		// GET: api/ExternalScene
		/// <summary>
		/// Return a list of External Scenes (models outside main TP DB)
		/// </summary>
		/// <param name="request">GET request</param>
		/// <returns>XML representation of data</returns>
		[Route("")]
		[HttpGet]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnExternalSceneList(HttpRequestMessage request)
		{
			// XML responses are deprecated, and will eventulaly be completely shunted
			string formatMediaType = "application/xml";
			// JSON is chosen only when an Accept entry is exactly application/json; otherwise the
			// response is XML.
			if (request.Headers.Accept != null)
			{
				if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
					formatMediaType = "application/json";
			}

			string userId = User.Identity.GetUserId();
			// Admins and SubAdmins get the full list; other users get what the data layer allows
			// for their userId.
			bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");

			// Params are passed from Bootstrap-table.js
			// single var = name in Bootstrap-table
			// Array var = Name in data.op.<var>. Example: if you see sort[1]=..., then var would be "sort"
			int limit = -1;
			int offset = -1;
			string order = "ModifiedDate";
			string sort = "desc";
			string search = null;
			Dictionary<string, object> filter = null;
			ParseBootstrapTableQueryValues(request, ref limit, ref offset, ref order, ref sort, ref search, ref filter);
			// Blank sort column or direction from the query falls back to newest-modified first.
			if (string.IsNullOrWhiteSpace(order))
			{
				order = "ModifiedDate";
			}

			if (string.IsNullOrWhiteSpace(sort))
			{
				sort = "desc";
			}

			VRData proc = new VRData(Encoding.UTF8);
			int totalRows = 0;
			DataTable dt = proc.GetExternalSceneListDataTable(userId, isAdmin, limit, offset, order, sort, search, filter, ref totalRows);

			// Allow reading as CRC rather than full data
			string prmCrcOnly = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
			bool crcOnly = false;
			if (prmCrcOnly == null)
				prmCrcOnly = "false";
			// Any crc_only value other than a parseable "true" returns the full data.
			if (Boolean.TryParse(prmCrcOnly, out crcOnly) && crcOnly)
			{
				return DataTableToSha1StringResponse(dt);
			}
			else
			{
				bool paginateResults;
				if (formatMediaType.Contains("application/json"))
				{
					// Pagination metadata is included only when both limit and offset were
					// supplied.
					paginateResults = limit != -1 && offset != -1;
					// JSON is 'data table body' only, and its format is defined in the Bootstrap-Table documentation
					return DataTableToJsonResponse(dt, paginateResults, totalRows);
				}
				else
				{
					bool suppressArrayOfSchema = false;
					paginateResults = limit != -1 && offset != -1;
					dt.TableName = "ArrayOfScene";
					return DataTableToXmlResponse(dt, "Scene", suppressArrayOfSchema, paginateResults, totalRows);
				}
			}
		}

		// GET: api/ExternalScenes/<guid>
		/// <summary>
		/// Retrieve file associated with a specified External Scene
		/// </summary>
		/// <param name="id">External Scene GUID</param>
		/// <param name="request">GET request</param>
		/// <returns>The External Scene file, or "not found" if it's not there for some reason</returns>
		[Route("{id}")]
		[HttpHead]
		[HttpGet]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnExternalSceneFile(string id, HttpRequestMessage request)
		{
			// This overrides missing User variable in GET contexts.  If I try to get 
			//  here by typing the URL in directly, User.Identity.AuthType is blank.
			// I haven't figured out why this happens, but it's easy to override.
			if (User == null)
			{
				// When User is null, the OWIN authentication principal is used, so the folder
				// checks below still see the caller.
				User = request.GetOwinContext().Authentication.User;
			}

			string userId = User.Identity.GetUserId();

			if (!Guid.TryParse(id, out Guid parsedGuid))
			{
				UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, null, "Id is not a valid GUID");
				// a valid guid can't refer to that database record.
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			}

			// Use lowercase GUID for the rest
			id = parsedGuid.ToString();

			VRData proc = new VRData(Encoding.UTF8);
			FileInfo moInfo = proc.GetExternalSceneFile(id);

			if (moInfo == null || !moInfo.Exists)
			{
				// File must have been moved or deleted.  I don't anticipate this might occur much.
				var response = new HttpResponseMessage(HttpStatusCode.NotFound);
				UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, moInfo?.Name, "File not found");
				return response;
			}

			// Maintainers: If this code gets more complicated, consider abstracting the
			//  folder content check as a function common across data types and put it in WebApiHelper.
			bool canAccess = false;
			// Admins and SubAdmins should always be able to read all external scenes
			if (User.Identity.IsAuthenticated && (User.IsInRole("Admin") || User.IsInRole("SubAdmin")))
			{
				canAccess = true;
			}
			else
			{
				// Check if the scene is in the common folder.  If yes, grant access
				using (ApplicationDbContext dbContext = new ApplicationDbContext())
				{
					Folder commonFolder = dbContext.Folders.Where(a => a.Name == "Common").FirstOrDefault();
					if (commonFolder != null)
					{
						if (dbContext.FolderContents.Where(a => a.FolderId == commonFolder.Id && a.ContentId == id).Any())
						{
							canAccess = true;
						}
					}

					// Even if not in common, allow access from any logged-in user if it's in the user's own folder
					if (User.Identity.IsAuthenticated && userId != null && !canAccess)
					{
						// Only the first folder owned by the user is checked.
						Folder userFolder = dbContext.Folders.Where(a => a.Owner == userId).FirstOrDefault();
						if (userFolder != null)
						{
							if (dbContext.FolderContents.Where(a => a.FolderId == userFolder.Id && a.ContentId == id).Any())
							{
								canAccess = true;
							}
						}
					}
				}
			}

			if (!canAccess)
			{
				UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, moInfo.Name, "User doesn't have access to containing folder");
				var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response.Content = new StringContent("Please log in with an account with sufficient privileges", Encoding.UTF8);
				return response;
			}

			string contentDispositionHeader = null;
			// User needs to be specified if a user's permissions can vary.
			CacheControlHeaderValue cacheControl = new CacheControlHeaderValue() { Private = true };
			// Default MIME type for generic binary file.
			MediaTypeHeaderValue moContentType = new MediaTypeHeaderValue("application/octet-stream");
			Dictionary<string, string> customHeaders = new Dictionary<string, string>();

			var httpResponse = WebApiHelper.ReturnFileAsHttpResponse(Request, moInfo, contentDispositionHeader, cacheControl, moContentType, customHeaders);
			if (httpResponse.IsSuccessStatusCode)
			{
				UsageLogHelper.RecordModelAccessEvent(User.Identity.GetUserId(), id, moInfo.Name);
			}

			return httpResponse;
		}

		// POST: api/ExternalScenes
		/// <summary>
		/// Upload an external scene file
		/// </summary>
		/// <returns></returns>
		[Route("")]
		[HttpPost]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public async Task<HttpResponseMessage> ReceiveExternalScene(HttpRequestMessage request)
		{
			HttpResponseMessage responseMessage = null;

			// Anonymous callers get a jQuery File Upload style JSON error so the upload widget can
			// show the message.
			responseMessage = RedirectAnonymousUsers(User);
			if (responseMessage != null)
			{
				DataTable errors = new DataTable("files");  // Name 'files' is the default for a new jQuery File Upload response
				errors.Columns.Add("name", typeof(string));
				errors.Columns.Add("size", typeof(int));
				errors.Columns.Add("jobId", typeof(int));
				errors.Columns.Add("error", typeof(string));
				DataRow newRow = errors.NewRow();
				newRow["error"] = "You are not logged in. Please log in with an account with sufficient privileges";
				errors.Rows.Add(newRow);
				string jsonString = JsonHelper.SerializeDataTableAsJsonString(errors, true, true);

				responseMessage = new HttpResponseMessage(HttpStatusCode.Forbidden);
				responseMessage.Content = new StringContent(jsonString, Encoding.UTF8);
				return responseMessage;
			}

			responseMessage = RedirectNullContent(request);
			if (responseMessage != null)
			{
				return responseMessage;
			}

			if (!request.Content.IsMimeMultipartContent())
			{
				responseMessage = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
				responseMessage.Content = new StringContent("MimeType must be multipart/form-data");
				return responseMessage;
			}

			// Uploads need Admin, SubAdmin or CadFileUploader; the denial is logged.
			if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin") && !User.IsInRole("CadFileUploader"))
			{
				string message = string.Format($"User does not have permission to upload files.");
				UsageLogHelper.AddUsageLogEntry("FileUpload", "Denied", true, 1, User.Identity.GetUserId(), message);
				DataTable errors = new DataTable("files");  // Name 'files' is the default for a new jQuery File Upload response
				errors.Columns.Add("name", typeof(string));
				errors.Columns.Add("size", typeof(int));
				errors.Columns.Add("jobId", typeof(int));
				errors.Columns.Add("error", typeof(string));
				DataRow newRow = errors.NewRow();
				newRow["error"] = "Your account '" + User.Identity.GetUserName() + "' is not permitted to upload files. Please log in with an account with sufficient privileges";
				errors.Rows.Add(newRow);
				string jsonString = JsonHelper.SerializeDataTableAsJsonString(errors, true, true);

				responseMessage = new HttpResponseMessage(HttpStatusCode.Forbidden);
				responseMessage.Content = new StringContent(jsonString, Encoding.UTF8);
				return responseMessage;
			}

			try
			{
				string dataDir = ConfigurationManager.AppSettings["DataDir"];
				string sceneDataDir = Path.Combine(dataDir, "ExternalSceneData");
				if (!Directory.Exists(sceneDataDir))
				{
					Directory.CreateDirectory(sceneDataDir);
				}
				var isChunk = false;
				// A request is treated as a chunk only when Content-Range carries both a byte
				// range and a total length; anything else takes the whole-file path.
				var chunkRange = request.Content.Headers.ContentRange;
				if (chunkRange != null && chunkRange.HasRange && chunkRange.HasLength)
				{
					isChunk = true;
				}
				if (!isChunk)
				{
					// Find a directory that doesn't exist to support multiple users, or one lengthy asynchronous upload
					// Find a GUID that doesn't collide with anything in the directory for files
					// Use pre-existing GUID folder inside output folder structure for uploads
					string fileGuid = null;
					string thisGuidDir = null;
					bool thisGuidExists = false;
					// Keep drawing GUIDs until one has no existing directory, so each upload gets
					// its own folder and the GUID doubles as the scene Id.
					do
					{
						fileGuid = Guid.NewGuid().ToString();
						thisGuidDir = Path.Combine(sceneDataDir, fileGuid);
						thisGuidExists = Directory.Exists(thisGuidDir);
					}
					while (thisGuidExists);
					Directory.CreateDirectory(thisGuidDir);

					DataTable dt = new DataTable("files");  // Name 'files' is the default for a new jQuery File Upload response
					dt.Columns.Add("name", typeof(string));
					dt.Columns.Add("size", typeof(int));
					dt.Columns.Add("jobId", typeof(int));
					dt.Columns.Add("error", typeof(string));
					var streamProvider = new CustomMultipartFormDataStreamProvider(thisGuidDir);
					// The continuation runs after the multipart body is fully written to disk; a
					// fault or cancel leads to the 500 branch rather than an exception.
					return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(t =>
					{
						if (!t.IsFaulted && !t.IsCanceled)
						{
							// Form data has other variables in it
							NameValueCollection fd = streamProvider.FormData;
							string sceneName = WebApiHelper.GetValuesFromNvc(fd, "Name").FirstOrDefault();
							string sceneDesc = WebApiHelper.GetValuesFromNvc(fd, "Description").FirstOrDefault();
							string[] folderIds = WebApiHelper.GetValuesFromNvc(fd, "Folders");

							if (streamProvider.FileData.Count <= 0)
							{
								responseMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
								responseMessage.Content = new StringContent("No files received", Encoding.UTF8);
								return responseMessage;
							}
							else
							{
								// Only the first file part becomes the scene; any further parts
								// stay on disk in the same folder without a database record.
								var movedPath = streamProvider.FileData[0].LocalFileName;
								UsageLogHelper.AddUsageLogEntry("FileUpload", "FileSaved", true, 2, User.Identity.GetUserId(), $"File {Path.GetFileName(movedPath)} uploaded by {User.Identity.GetUserName()} was saved with Id={fileGuid}.");
								FileInfo fileInfo = new FileInfo(movedPath);
								if (fileInfo.Exists)
								{
									DataRow row = dt.NewRow();
									row["name"] = fileInfo.Name;
									row["size"] = fileInfo.Length;
									dt.Rows.Add(row);
								}

								// Save DB record
								using (ApplicationDbContext dbContext = new ApplicationDbContext())
								{
									// Only permit one folder relationship for front end model, so take the first if multiple came in
									if (folderIds.Length > 1)
									{
										folderIds = folderIds.Take(1).ToArray();
									}
									FolderHelper.SetAsFolderContent(dbContext, fileGuid, folderIds);

									DateTime timestamp = DateTime.Now;
									ExternalScene newScene = new ExternalScene()
									{
										Id = fileGuid,
										CreatedDate = timestamp,
										ModifiedDate = timestamp,
										FileSize = fileInfo.Length,
										Name = sceneName ?? Path.GetFileNameWithoutExtension(fileInfo.Name),
										Description = sceneDesc
									};
									dbContext.ExternalScenes.Add(newScene);
									dbContext.SaveChanges();

									// Add conversion recommendations from upload form
									List<KeyValuePair<string, string>> recommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(fd);
									// The final true replaces any existing renderer
									// recommendations with those from the upload form.
									RendererRecommendationHelper.UpdateExternalSceneRendererRecommendations(dbContext, newScene.Id, recommendations, true);
								}

								// Success
								var resultJsonString = JsonHelper.SerializeDataTableAsJsonString(dt, true, true);
								responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
								responseMessage.Content = new StringContent(resultJsonString, Encoding.UTF8);
								return responseMessage;
							}
						}
						else
						{
							ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
							UsageLogHelper.RecordFileUploadFailEvent(User.Identity.GetUserId(), fileGuid, streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : "");
							DataRow newRow = dt.NewRow();
							newRow["error"] = "Upload failed.";
							dt.Rows.Add(newRow);
							string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt, true, true);

							responseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
							responseMessage.Content = new StringContent(jsonString, Encoding.UTF8);
							return responseMessage;
						}
					});
				}
				else
				{
					// Chunked upload.
					var partialUploadsDir = Path.Combine(dataDir, "PartialUploads");
					if (!Directory.Exists(partialUploadsDir))
					{
						Directory.CreateDirectory(partialUploadsDir);
					}

					DataTable dt = new DataTable("files");  // Name 'files' is the default for a new jQuery File Upload response
					dt.Columns.Add("name", typeof(string));
					dt.Columns.Add("size", typeof(long));
					dt.Columns.Add("error", typeof(string));
					var streamProvider = new MultipartFormDataStreamProvider(partialUploadsDir);
					return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(t =>
					{
						if (!t.IsFaulted && !t.IsCanceled)
						{
							// Form data has other variables in it
							NameValueCollection fd = streamProvider.FormData;
							string uploadFolder = WebApiHelper.GetValuesFromNvc(fd, "UploadFolder").FirstOrDefault();
							string targetUser = WebApiHelper.GetValuesFromNvc(fd, "UploadToUser").FirstOrDefault();
							if (targetUser == null)
							{
								targetUser = WebApiHelper.GetValuesFromNvc(fd, "ctl00$MainContent$UserDropdownList").FirstOrDefault();
							}
							string sceneName = WebApiHelper.GetValuesFromNvc(fd, "Name").FirstOrDefault();
							string sceneDesc = WebApiHelper.GetValuesFromNvc(fd, "Description").FirstOrDefault();
							string[] folderIds = WebApiHelper.GetValuesFromNvc(fd, "Folders");

							// uploadId to distinguish conflicting uploads of the same file at the same time
							string uploadStartTimeString = WebApiHelper.GetValuesFromNvc(fd, "StartTime").FirstOrDefault();

							if (streamProvider.FileData.Count <= 0)
							{
								UsageLogHelper.AddUsageLogEntry("FileUploadError", "File not found in request", true, 2, User.Identity.GetUserId());
								responseMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
								responseMessage.Content = new StringContent("No files received", Encoding.UTF8);
								return responseMessage;
							}

							string guessFileName = null;
							// The file name is taken in order of preference from filename*, then a
							// raw filename* parameter that needs RFC 5987 decoding, then plain
							// filename. It is used only in log messages.
							if (request.Content.Headers.ContentDisposition?.FileNameStar != null)
							{
								guessFileName = request.Content.Headers.ContentDisposition.FileNameStar.Trim('\"', '\'', ' ');
							}
							// Is not marked properly for some reason
							else if (request.Content.Headers.ContentDisposition?.Parameters.Where(a => string.Compare(a.Name, "filename*", true) == 0).Any() == true)
							{
								guessFileName = DecodeRfc5987(request.Content.Headers.ContentDisposition.Parameters
									.Where(a => string.Compare(a.Name, "filename*", true) == 0)
									.Select(a => a.Value)
									.FirstOrDefault());
							}
							else if (request.Content.Headers.ContentDisposition?.FileName != null)
							{
								guessFileName = request.Content.Headers.ContentDisposition.FileName.Trim('\"', '\'', ' ');
							}
							long contentLength = request.Content.Headers.ContentRange.Length ?? -1;
							long contentRangeFrom = request.Content.Headers.ContentRange.From ?? -1;
							long contentRangeTo = request.Content.Headers.ContentRange.To ?? -1;

							if (streamProvider.FileData.Count > 1)
							{
								UsageLogHelper.AddUsageLogEntry("FileUpload", "FileChunkSaved", true, 2, User.Identity.GetUserId(), $"Multiple files found in same upload request for {guessFileName}");
							}

							foreach (var fileData in streamProvider.FileData)
							{
								var origName = fileData.Headers.ContentDisposition.FileName.Trim('\"', '\'', ' ');

								// This part is sent with every piece, and with application/octet-stream instead of
								// Whatever the real type is, so just reuse the possibly blank value from the section
								//  containing the actual file part.
								long thisContentLength = fileData.Headers.ContentRange == null ? contentLength : (fileData.Headers.ContentRange.Length ?? -1);
								long thisContentRangeFrom = fileData.Headers.ContentRange == null ? contentRangeFrom : (fileData.Headers.ContentRange.From ?? -1);
								long thisContentRangeTo = fileData.Headers.ContentRange == null ? contentRangeTo : (fileData.Headers.ContentRange.To ?? -1);
								var tempFilePath = fileData.LocalFileName;
								UsageLogHelper.AddUsageLogEntry("FileUpload", "FileChunkSaved", true, 2, User.Identity.GetUserId(), $"Chunk of file {origName} (bytes {thisContentRangeFrom} to {thisContentRangeTo} of {thisContentLength}) uploaded by {User.Identity.GetUserName()}.");

								// A museum kiosk experience preset may specify an uploader user to associate with the file.  That will
								//  mean Admins can have the chance to differentiate uploads once they arrive, and non-admins won't
								//  be so easily able to mass-delete files not associated with them.
								if (uploadFolder == "User")
								{
									var manager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();
									var targetUserObj = manager.Users.Where(a => a.Id == targetUser).FirstOrDefault();
									if (targetUserObj == null)
									{
										UsageLogHelper.AddUsageLogEntry("FileUploadError", "InvalidUser", true, 2, User.Identity.GetUserId(), $"File chunk of {origName} was saved but couldn't find user with the supplied id {User.Identity.GetUserName()}. Job was not started in TPM");
										try
										{
											System.IO.File.Delete(tempFilePath);
										}
										catch { }
										DataRow newRow = dt.NewRow();
										newRow["error"] = "User not found, files not uploaded.";
										dt.Rows.Add(newRow);
										string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt, true, true);

										responseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
										responseMessage.Content = new StringContent(jsonString, Encoding.UTF8);
										return responseMessage;
									}
								}

								// Recreate the "post" data for the whole request
								StringBuilder sbPost = new StringBuilder();
								// Form fields are stored with each chunk as a query-string-like
								// text, skipping the ASP.NET WebForms state fields. Values are not
								// URL-encoded.
								foreach (string file in fd.AllKeys)
								{
									if (file == "__EVENTVALIDATION" ||
										file == "__VIEWSTATEGENERATOR" ||
										file == "__EVENTTARGET" ||
										file == "__EVENTARGUMENT" ||
										file == "__VIEWSTATE")
									{
										continue;
									}
									foreach (string fileValue in fd.GetValues(file))
									{
										if (sbPost.Length > 0)
											sbPost.Append("&");

										sbPost.AppendFormat("{0}={1}", file, fileValue);
									}
								}

								// Save uploaded chunk in database
								using (ApplicationDbContext dbContext = new ApplicationDbContext())
								{
									UploadedFileChunk ufc = new UploadedFileChunk()
									{
										Id = Path.GetFileNameWithoutExtension(tempFilePath),
										FileName = origName,
										FileSize = thisContentLength,
										RangeFrom = thisContentRangeFrom,
										RangeTo = thisContentRangeTo,
										ReceiveDate = DateTime.Now,
										UserId = User.Identity.GetUserId(),
										FormData = sbPost.ToString(),
										UploadInstanceId = uploadStartTimeString
									};
									dbContext.UploadedFileChunks.Add(ufc);
									dbContext.SaveChanges();

									// The actual chunks from this transaction session, in the right order, that will make up the entire file
									List<UploadedFileChunk> thisFilePieces = new List<UploadedFileChunk>();
									bool filePieceComplete = false;

									// All the chunks we have saved that match this file, will use the record saved above as the template.
									UploadedFileChunk[] chunks = dbContext.UploadedFileChunks.Where(a => a.FileName == ufc.FileName
										&& a.FileSize == ufc.FileSize
										&& a.UserId == ufc.UserId
										&& a.UploadInstanceId == ufc.UploadInstanceId)
										.OrderBy(a => a.RangeFrom)
										.ThenByDescending(a => a.ReceiveDate)
										.ToArray();

									// Walk forward from byte 0, linking chunks whose RangeFrom
									// equals the next expected offset, until the total FileSize is
									// reached or a gap is found.
									long contiguousFrom = 0;
									// The loop stops when a full file is found or when no chunk
									// starts at the current offset; contiguousFrom only grows, so
									// it cannot loop forever.
									while (contiguousFrom >= 0 && contiguousFrom < ufc.FileSize)
									{
										// Try to build the file up with chunks that seem to make sense with what we already have.
										UploadedFileChunk[] possibleChunks = chunks.Where(a => a.RangeFrom == contiguousFrom).ToArray();
										bool foundChunk = false;
										foreach (var possibleChunk in possibleChunks)
										{
											// Chunks we've recorded may not exist anymore if we repeatedly try to get the same chunk
											//  while others are still in progress and don't exist yet
											if (possibleChunk == null)
												break;

											var chunkFilePath = Path.Combine(partialUploadsDir, possibleChunk.Id);
											FileInfo chunkFileInfo = new FileInfo(chunkFilePath);
											// A chunk is used only if its file on disk exists and
											// its length matches its stated inclusive range; e.g.
											// RangeFrom 0, RangeTo 1048575 needs exactly 1048576
											// bytes. A chunk still being written fails this check
											// and is passed over.
											if (chunkFileInfo.Exists && chunkFileInfo.Length == possibleChunk.RangeTo + 1 - possibleChunk.RangeFrom)
											{
												// Ranges are inclusive, so the next expected chunk
												// starts one byte past RangeTo; e.g. after bytes
												// 0..1048575 the search continues at 1048576.
												contiguousFrom = possibleChunk.RangeTo + 1;
												foundChunk = true;
												thisFilePieces.Add(possibleChunk);
												break;
											}
										}
										if (!foundChunk)
										{
											// Give up, no complete file found yet.
											break;
										}
										// Reaching FileSize exactly marks the file as complete; a
										// chunk running past the end leaves contiguousFrom above
										// FileSize, which ends the loop without completion.
										if (contiguousFrom == ufc.FileSize)
										{
											// We have a file
											filePieceComplete = true;
											break;
										}
									}

									// An incomplete file still returns a row with name and size,
									// so the client sees the chunk as accepted and keeps sending.
									if (!filePieceComplete)
									{
										// still waiting for the rest
										DataRow newRow = dt.NewRow();
										newRow["name"] = ufc.FileName;
										newRow["size"] = ufc.FileSize;
										dt.Rows.Add(newRow);
										continue;
									}
									else
									{
										UsageLogHelper.AddUsageLogEntry("FileUpload", "AllChunksReceived", false, 2, null, $"All chunks of {guessFileName} have been received will reassemble.");

										// Use pre-existing GUID folder inside output folder structure for uploads
										// Find a GUID that doesn't collide with anything in the directory for files
										string fileGuid = null;
										string thisGuidDir = null;
										bool thisGuidExists = false;
										do
										{
											fileGuid = Guid.NewGuid().ToString();
											thisGuidDir = Path.Combine(sceneDataDir, fileGuid);
											thisGuidExists = Directory.Exists(thisGuidDir);
										}
										while (thisGuidExists);
										Directory.CreateDirectory(thisGuidDir);

										// Path.GetFileName strips any directory part from the
										// client-supplied name before it is joined to the scene
										// folder.
										string reassembledFilePath = Path.Combine(thisGuidDir, Path.GetFileName(ufc.FileName));

										// Reassemble pieces into complete upload
										using (var outputFile = new FileStream(reassembledFilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
										{
											foreach (var filePiece in thisFilePieces)
											{
												var partPath = Path.Combine(partialUploadsDir, filePiece.Id);
												using (Stream partContent = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
												{
													partContent.CopyTo(outputFile);
												}
											}
										}

										// Remove extra chunks
										var cleanupChunks = dbContext.UploadedFileChunks.Where(a => a.FileName == ufc.FileName
											&& a.FileSize == ufc.FileSize
											&& a.UserId == ufc.UserId
											&& a.UploadInstanceId == ufc.UploadInstanceId)
											.ToArray();
										foreach (UploadedFileChunk extraChunk in cleanupChunks)
										{
											try
											{
												// The exception catching could be more granular, but this is garbage cleanup which wouldn't cause the job to fail if it didn't work.
												System.IO.File.Delete(Path.Combine(partialUploadsDir, extraChunk.Id));
											}
											catch { }
										}
										dbContext.UploadedFileChunks.RemoveRange(cleanupChunks);
										dbContext.SaveChanges();

										FileInfo reassembledFileInfo = new FileInfo(reassembledFilePath);
										DataRow row = dt.NewRow();
										row["name"] = reassembledFileInfo.Name;
										row["size"] = reassembledFileInfo.Length;
										dt.Rows.Add(row);

										// Save DB record
										// Only permit one folder relationship for front end model, so take the first if multiple came in
										if (folderIds.Length > 1)
										{
											folderIds = folderIds.Take(1).ToArray();
										}
										FolderHelper.SetAsFolderContent(dbContext, fileGuid, folderIds);

										DateTime timestamp = DateTime.Now;
										ExternalScene newScene = new ExternalScene()
										{
											Id = fileGuid,
											CreatedDate = timestamp,
											ModifiedDate = timestamp,
											FileSize = reassembledFileInfo.Length,
											Name = sceneName ?? Path.GetFileNameWithoutExtension(reassembledFileInfo.Name),
											Description = sceneDesc
										};
										dbContext.ExternalScenes.Add(newScene);
										dbContext.SaveChanges();
									}
								}
							}

							// For repeated uploads, we may have uploaded a dupe
							for (int i = dt.Rows.Count - 1; i > 0; i--)
							{
								dt.Rows.RemoveAt(i);
							}
							var resultJsonString = JsonHelper.SerializeDataTableAsJsonString(dt, true, true);
							responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
							responseMessage.Content = new StringContent(resultJsonString, Encoding.UTF8);
							return responseMessage;
						}
						else
						{
							// Chunk save failed.
							ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
							UsageLogHelper.AddUsageLogEntry("FileUpload", "FileChunkSaveFailed", true, 2, User.Identity.GetUserId(), $"Chunk of file uploaded by {User.Identity.GetUserName()} failed to upload.");

							DataRow newRow = dt.NewRow();
							newRow["error"] = "Upload failed.";
							dt.Rows.Add(newRow);
							string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt, true, true);

							responseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
							responseMessage.Content = new StringContent(jsonString, Encoding.UTF8);
							return responseMessage;
						}
					});
				}
			}
			catch (UnauthorizedAccessException ua)
			{
				// Windows identity refers to the app pool
				string winUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

				string message = ExceptionUtility.WriteExceptionToString(ua);
				UsageLogHelper.AddUsageLogEntry("FileUploadError", "Error", true, 2, User.Identity.GetUserId(), $"UnauthorizedAccessException. WinUser={winUser}, {message}");

				DataTable dt = new DataTable("files");  // Name 'files' is the default for a new jQuery File Upload response
				dt.Columns.Add("name", typeof(string));
				dt.Columns.Add("size", typeof(int));
				dt.Columns.Add("jobId", typeof(int));
				dt.Columns.Add("error", typeof(string));
				DataRow newRow = dt.NewRow();
				newRow["error"] = "Upload failed.";
				dt.Rows.Add(newRow);
				string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt, true, true);

				responseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
				responseMessage.Content = new StringContent(jsonString, Encoding.UTF8);
				return responseMessage;
			}
			catch (Exception ex)
			{
				string message = ExceptionUtility.WriteExceptionToString(ex);
				UsageLogHelper.AddUsageLogEntry("FileUploadError", "Error", true, 2, User.Identity.GetUserId(), $"Exception raised during upload handling. {message}");

				DataTable dt = new DataTable("files");  // Name 'files' is the default for a new jQuery File Upload response
				dt.Columns.Add("name", typeof(string));
				dt.Columns.Add("size", typeof(int));
				dt.Columns.Add("jobId", typeof(int));
				dt.Columns.Add("error", typeof(string));
				DataRow newRow = dt.NewRow();
				newRow["error"] = "Upload failed.";
				dt.Rows.Add(newRow);
				string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt, true, true);

				responseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
				responseMessage.Content = new StringContent(jsonString, Encoding.UTF8);
				return responseMessage;
			}
		}

		// PUT: api/ExternalScenes/<GUID>
		/// <summary>
		/// Edit an external model scene
		/// </summary>
		/// <param name="id">The scene Guid</param>
		/// <param name="request">Edit request containing name/description/folders</param>
		/// <returns></returns>
		[Route("{id}")]
		[HttpPut]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage EditExternalSceneData(string id, HttpRequestMessage request)
		{
			HttpResponseMessage returnMessage = null;

			string[] validRoles = { "Admin", "SubAdmin" };
			returnMessage = RedirectUnlessInAnyListedRole(User, validRoles);
			if (returnMessage != null)
			{
				return returnMessage;
			}

			returnMessage = RedirectNullContent(request);
			if (returnMessage != null)
			{
				return returnMessage;
			}

			// Can handle form-data or JSON.
			var postType = request.Content.Headers.ContentType;
			string mediaType = postType != null ? postType.MediaType : "";
			NameValueCollection nvc = null;
			if (request.Content.IsFormData())
			{
				nvc = ParseHttpContentAsFormData(request.Content);
			}
			else if (request.Content.IsMimeMultipartContent())
			{
				nvc = ParseHttpMultipartContentAsFormData(request.Content);
			}
			else if (mediaType == "application/json")
			{
				nvc = ParseHttpContentAsJsonFormData(request.Content);
			}

			var extSceneName = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
			var extSceneDescription = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
			// A missing Folders field gives an empty array, which clears the scene's folder link
			// below.
			var folderIds = WebApiHelper.GetValuesFromNvc(nvc, "Folders");

			bool haveData = true;
			// An existing record gets its Name and Description overwritten, null included if the
			// field was missing; an unknown Id creates a new record without a file or dates.
			if (string.IsNullOrEmpty(id))
			{
				haveData = false;
			}

			if (haveData)
			{
				using (ApplicationDbContext dbContext = new ApplicationDbContext())
				{
					var record = dbContext.ExternalScenes.Where(a => a.Id == id).FirstOrDefault();
					if (record != null)
					{
						record.Name = extSceneName;
						record.Description = extSceneDescription;
					}
					else
					{
						record = new ExternalScene()
						{
							Id = id,
							Name = extSceneName,
							Description = extSceneDescription
						};
						dbContext.ExternalScenes.Add(record);
					}
					dbContext.SaveChanges();

					// Only permit one folder relationship for front end model, so take the first if multiple came in
					if (folderIds.Length > 1)
					{
						folderIds = folderIds.Take(1).ToArray();
					}
					FolderHelper.SetAsFolderContent(dbContext, id, folderIds);

					// Replace file conversion recommendations with values from form
					List<KeyValuePair<string, string>> recommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);
					RendererRecommendationHelper.UpdateExternalSceneRendererRecommendations(dbContext, id, recommendations, true);
				}
			}

			if (haveData)
			{
				returnMessage = new HttpResponseMessage(HttpStatusCode.OK);
				returnMessage.Content = new StringContent("External Scene edit successful", Encoding.UTF8);
			}
			else
			{
				returnMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
				returnMessage.Content = new StringContent("Invalid input");
			}
			return returnMessage;
		}

		// PUT: api/ExternalScenes
		/// <summary>
		/// Edit an external model scene's parameters
		/// </summary>
		/// <param name="request">Edit request containing name/description/folders</param>
		/// <returns></returns>
		[Route("")]
		[HttpPut]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage SetFolderForExternalScenes(HttpRequestMessage request)
		{
			HttpResponseMessage returnMessage = null;

			string[] validRoles = { "Admin", "SubAdmin" };
			returnMessage = RedirectUnlessInAnyListedRole(User, validRoles);
			if (returnMessage != null)
			{
				return returnMessage;
			}

			returnMessage = RedirectNullContent(request);
			if (returnMessage != null)
			{
				return returnMessage;
			}

			// Can handle form-data or JSON.
			var postType = request.Content.Headers.ContentType;
			string mediaType = postType != null ? postType.MediaType : "";
			NameValueCollection nvc = null;
			if (request.Content.IsFormData())
			{
				nvc = ParseHttpContentAsFormData(request.Content);
			}
			else if (request.Content.IsMimeMultipartContent())
			{
				nvc = ParseHttpMultipartContentAsFormData(request.Content);
			}
			else if (mediaType == "application/json")
			{
				nvc = ParseHttpContentAsJsonFormData(request.Content);
			}

			var extSceneIds = WebApiHelper.GetValuesFromNvc(nvc, "Id");
			var folderId = WebApiHelper.GetValuesFromNvc(nvc, "Folders").FirstOrDefault();

			using (ApplicationDbContext dbContext = new ApplicationDbContext())
			{
				var newFolder = dbContext.Folders.Where(f => f.Id == folderId).FirstOrDefault();
				// A matching folder moves every listed scene into it; an empty folder Id removes
				// them from all folders; any other value is rejected before anything changes.
				if (newFolder != null) // if the folder id exists, set the corresponding scenes to be within that folder
				{
					foreach (string extSceneId in extSceneIds)
					{
						// Move folder content to given folder
						// The static function call will remove other relationships
						FolderHelper.SetAsFolderContent(dbContext, extSceneId, new string[] { folderId });
						var message = string.Format($"Scene {extSceneId} moved to folder {newFolder.Name}.");
						UsageLogHelper.AddUsageLogEntry("SceneEdit", "FolderChange", true, 1, User.Identity.GetUserId(), message);
					}
					returnMessage = new HttpResponseMessage(HttpStatusCode.OK);
					returnMessage.Content = new StringContent("External Scene edit successful", Encoding.UTF8);
					return returnMessage;
				}
				else if (String.IsNullOrWhiteSpace(folderId)) // if the folder id is empty, move the scenes to the root folder
				{
					foreach (string extSceneId in extSceneIds)
					{
						// Clear folder relationships for this id
						// The static function call will remove other relationships
						FolderHelper.SetAsFolderContent(dbContext, extSceneId, new string[] { });
						var message = string.Format($"Scene {extSceneId} removed from folders.");
						UsageLogHelper.AddUsageLogEntry("SceneEdit", "FolderChange", true, 1, User.Identity.GetUserId(), message);
					}
					returnMessage = new HttpResponseMessage(HttpStatusCode.OK);
					returnMessage.Content = new StringContent("External Scene edit successful", Encoding.UTF8);
					return returnMessage;
				}
				else // otherwise, error out
				{
					returnMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
					returnMessage.Content = new StringContent("Folder Id is not valid");
					return returnMessage;
				}
			}
		}

		// DELETE: api/ExternalScenes
		/// <summary>
		/// Delete one or more Scene. Permitted for Admin and SubAdmin.
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		[Route("")]
		[HttpDelete]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage DeleteExternalScenes(HttpRequestMessage request)
		{
			HttpResponseMessage returnMessage = null;

			string[] validRoles = { "Admin", "SubAdmin" };
			returnMessage = RedirectUnlessInAnyListedRole(User, validRoles);
			if (returnMessage != null)
			{
				return returnMessage;
			}

			returnMessage = RedirectNullContent(request);
			if (returnMessage != null)
			{
				return returnMessage;
			}

			// Can handle form-data or JSON.
			var postType2 = request.Content.Headers.ContentType;
			string mediaType = postType2 != null ? postType2.MediaType : "";
			NameValueCollection nvc = null;
			if (request.Content.IsFormData())
			{
				nvc = ParseHttpContentAsFormData(request.Content);
			}
			else if (request.Content.IsMimeMultipartContent())
			{
				nvc = ParseHttpMultipartContentAsFormData(request.Content);
			}
			else if (mediaType == "application/json")
			{
				nvc = ParseHttpContentAsJsonFormData(request.Content);
			}

			var extSceneIds = WebApiHelper.GetValuesFromNvc(nvc, "Id");
			int extScenesCount = extSceneIds.Count();

			// Only permit guids as detection of malicious input
			for (int i = 0; i < extScenesCount; i++)
			{
				if (Guid.TryParse(extSceneIds[i], out Guid parsedValue))
				{
					extSceneIds[i] = parsedValue.ToString();
				}
				else
				{
					extSceneIds[i] = null;
				}
			}

			var dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ExternalSceneData");
			// The count includes rejected Ids, so a request whose Ids are all invalid still
			// returns success.
			if (extScenesCount > 0)
			{
				using (ApplicationDbContext dbContext = new ApplicationDbContext())
				{
					// Remove all the requested IDs
					for (int i = 0; i < extScenesCount; i++)
					{
						var extSceneId = extSceneIds[i];
						if (extSceneId == null)
							continue;

						var records = dbContext.ExternalScenes.Where(a => a.Id == extSceneId).ToArray();
						foreach (var record in records)
						{
							// Log an entry for each actual record deleted from database.
							string usageMessage = $"ExternalScene Id={record.Id} Name={record.Name}";
							UsageLogHelper.AddUsageLogEntry("ExternalScene", "Delete", true, 1, User.Identity.GetUserId(), usageMessage);
						}

						dbContext.ExternalScenes.RemoveRange(records);

						// Recommendation rows keyed by this Id are removed from both tables before
						// the scene folder is deleted from disk.
						ExperienceRendererRecommendation[] erRecords = dbContext.ExperienceRendererRecommendations.Where(a => a.ExperienceId == extSceneId).ToArray();
						dbContext.ExperienceRendererRecommendations.RemoveRange(erRecords);
						dbContext.SaveChanges();

						ExternalSceneRendererRecommendation[] esRecords = dbContext.ExternalSceneRendererRecommendations.Where(a => a.ExternalSceneId == extSceneId).ToArray();
						dbContext.ExternalSceneRendererRecommendations.RemoveRange(esRecords);
						dbContext.SaveChanges();

						var extSceneDataDir = Path.Combine(dataDir, extSceneId);
						if (Directory.Exists(extSceneDataDir))
						{
							Directory.Delete(extSceneDataDir, true);
						}
					}
					dbContext.SaveChanges();
				}

				returnMessage = new HttpResponseMessage(HttpStatusCode.OK);
				returnMessage.Content = new StringContent("Model deletion successful", Encoding.UTF8);
			}
			else
			{
				returnMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
				returnMessage.Content = new StringContent("Invalid input");
			}
			return returnMessage;
		}

		#region RendererRecommendations

		// GET: api/ExternalScenes/<guid>/RendererRecommendations
		/// <summary>
		/// Get a list of the preferred renderers to use when testing an external scene
		/// </summary>
		/// <param name="id">External Scene id</param>
		/// <param name="request">GET request</param>
		/// <returns></returns>
		[Route("{id}/RendererRecommendations")]
		[HttpGet]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage GetRendererRecommendations(string id, HttpRequestMessage request)
		{
			HttpResponseMessage errorCheck = null;
			errorCheck = RedirectAnonymousUsers(User);
			if (errorCheck != null)
			{
				return errorCheck;
			}

			string formatMediaType = "application/xml";
			if (request.Headers.Accept != null)
			{
				if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
					formatMediaType = "application/json";
			}

			DataTable dt = null;
			using (ApplicationDbContext dbContext = new ApplicationDbContext())
			{
				// The Id column is dropped so only the recommendation fields are returned.
				dt = RendererRecommendationHelper.GetExternalSceneRendererRecommendationsDataTable(dbContext, id);
				dt.Columns.Remove("Id");
				dt.TableName = "ArrayOfRendererRecommendation";
			}

			HttpResponseMessage returnResponse = null;
			if (formatMediaType.Contains("application/json"))
			{
				returnResponse = WebApiHelper.DataTableToJsonResponse(dt, false, 0);
			}
			else
			{
				// Default return is XML
				returnResponse = WebApiHelper.DataTableToXmlResponse(dt, "RendererRecommendation", true, false, 0);
			}
			return returnResponse;
		}

		// POST api/ExternalScenes/<guid>/RendererRecommendations
		/// <summary>
		/// Update renderer preferences for an External Scene
		/// </summary>
		/// <param name="id"></param>
		/// <param name="request"></param>
		/// <returns></returns>
		[Route("{id}/RendererRecommendations")]
		[HttpPost]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage UpdateRendererRecommendations(string id, HttpRequestMessage request)
		{
			HttpResponseMessage returnMessage = null;
			string[] validRoles = { "Admin", "SubAdmin" };
			returnMessage = RedirectUnlessInAnyListedRole(User, validRoles);
			if (returnMessage != null)
			{
				return returnMessage;
			}

			returnMessage = RedirectNullContent(request);
			if (returnMessage != null)
			{
				return returnMessage;
			}

			var postType = request.Content.Headers.ContentType;
			string mediaType = postType != null ? postType.MediaType : "";
			NameValueCollection nvc = null;
			// Can handle form-data or JSON.
			if (request.Content.IsFormData())
			{
				nvc = ParseHttpContentAsFormData(request.Content);
			}
			else if (request.Content.IsMimeMultipartContent())
			{
				nvc = ParseHttpMultipartContentAsFormData(request.Content);
			}
			else if (mediaType == "application/json")
			{
				nvc = ParseHttpContentAsJsonFormData(request.Content);
			}

			bool removeExisting = false;
			// RemoveExisting defaults to false when missing or unparseable, so new recommendations
			// are added to existing ones.
			Boolean.TryParse(WebApiHelper.GetValuesFromNvc(nvc, "RemoveExisting").FirstOrDefault(), out removeExisting);

			List<KeyValuePair<string, string>> recommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

			using (ApplicationDbContext dbContext = new ApplicationDbContext())
			{
				RendererRecommendationHelper.UpdateExternalSceneRendererRecommendations(dbContext, id, recommendations, removeExisting);
			}

			UsageLogHelper.AddUsageLogEntry("RendererRecommendations", "UpdateForScene", true, 2, User.Identity.GetUserId(),
								$"Saved {recommendations.Count} entries (remove existing = {removeExisting})");

			returnMessage = new HttpResponseMessage(HttpStatusCode.OK);
			returnMessage.Content = new StringContent("RendererRecommendations update successful", Encoding.UTF8);
			return returnMessage;
		}

		#endregion
	}
}
