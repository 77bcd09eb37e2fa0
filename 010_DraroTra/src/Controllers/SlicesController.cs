/*
 * Serves two GET endpoints that look up a slice's rows in ModelSliceOutputs and reveal them only
 * when VRData.DoesUserHaveAccessToModel passes for the caller on one of the slice's model ids. The
 * QR code endpoint checks access, closes its context, then hands image creation to
 * QrCodesController.QrCodeImageResponse with one "slice" pair. The outputs endpoint joins slice
 * rows to OutputFiles, filters them and returns a DataTable serialized as JSON or XML. Each
 * request opens its own ApplicationDbContext.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;

namespace DraroTra.Controllers {
	[RoutePrefix("Slices")]
	public class SlicesController : ApiController {
		/// <summary>QR code (007 DownloadQrcodeForSliceLoad) of the app link that loads this slice; 404 unless the user may read a model of it.</summary>
		[HttpGet]
		[Route("{sliceUid}/QrCode/{format}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage GetQrCodeForSlice(string sliceUid, string format) {
			using (ApplicationDbContext context = new ApplicationDbContext()) {
				var vrData = new VRData(System.Text.Encoding.UTF8);
				// ToList loads the model ids first, so the access check runs in memory; Any stops
				// at the first accessible model, and a slice with no rows also gets 404.
				if (!context.ModelSliceOutputs.Where(a => a.SliceUid == sliceUid).Select(a => a.ModelId).ToList().Any(m => vrData.DoesUserHaveAccessToModel(context, User.Identity.GetUserId(), m))) {
					return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
				}
			}
			// The image needs no database, so it is built after the context is disposed.
			return QrCodesController.QrCodeImageResponse(Request, format, new[] { new System.Collections.Generic.KeyValuePair<string, string>("slice", sliceUid) });
		}

		[HttpGet]
		[Route("Outputs/{sliceUid}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ListOutputsForSliceUid(string sliceUid) {
			HttpResponseMessage toReturn = null;
			// check what the return type will be (thinking we support xml and json)
			string returnType = "application/xml";
			// JSON is chosen only when an Accept entry is exactly application/json; a missing
			// header or any other type gives XML.
			if (Request.Headers.Accept != null) {
				if (Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) {
					returnType = "application/json";
				}
			}
			// get user id and name
			string userId = User.Identity.GetUserId();
			string userName = User.Identity.GetUserName();
			// get admin status
			bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
			// get the type filter, if any
			string typeFilter = Request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "Type", true) == 0).Select(a => a.Value).FirstOrDefault();
			// create model data container;
			VRData vrData = new VRData(System.Text.Encoding.UTF8);
			// create data table to hold results
			DataTable toReturnTable = new DataTable("ArrayOfSliceOutput");
			toReturnTable.Columns.Add("Id", typeof(string));
			toReturnTable.Columns.Add("Name", typeof(string));
			toReturnTable.Columns.Add("Type", typeof(string));
			toReturnTable.Columns.Add("Size", typeof(string));
			toReturnTable.Columns.Add("ModifiedDate", typeof(DateTime));
			toReturnTable.Columns.Add("ModelId", typeof(string));
			using (ApplicationDbContext context = new ApplicationDbContext()) {
				// Each slice row is joined to the output files with its OutputId, then grouped by
				// ModelId so access is checked once per model rather than once per file.
				var subover = context.ModelSliceOutputs.Where(a => a.SliceUid == sliceUid).SelectMany(mso => context.OutputFiles.Where(a => a.Id == mso.OutputId), (mso, of) => new { mso = mso, of = of }).GroupBy(pair => pair.mso.ModelId).Select(g => new { ModelId = g.Key, OutputFiles = g.Select(a => a.of) });
				// Enumerating the query here runs it while the context is still open.
				foreach (var output in subover) {
					string modelId = output.ModelId;
					if (vrData.DoesUserHaveAccessToModel(context, userId, modelId)) {
						// fetch all output files
						foreach (OutputFile outputFile in output.OutputFiles) {
							// filter by "Type" if provided
							if (string.IsNullOrWhiteSpace(typeFilter) || outputFile.Type == typeFilter) {
								FileInfo info = new FileInfo(outputFile.Filepath);
								// Files missing on disk are skipped, so the row count can be lower
								// than the number of database records.
								if (info != null && info.Exists) {
									DataRow row = toReturnTable.Rows.Add();
									row["Id"] = outputFile.Id;
									row["Name"] = outputFile.Name;
									row["Type"] = outputFile.Type;
									row["Size"] = outputFile.FileSize;
									// The date comes from the file system, not from the database.
									row["ModifiedDate"] = info.LastWriteTime;
									row["ModelId"] = modelId;
								}
							}
						}
					}
				}
			}
			// convert data table to return type
			if (returnType.Contains("application/json")) {
				// The row count is passed as the total, so only accessible, existing files are
				// counted.
				toReturn = WebApiHelper.DataTableToJsonResponse(toReturnTable, false, toReturnTable.Rows.Count, true);
			} else {
				toReturn = WebApiHelper.DataTableToXmlResponse(toReturnTable, "SliceOutput", true, false, toReturnTable.Rows.Count);
			}
			return toReturn;
		}
	}
}
