/*
 * Web API endpoints under WebViewer that serve model files from the DataDir folder and receive
 * job-completion callbacks that are relayed to a browser over SignalR. The file endpoints check
 * access first: authenticated Admin or SubAdmin callers pass, and everyone else needs at least
 * Read on the model's folder through FolderHelper. Files are picked by extension or by newest
 * write time, then streamed by WebApiHelper.ReturnFileAsHttpResponse with private caching. The
 * callback endpoints parse an XML or form body, look for a result file, push a load, download or
 * error message to the SignalR client whose id equals OutputId, log usage, and return 200.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Configuration;
using System.IO;
using System.Web;

using Microsoft.AspNet.Identity;
using Microsoft.AspNet.SignalR;

using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;
using DraroTra.EFContext.Application;
using DraroTra.Hubs;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
	[RoutePrefix("WebViewer")]
	public class WebViewerController : ApiController
	{
		/// <summary>
		/// Serves the first .gltf or .glb found in DataDir/VRData/{modelId}; HEAD is accepted
		/// alongside GET.
		/// </summary>
		[AcceptVerbs("HEAD", "GET")]
		[Route("InitialGltf/{modelId}")]
		[EnableCors("*", "*", "*", "ETag")]
		public HttpResponseMessage GetInitialGltfForSpecificWebViewer(string modelId)
		{
			// Response to be returned
			HttpResponseMessage response = null;

			// May be null for anonymous callers; the folder permission check below still runs with
			// that value.
			string userId = User.Identity.GetUserId();

			// check user is admin or if the user has needed permission to see this ...
			if (User.Identity.IsAuthenticated == false || ((User.IsInRole("Admin") == false) && (User.IsInRole("SubAdmin") == false)))
			{
				// Only anonymous callers and authenticated non-admins reach the database; the
				// folder holding the model decides access.
				using (ApplicationDbContext appDb = new ApplicationDbContext())
				{
					string folderId = FolderHelper.GetItemFolderId(appDb, modelId);

					FolderHelper.FolderPermissionLevel permission = FolderHelper.GetFolderUserPermission(appDb, folderId, userId);
					// The enum comparison relies on the permission levels being ordered, so any
					// level at or above Read passes.
					if (permission < FolderHelper.FolderPermissionLevel.Read)
					{
						return new HttpResponseMessage(HttpStatusCode.Forbidden);
					}
				}
			}

			// find output file ...
			string outputFilePath = null;

			string outputDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData", modelId);
			if (Directory.Exists(outputDir))
			{
				// Stops at the first .gltf or .glb that GetFiles returns; every other file in the
				// folder is ignored.
				foreach (string path in Directory.GetFiles(outputDir))
				{
					string ext = Path.GetExtension(path);
					// The true argument makes the comparison case-insensitive, so ".GLB" also
					// matches.
					if (String.Compare(ext, ".gltf", true) == 0 || String.Compare(ext, ".glb", true) == 0)
					{
						outputFilePath = path;
						break;
					}
				}
			}

			// send response as file binary ...
			if (outputFilePath != null)
			{
				FileInfo fileInfo = new FileInfo(outputFilePath);

				// set file name
				string fileName = null;

				// set caching headers
				System.Net.Http.Headers.CacheControlHeaderValue cache = new System.Net.Http.Headers.CacheControlHeaderValue
				{
					Private = true,
				};

				// set content type dependant headers
				System.Net.Http.Headers.MediaTypeHeaderValue contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
				// Content type follows the extension: .glb gives model/gltf-binary and .gltf gives
				// model/gltf+json. The search above only accepts those two, so the octet-stream
				// default is never kept here.
				if (String.Compare(Path.GetExtension(outputFilePath), ".glb", true) == 0)
					contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("model/gltf-binary");
				else if (String.Compare(Path.GetExtension(outputFilePath), ".gltf", true) == 0)
					contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("model/gltf+json");


				// No extra headers; an empty dictionary is passed rather than null.
				Dictionary<string, string> customHeaders = new Dictionary<string, string>
				{
				};

				// fileName is null here, unlike the other two file endpoints, which build one from
				// the model record.
				response = WebApiHelper.ReturnFileAsHttpResponse(Request, fileInfo, fileName, cache, contentType, customHeaders);
			}
			else
			{
				// A missing folder, or a folder without glTF/GLB, gives 404 after the access check
				// has already passed.
				response = new HttpResponseMessage(HttpStatusCode.NotFound);
			}
			return response;
		}

		/// <summary>
		/// Serves an optimised glTF/GLB from the per-connection folder
		/// DataDir/Temp/WebViewer/{connectionId}, optionally narrowed by the optimizationTimestamp
		/// query value.
		/// </summary>
		[AcceptVerbs("HEAD", "GET")]
		[Route("OptimizedGltf/{modelId}/{connectionId}")]
		[EnableCors("*", "*", "*", "ETag")]
		public HttpResponseMessage GetOptimizedGltfForSpecificWebViewer(string modelId, string connectionId)
		{
			string userId = User.Identity.GetUserId();
			var querystring = Request.GetQueryNameValuePairs().ToArray();
			// Keys match case-insensitively, blank values are skipped, and the first non-blank one
			// wins; for example ?optimizationTimestamp=&OptimizationTimestamp=123 gives "123". It
			// stays null if none qualifies.
			string optimizationTimestamp = querystring.Where(a => String.Compare(a.Key, "optimizationTimestamp", true) == 0 && !String.IsNullOrWhiteSpace(a.Value)).Select(a => a.Value).FirstOrDefault();

			// Same rule as the initial endpoint, kept as a flag: admins skip the database, and
			// everyone else needs Read on the model's folder.
			bool allowedToUseFile = false;
			if (User.Identity.IsAuthenticated)
			{
				if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
				{
					allowedToUseFile = true;
				}
			}
			if (!allowedToUseFile)
			{
				using (ApplicationDbContext appDb = new ApplicationDbContext())
				{
					string folderId = FolderHelper.GetItemFolderId(appDb, modelId);

					FolderHelper.FolderPermissionLevel permission = FolderHelper.GetFolderUserPermission(appDb, folderId, userId);
					allowedToUseFile = permission >= FolderHelper.FolderPermissionLevel.Read;
				}
			}
			if (!allowedToUseFile)
			{
				return new HttpResponseMessage(HttpStatusCode.Forbidden);
			}

			// find output file ...
			string outputFilePath = null;

			// The outer Path.Combine gets one argument and returns it unchanged; the result is
			// DataDir/Temp/WebViewer/{connectionId}.
			string webViewerTempPath = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Temp", "WebViewer", connectionId));
			if (Directory.Exists(webViewerTempPath))
			{
				if (optimizationTimestamp == null)
				{
					// here the result file will be the last one in the gotComplete event 
					var webViewerTempPathFiles = Directory.GetFiles(webViewerTempPath).Where(a => String.Compare(Path.GetExtension(a), ".gltf", true) == 0 || String.Compare(Path.GetExtension(a), ".glb", true) == 0).ToArray();
					// Starting at MinValue means the first file always sets outputFilePath. On
					// equal write times the earlier file in the list is kept, because the test is
					// strictly greater.
					DateTime filesLatestTime = DateTime.MinValue;
					foreach (string path in webViewerTempPathFiles)
					{
						FileInfo pathInfo = new FileInfo(path);
						if (pathInfo.LastWriteTime > filesLatestTime)
						{
							// The optimised gltf file before option to use draco is selected
							outputFilePath = path;
							filesLatestTime = pathInfo.LastWriteTime;
						}
					}
				}
				else
				{
					// With timestamp T, only files named T or T_draco with a .gltf or .glb
					// extension qualify. The name is compared case-sensitively, and the newer file
					// wins; for example, a T_draco.glb written after T.gltf is served.
					var webViewerTempPathFiles = Directory.GetFiles(webViewerTempPath).Where(a => (String.Compare(Path.GetExtension(a), ".gltf", true) == 0 || String.Compare(Path.GetExtension(a), ".glb", true) == 0) && (Path.GetFileNameWithoutExtension(a) == optimizationTimestamp || Path.GetFileNameWithoutExtension(a) == optimizationTimestamp + "_draco")).ToArray();
					DateTime filesLatestTime = DateTime.MinValue;
					foreach (string path in webViewerTempPathFiles)
					{
						FileInfo pathInfo = new FileInfo(path);
						if (pathInfo.LastWriteTime > filesLatestTime)
						{
							// the optimised gltf file that comes from the additional optimisation options
							outputFilePath = path;
							filesLatestTime = pathInfo.LastWriteTime;
						}
					}
				}
			}

			// A missing folder or no qualifying file gives 404; a timestamp that matches nothing
			// also ends here.
			if (outputFilePath == null)
			{
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			}

			// send response as file binary ...

			// find original file name ...
			string fileNameNoExt = null;
			{
				// Display name from ModelFiles by id; it is null when no row exists, and fileName
				// then stays null.
				using (ApplicationDbContext appDb = new ApplicationDbContext())
				{
					fileNameNoExt = appDb.ModelFiles.Where(a => a.Id == modelId).Select(a => a.Name).FirstOrDefault();
				}
			}

			FileInfo fileInfo = new FileInfo(outputFilePath);

			// set file name
			string fileName = null;
			if (fileNameNoExt != null)
			{
				if (optimizationTimestamp != null)
				{
					// For example, name "Pump", timestamp "123" and a ".glb" file give
					// "Pump.123_GLTF.glb"; without a timestamp the result is "Pump.GLTF.glb".
					// Extension keeps the file's own case and its dot.
					fileName = $"{fileNameNoExt}.{optimizationTimestamp}_{"GLTF"}{fileInfo.Extension}";
				}
				else
				{
					fileName = $"{fileNameNoExt}.{("GLTF")}{fileInfo.Extension}";
				}
			}

			// set caching headers
			System.Net.Http.Headers.CacheControlHeaderValue cache = new System.Net.Http.Headers.CacheControlHeaderValue
			{
				Private = true,
			};

			// set content type dependant headers
			System.Net.Http.Headers.MediaTypeHeaderValue contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
			// Same extension-to-type mapping as the initial endpoint; only .gltf and .glb can
			// reach here.
			if (String.Compare(Path.GetExtension(outputFilePath), ".glb", true) == 0)
				contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("model/gltf-binary");
			else if (String.Compare(Path.GetExtension(outputFilePath), ".gltf", true) == 0)
				contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("model/gltf+json");


			Dictionary<string, string> customHeaders = new Dictionary<string, string>
			{
			};

			return WebApiHelper.ReturnFileAsHttpResponse(Request, fileInfo, fileName, cache, contentType, customHeaders);
		}

		/// <summary>
		/// Serves a converted output from
		/// DataDir/Temp/WebViewer/{connectionId}/Output/{outputFormat}, skipping .txt files, with
		/// the same access rule as the glTF endpoints.
		/// </summary>
		[AcceptVerbs("HEAD", "GET")]
		[Route("Results/{modelId}/{connectionId}/{outputFormat}")]
		[EnableCors("*", "*", "*", "ETag")]
		public HttpResponseMessage GetOutputForSpecificWebViewer(string modelId, string connectionId, string outputFormat)
		{
			string userId = User.Identity.GetUserId();
			var querystring = Request.GetQueryNameValuePairs().ToArray();

			string optimizationTimestamp = querystring.Where(a => String.Compare(a.Key, "optimizationTimestamp", true) == 0 && !String.IsNullOrWhiteSpace(a.Value)).Select(a => a.Value).FirstOrDefault();

			bool allowedToUseFile = false;
			if (User.Identity.IsAuthenticated)
			{
				if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
				{
					allowedToUseFile = true;
				}
			}
			if (allowedToUseFile == false)
			{
				using (ApplicationDbContext appDb = new ApplicationDbContext())
				{
					string folderId = FolderHelper.GetItemFolderId(appDb, modelId);

					FolderHelper.FolderPermissionLevel permission = FolderHelper.GetFolderUserPermission(appDb, folderId, userId);
					allowedToUseFile = permission >= FolderHelper.FolderPermissionLevel.Read;
				}
			}
			if (!allowedToUseFile)
			{
				return new HttpResponseMessage(HttpStatusCode.Forbidden);
			}

			string outputFilePath = null;

			// outputFormat is taken straight from the route as a folder name; for example, "obj"
			// looks in .../{connectionId}/Output/obj.
			string outputDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Temp", "WebViewer", connectionId), "Output", outputFormat);
			if (Directory.Exists(outputDir))
			{
				// Find the latest file in the folder output (which contains files regardless of html output format)
				if (optimizationTimestamp == null)
				{
					// here the result file will be the last one in the gotComplete event 
					var outputDirFiles = Directory.GetFiles(outputDir).Where(a => Path.GetExtension(a) != ".txt").ToArray();
					// The newest non-.txt file wins. The .txt test is exact and case-sensitive, so
					// ".TXT" files are not excluded.
					DateTime filesLatestTime = DateTime.MinValue;
					foreach (string path in outputDirFiles)
					{
						FileInfo pathInfo = new FileInfo(path);
						if (pathInfo.LastWriteTime > filesLatestTime)
						{
							outputFilePath = path;
							filesLatestTime = pathInfo.LastWriteTime;
						}
					}
				}
				else
				{
					// With a timestamp, the base name must equal it exactly; no _draco variant is
					// accepted here, unlike the optimised glTF endpoint.
					var outputDirFiles = Directory.GetFiles(outputDir).Where(a => Path.GetExtension(a) != ".txt" && Path.GetFileNameWithoutExtension(a) == optimizationTimestamp).ToArray();
					DateTime filesLatestTime = DateTime.MinValue;
					foreach (string path in outputDirFiles)
					{
						FileInfo pathInfo = new FileInfo(path);
						if (pathInfo.LastWriteTime > filesLatestTime)
						{
							outputFilePath = path;
							filesLatestTime = pathInfo.LastWriteTime;
						}
					}
				}
			}

			if (outputFilePath == null)
			{
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			}

			// find original file name ...
			string fileNameNoExt = null;
			// As in the glTF endpoint, a missing model row leaves fileName null.
			using (ApplicationDbContext appDb = new ApplicationDbContext())
			{
				fileNameNoExt = appDb.ModelFiles.Where(a => a.Id == modelId).Select(a => a.Name).FirstOrDefault();
			}

			FileInfo fileInfo = new FileInfo(outputFilePath);
			// Force the filename to have the outputFormat as the extension
			string fileName = null;
			if (fileNameNoExt != null)
			{
				if (optimizationTimestamp != null)
				{
					// For example, "Pump", timestamp "123", format "obj" and a ".obj" file give
					// "Pump.123_obj.obj"; without a timestamp the result is "Pump.obj.obj".
					fileName = $"{fileNameNoExt}.{optimizationTimestamp}_{outputFormat}{fileInfo.Extension}";
				}
				else
				{
					fileName = $"{fileNameNoExt}.{outputFormat}{fileInfo.Extension}";
				}
			}

			// set caching headers
			System.Net.Http.Headers.CacheControlHeaderValue cache = new System.Net.Http.Headers.CacheControlHeaderValue
			{
				// Private cache is intended for a single user.
				// Public cache allows clients and shared proxies to cache the content.
				Private = true,
			};

			// set content type dependant headers
			System.Net.Http.Headers.MediaTypeHeaderValue contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
			// Only .obj gets a specific media type; every other output is sent as
			// application/octet-stream.
			if (String.Compare(Path.GetExtension(outputFilePath), ".obj", true) == 0)
				contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("model/obj");

			Dictionary<string, string> customHeaders = new Dictionary<string, string>
			{
			};

			return WebApiHelper.ReturnFileAsHttpResponse(Request, fileInfo, fileName, cache, contentType, customHeaders);
		}

		/// <summary>
		/// Callback for a finished optimisation job. It always answers 200 OK; success or failure
		/// reaches the browser only through SignalR.
		/// </summary>
		[AcceptVerbs("POST")]
		[Route("OptimizationJobCompleted")]
		[EnableCors("*", "*", "*", "ETag")]
		public HttpResponseMessage BeInformedOnWebViewerOptJobComplete(HttpRequestMessage request)
		{
			// TPM supports both form-encoded & xml-encoded return requests, but WebAPI will only handle one request body type
			// & we've seen instances where TPM will claim its sent form-encode but really its been sent as xml-encoded. We'll test for both here.

			// Unpack FROM TPM notification
			String jobId = null;
			String outputId = null;
			String status = null;
			string error = null;
			// Fields stay null when absent. stepTimings stays empty unless the XML carries them,
			// because the form branch never fills it.
			List<ProcessStepTiming> stepTimings = new List<ProcessStepTiming>();

			// Only an exact application/xml media type takes the XML path; otherwise form data is
			// tried, and any other body leaves every field null.
			if (request.Content.Headers.ContentType.MediaType.Equals("application/xml"))
			{
				string xmlString = request.Content.ReadAsStringAsync().Result;
				XmlDocument xmlDoc = new XmlDocument();
				// A null resolver stops the parser from fetching external resources referenced by
				// the document, such as DTDs.
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(xmlString);

				// DocumentElement - OptimizationJob (FirstChild may be the XmlDeclaration)
				XmlNode node = xmlDoc.DocumentElement.FirstChild;
				// Walks only the direct children of the root element. Names match
				// case-sensitively, unknown names are skipped, and a repeated element overwrites
				// the earlier value.
				while (node != null)
				{
					switch (node.Name)
					{
						case "JobId":
							// FirstChild is the text node, as in <JobId>42</JobId>; an empty
							// element leaves the field unchanged.
							if (node.FirstChild != null)
								jobId = node.FirstChild.Value;
							break;
						case "OutputId":
							if (node.FirstChild != null)
								outputId = node.FirstChild.Value;
							break;
						case "Status":
							if (node.FirstChild != null)
								status = node.FirstChild.Value;
							break;
						case "Error":
							if (node.FirstChild != null)
								error = node.FirstChild.Value;
							break;
						case "StepTimings":
							if (node.FirstChild != null)
							{
								// Output optimization timings
								stepTimings = ParseXmlStepTimings(node);
							}
							break;
					};

					node = node.NextSibling;
				}
			}
			else if (request.Content.IsFormData())
			{
				// Each field takes the first value GetValuesFromNvc yields for its key, or null
				// when it yields none.
				System.Collections.Specialized.NameValueCollection message = WebApiHelper.ParseHttpContentAsFormData(request.Content);
				jobId = message.GetValuesFromNvc("JobId").FirstOrDefault();
				outputId = message.GetValuesFromNvc("OutputId").FirstOrDefault();
				// I'm seeing multiple values for status & error from TPM's opt job status update notification "Status=Complete&Status=GotComplete". Which was GotComplete
				status = message.GetValuesFromNvc("Status").FirstOrDefault();
				error = message.GetValuesFromNvc("Error").FirstOrDefault();
			}

			{
				// Work around for debugging. Ideally TPM would be configured for reliable http callback requets.
				int jobIdInt = -1;
				if (!String.IsNullOrWhiteSpace(jobId))
				{
					// jobIdInt stays -1 when JobId is blank; a non-numeric JobId makes TryParse
					// set it to 0 instead.
					int.TryParse(jobId, out jobIdInt);
				}

				string hubOutputFilePath = null;

				// connectionId is the outputId (connectionId is a cookie, the same for all files in a given WebViewer model set)
				string webViewerTempPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Temp", "WebViewer", outputId);
				// Success is judged only by whether a .gltf/.glb exists in the folder, not by the
				// status or error fields.
				if (Directory.Exists(webViewerTempPath))
				{
					foreach (string path in Directory.GetFiles(webViewerTempPath))
					{
						string ext = Path.GetExtension(path);
						if (String.Compare(ext, ".gltf", true) == 0 || String.Compare(ext, ".glb", true) == 0)
						{
							hubOutputFilePath = path;
							break;
						}
					}
				}

				string action = "AfterCommandFileOptimization";
				// Typed hub context; every message below goes only to the single connection whose
				// id equals outputId.
				var hubContext = GlobalHost.ConnectionManager.GetHubContext<WebViewerHub, IWebViewerClient>();

				if (hubOutputFilePath != null)
				{
					// The client is told to load the optimised model and then gets the step
					// timings, which are empty for form-encoded callbacks.
					hubContext.Clients.Client(outputId).loadOptGltf(outputId, action);
					hubContext.Clients.Client(outputId).showTimings(stepTimings);
				}
				else
				{
					// A fixed message is sent whenever no glTF/GLB was found, whatever the
					// reported error says.
					string errMsg = "Failed to create glTF, optimizer has failed";
					hubContext.Clients.Client(outputId).showError(errMsg);
				}

				string additionalMsg = "";

				// additionalMsg is empty, so the text starts with a space, for example "
				// MsgDetails = JobId: 42, OutputFileId: abc, status: Complete, Error: ".
				string msgDetails = $"{additionalMsg} MsgDetails = JobId: {jobIdInt}, OutputFileId: {outputId}, status: {status}, Error: {error}";

				// Logged the same way whether or not a file was found.
				UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobCompleted", false, 1, null, msgDetails);
			}
			return new HttpResponseMessage(HttpStatusCode.OK);
		}

		/// <summary>
		/// Same flow as the optimisation callback, but for converted outputs under
		/// Output/{outputFormat}. A form-encoded body replaces the route's outputFormat with its
		/// own field.
		/// </summary>
		[AcceptVerbs("POST")]
		[Route("OutputJobCompleted/{outputFormat}")]
		[EnableCors("*", "*", "*", "ETag")]
		public HttpResponseMessage BeInformedOnWebViewerOutputJobComplete(HttpRequestMessage request, string outputFormat)
		{
			// TPM supports both form-encoded & xml-encoded return requests, but WebAPI will only handle one request body type
			// & we've seen instances where TPM will claim its sent form-encode but really its been sent as xml-encoded. We'll test for both here.

			// Unpack FROM TPM notification
			String jobId = null;
			String outputId = null;
			String status = null;
			string error = null;
			List<ProcessStepTiming> stepTimings = new List<ProcessStepTiming>();

			if (request.Content.Headers.ContentType.MediaType.Equals("application/xml"))
			{
				string xmlString = request.Content.ReadAsStringAsync().Result;
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(xmlString);

				// DocumentElement - OptimizationJob (FirstChild may be the XmlDeclaration)
				XmlNode node = xmlDoc.DocumentElement.FirstChild;
				while (node != null)
				{
					switch (node.Name)
					{
						case "JobId":
							if (node.FirstChild != null)
								jobId = node.FirstChild.Value;
							break;
						case "OutputId":
							if (node.FirstChild != null)
								outputId = node.FirstChild.Value;
							break;
						case "Status":
							if (node.FirstChild != null)
								status = node.FirstChild.Value;
							break;
						case "Error":
							if (node.FirstChild != null)
								error = node.FirstChild.Value;
							break;
						case "StepTimings":
							if (node.FirstChild != null)
							{
								// Output optimization timings
								stepTimings = ParseXmlStepTimings(node);
							}
							break;
					};

					node = node.NextSibling;
				}
			}
			else if (request.Content.IsFormData())
			{
				System.Collections.Specialized.NameValueCollection message = WebApiHelper.ParseHttpContentAsFormData(request.Content);
				jobId = message.GetValuesFromNvc("JobId").FirstOrDefault();
				outputId = message.GetValuesFromNvc("OutputId").FirstOrDefault();
				// This is how the output format is passed from TPM
				outputFormat = message.GetValuesFromNvc("OutputFormat").FirstOrDefault();
				// I'm seeing multiple values for status & error from TPM's opt job status update notification "Status=Complete&Status=GotComplete". Which was GotComplete
				status = message.GetValuesFromNvc("Status").FirstOrDefault();
				error = message.GetValuesFromNvc("Error").FirstOrDefault();
			}

			{
				// Work around for debugging. Ideally TPM would be configured for reliable http callback requets.
				int jobIdInt = -1;
				if (!String.IsNullOrWhiteSpace(jobId))
				{
					int.TryParse(jobId, out jobIdInt);
				}

				string hubOutputFilePath = null;

				// connectionId is the outputId (connectionId is a cookie, the same for all files in a given WebViewer model set)
				string webViewerTempPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Temp", "WebViewer", outputId, "Output", outputFormat);
				if (Directory.Exists(webViewerTempPath))
				{
					// Any file at all counts as success, including .txt files, which
					// GetOutputForSpecificWebViewer skips when serving.
					foreach (string path in Directory.GetFiles(webViewerTempPath))
					{
						hubOutputFilePath = path;
						break;
					}
				}

				if (hubOutputFilePath != null)
				{
					var hubContext = GlobalHost.ConnectionManager.GetHubContext<WebViewerHub, IWebViewerClient>();
					// The client receives outputId and the format; the timings follow as in the
					// optimisation callback.
					hubContext.Clients.Client(outputId).downloadResults(outputId, outputFormat);
					hubContext.Clients.Client(outputId).showTimings(stepTimings);
				}
				else
				{
					var hubContext = GlobalHost.ConnectionManager.GetHubContext<WebViewerHub, IWebViewerClient>();
					// For example, format "obj" gives "Failed to create obj output".
					string errMsg = string.Format("Failed to create {0} output", outputFormat);
					hubContext.Clients.Client(outputId).showError(errMsg);
				}

				string additionalMsg = "";

				string msgDetails = $"{additionalMsg} MsgDetails = JobId: {jobIdInt}, OutputFileId: {outputId}, status: {status}, Error: {error}";

				UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobCompleted", false, 1, null, msgDetails);
			}
			return new HttpResponseMessage(HttpStatusCode.OK);
		}

		/// <summary>
		/// Builds timings from StepTiming children with order, name and seconds attributes. A step
		/// is kept only if order parses as an int, name exists, and seconds parses as a float; the
		/// list is then sorted by order.
		/// </summary>
		private List<ProcessStepTiming> ParseXmlStepTimings(XmlNode stepTimingsXmlElem)
		{
			List<ProcessStepTiming> stepTimings = new List<ProcessStepTiming>();
			for (XmlNode stepTimingXmlElem = stepTimingsXmlElem.FirstChild; stepTimingXmlElem != null; stepTimingXmlElem = stepTimingXmlElem.NextSibling)
			{
				if (stepTimingXmlElem.Name == "StepTiming")
				{
					int order = -1;
					// GetNamedItem is checked first because the Attributes indexer returns null
					// for a missing attribute.
					if ((stepTimingXmlElem.Attributes.GetNamedItem("order") != null) && (int.TryParse(stepTimingXmlElem.Attributes["order"].Value, out order)))
					{
						string name = null;
						if (stepTimingXmlElem.Attributes.GetNamedItem("name") != null)
						{
							name = stepTimingXmlElem.Attributes["name"].Value;
							float seconds = -1;
							// A seconds value that fails to parse drops the whole step rather than
							// storing -1.
							if ((stepTimingXmlElem.Attributes.GetNamedItem("seconds") != null) && (float.TryParse(stepTimingXmlElem.Attributes["seconds"].Value, out seconds)))
							{
								stepTimings.Add(new ProcessStepTiming()
								{
									Order = order,
									Name = name,
									Seconds = seconds
								});
							}
						}
					}
				}
			}
			// OrderBy is stable, so steps with equal order keep document order; orders 3, 1, 2
			// come out as 1, 2, 3.
			stepTimings = stepTimings.OrderBy(a => a.Order).ToList();
			return stepTimings;
		}
	}

}
