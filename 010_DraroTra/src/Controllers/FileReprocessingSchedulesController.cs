/*
 * Handles HTTP requests that create, edit, bulk-edit and delete file reprocessing schedules, and
 * one request that reruns a schedule's conversion job when it is due. Each write endpoint runs the
 * same sequence. It applies the guard helpers, parses a form or JSON body into a
 * NameValueCollection, and reads and normalises the fields. It then checks model access through
 * VRData before changing rows in ApplicationDbContext. A schedule owns weekly run-time rows linked
 * by ScheduleId, and edits reconcile those rows by comparing Period, days and times. RunReprocess
 * loads a schedule and checks its enabled flag, date range, 15-minute slot and weekly pattern. It
 * then finds the input file under DataDir and resubmits it using the newest conversion log for
 * that model and file. Finally it records the run start, which later calls use to refuse a second
 * run in the same slot.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.ScheduledReprocessing;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;

namespace DraroTra.Controllers {
	/// <summary>
	/// Api endpoints for file reprocessing schedules
	/// </summary>
	[RoutePrefix("FileReprocessingSchedules")]
	public class FileReprocessingSchedulesController : ApiController {
		/// <summary>
		/// Adds a file reprocessing schedule to the db
		/// </summary>
		/// <param name="request">Httprequestmessage</param>
		/// <returns></returns>
		[HttpPost]
		[Route("")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage AddSchedule(HttpRequestMessage request) {
			// The three guards run in order: anonymous user, null content, then role. Any non-null
			// response ends the request before the body is read.
			HttpResponseMessage response = null;
			response = WebApiHelper.RedirectAnonymousUsers(User);
			if (response != null) {
				return response;
			}
			response = WebApiHelper.RedirectNullContent(request);
			if (response != null) {
				return response;
			}
			response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "CadFileUploader", "SubAdmin" });
			if (response != null) {
				return response;
			}
			List<string> errors = new List<string>();
			var incomingMedia = request.Content.Headers.ContentType;
			// A missing Content-Type or media type becomes an empty string, so the JSON comparison
			// below simply fails instead of throwing.
			var contentType = (incomingMedia != null && incomingMedia.MediaType != null) ? incomingMedia.MediaType : "";
			var userId = User.Identity.GetUserId();
			NameValueCollection nvc = null;
			// Form data is tried first, and JSON only when the media type is exactly
			// "application/json". Any other type leaves nvc null, and that null is what every
			// GetValuesFromNvc call below receives.
			if (request.Content.IsFormData()) {
				nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			} else if (contentType == "application/json") {
				nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}
			// FirstOrDefault keeps only the first value when a key is repeated in the body.
			var inputFileId = WebApiHelper.GetValuesFromNvc(nvc, "InputFileId").FirstOrDefault();
			var modelId = WebApiHelper.GetValuesFromNvc(nvc, "ModelId").FirstOrDefault();
			var startDateStr = WebApiHelper.GetValuesFromNvc(nvc, "StartDate").FirstOrDefault();
			var endDateStr = WebApiHelper.GetValuesFromNvc(nvc, "EndDate").FirstOrDefault();
			var enabledStr = WebApiHelper.GetValuesFromNvc(nvc, "Enabled").FirstOrDefault();
			bool enabled = false;
			// "true" or "false" in any case is read by bool.TryParse. Failing that, a
			// checkbox-style "on" in any case means true, and anything else or a missing value
			// gives false. For example, "On" fails TryParse, lowercases to "on" and yields true,
			// while "yes" yields false.
			if (!bool.TryParse(enabledStr, out enabled) && !string.IsNullOrEmpty(enabledStr)) {
				enabled = enabledStr.ToLower() == "on";
			}
			int modelRotationCount = 0;
			var rotationCountStr = WebApiHelper.GetValuesFromNvc(nvc, "ModelRotationCount").FirstOrDefault();
			// A missing, non-numeric or negative rotation count becomes 0. For example, "-3"
			// parses but is reset to 0, and "abc" fails the parse and also gives 0.
			if (rotationCountStr == null || !int.TryParse(rotationCountStr, out modelRotationCount) || modelRotationCount < 0) {
				modelRotationCount = 0;
			}
			
			var userName = User.Identity.GetUserName();
			// Locale, time zone and calendar travel with each date string so both dates are
			// interpreted the same way. Parse messages are appended to errors.
			var locale = WebApiHelper.GetValuesFromNvc(nvc, "DateLocale").FirstOrDefault();
			var timeZone = WebApiHelper.GetValuesFromNvc(nvc, "DateTimeZone").FirstOrDefault();
			var calendar = WebApiHelper.GetValuesFromNvc(nvc, "DateCalendar").FirstOrDefault();

			// The boolean result of TryParseDateTime is not used. The validation below treats a
			// DateTime.MinValue date as the failure.
			LicensingHelper.TryParseDateTime(startDateStr, locale, timeZone, calendar, out DateTime startDate, errors);
			LicensingHelper.TryParseDateTime(endDateStr, locale, timeZone, calendar, out DateTime endDate, errors);
			// The weekly run times are built from the same collection, and an empty array fails
			// validation below.
			var weeklyScheduleTimes = WeeklyScheduleTime.ParseFromNvc(nvc);
			
			// Every check runs before returning, so the 400 body lists all problems joined by
			// CRLF, including any messages the date parsing added.
			bool invalidInput = false;
			if (inputFileId == null) {
				errors.Add("Required parameter 'inputFileId' is missing");
				invalidInput = true;
			}
			if (startDate == DateTime.MinValue || endDate == DateTime.MinValue) {
				errors.Add("Please enter a valid start date and end date");
				invalidInput = true;
			}
			if (weeklyScheduleTimes.Length < 1) {
				errors.Add("Please enter one or more run schedules");
				invalidInput = true;
			}
			if (invalidInput) {
				response = new HttpResponseMessage(HttpStatusCode.BadRequest) {
					Content = new StringContent(string.Join("\r\n", errors), Encoding.UTF8)
				};
				return response;
			}

			// This timestamp is captured once and stored as ModifiedDate on the new schedule.
			var nowDate = DateTime.Now;
			var queryHelper = new VRData(Encoding.UTF8);
			string responseContent;
			using (ApplicationDbContext context = new ApplicationDbContext()) {
				// Access is checked against the ModelId sent in the request. A denial is logged as
				// "Create Fail" and returns 403 before anything is added to the context.
				if (!queryHelper.DoesUserHaveAccessToModel(context, userId, modelId)) {
					var errorMessage = string.Format("User lacks write permission for model {0}.", modelId);
					UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "Create Fail", true, 1, userId, errorMessage);
					response = new HttpResponseMessage(HttpStatusCode.Forbidden);
					response.Content = new StringContent(errorMessage, Encoding.UTF8);
					return response;
				}
				// The new schedule gets a fresh GUID string as its Id; LatestRunStart and
				// LatestRunEnd are not set here.
				FileReprocessingSchedule newSchedule = new FileReprocessingSchedule {
					Id = Guid.NewGuid().ToString(),
					UploadedFileId = inputFileId,
					ModelId = modelId,
					Enabled = enabled,
					StartDate = startDate,
					EndDate = endDate,
					ModifiedBy = userId,
					ModifiedDate = nowDate,
					ModelRotationCount = modelRotationCount
				};
				context.FileReprocessingSchedules.Add(newSchedule);
				// Each parsed run time gets its own Id and is linked to the new schedule through
				// ScheduleId. The schedule and all its times are written by the single SaveChanges
				// that follows.
				foreach (var wst in weeklyScheduleTimes) {
					wst.Id = Guid.NewGuid().ToString();
					wst.ScheduleId = newSchedule.Id;
					context.WeeklyScheduledTimes.Add(wst);
				}
				context.SaveChanges();
			}
			responseContent = "Created file reprocessing schedule.";
			response = new HttpResponseMessage(HttpStatusCode.OK);
			response.Content = new StringContent(responseContent, Encoding.UTF8);
			return response;
		}


		/// <summary>
		/// Edits a file reprocessing schedule in the db
		/// </summary>
		/// <param name="request">Httprequestmessage</param>
		/// <param name="id">id to edit</param>
		/// <returns></returns>
		[HttpPut]
		[Route("Edit/{id}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage EditSchedule(HttpRequestMessage request, string id) {
			// Same guard sequence as AddSchedule, and any non-null response ends the request.
			HttpResponseMessage response = null;
			response = WebApiHelper.RedirectAnonymousUsers(User);
			if (response != null) {
				return response;
			}
			response = WebApiHelper.RedirectNullContent(request);
			if (response != null) {
				return response;
			}
			response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "CadFileUploader", "SubAdmin" });
			if (response != null) {
				return response;
			}
			List<string> errors = new List<string>();
			var incomingMedia = request.Content.Headers.ContentType;
			var contentType = (incomingMedia != null && incomingMedia.MediaType != null) ? incomingMedia.MediaType : "";
			NameValueCollection nvc = null;
			if (request.Content.IsFormData()) {
				nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			} else if (contentType == "application/json") {
				nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}

			var userId = User.Identity.GetUserId();
			var startDateStr = WebApiHelper.GetValuesFromNvc(nvc, "StartDate").FirstOrDefault();
			var endDateStr = WebApiHelper.GetValuesFromNvc(nvc, "EndDate").FirstOrDefault();
			// Enabled and ModelRotationCount follow the same parsing and fallback rules as in
			// AddSchedule.
			var enabledStr = WebApiHelper.GetValuesFromNvc(nvc, "Enabled").FirstOrDefault();
			bool enabled = false;
			if (!bool.TryParse(enabledStr, out enabled) && !string.IsNullOrEmpty(enabledStr)) {
				enabled = enabledStr.ToLower() == "on";
			}
			int modelRotationCount = 0;
			var rotationCountStr = WebApiHelper.GetValuesFromNvc(nvc, "ModelRotationCount").FirstOrDefault();
			if (rotationCountStr == null || !int.TryParse(rotationCountStr, out modelRotationCount) || modelRotationCount < 0) {
				modelRotationCount = 0;
			}

			var locale = WebApiHelper.GetValuesFromNvc(nvc, "DateLocale").FirstOrDefault();
			var timeZone = WebApiHelper.GetValuesFromNvc(nvc, "DateTimeZone").FirstOrDefault();
			var calendar = WebApiHelper.GetValuesFromNvc(nvc, "DateCalendar").FirstOrDefault();

			LicensingHelper.TryParseDateTime(startDateStr, locale, timeZone, calendar, out DateTime startDate, errors);
			LicensingHelper.TryParseDateTime(endDateStr, locale, timeZone, calendar, out DateTime endDate, errors);
			var weeklyScheduleTimes = WeeklyScheduleTime.ParseFromNvc(nvc);

			// verify guid values
			if (Guid.TryParse(id, out Guid tempId)) {
				id = tempId.ToString();
			} else {
				id = null;
			}

			bool invalidInput = false;
			if (id == null) {
				errors.Add("Required parameter 'Id' is missing");
				invalidInput = true;
			}
			if (startDate == DateTime.MinValue || endDate == DateTime.MinValue) {
				errors.Add("Please enter a valid start date and end date");
				invalidInput = true;
			}
			if (weeklyScheduleTimes.Length < 1) {
				errors.Add("Please enter one or more run schedules");
				invalidInput = true;
			}
			if (invalidInput) {
				response = new HttpResponseMessage(HttpStatusCode.BadRequest) {
					Content = new StringContent(string.Join("\r\n", errors), Encoding.UTF8)
				};
				return response;
			}

			if (id != null) {
				var queryHelper = new VRData(Encoding.UTF8);
				using (ApplicationDbContext context = new ApplicationDbContext()) {
					// The lookup uses the normalised id. When no row matches, the else branch logs
					// "EditFail" and returns 400 "Invalid id provided.".
					var frs = context.FileReprocessingSchedules.Where(a => a.Id == id).FirstOrDefault();
					if (frs != null) {
						// Access is checked against the stored schedule's ModelId. This endpoint
						// never changes ModelId or UploadedFileId.
						if (!queryHelper.DoesUserHaveAccessToModel(context, userId, frs.ModelId)) {
							var errorMessage = string.Format("User lacks write permission for model {0}.", frs.ModelId);
							UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "EditFail", true, 1, userId, errorMessage);
							response = new HttpResponseMessage(HttpStatusCode.Forbidden);
							response.Content = new StringContent(errorMessage);
							return response;
						}
						// Only these four fields are overwritten here; this path leaves ModifiedBy
						// and ModifiedDate as they were.
						frs.StartDate = startDate;
						frs.EndDate = endDate;
						frs.Enabled = enabled;
						frs.ModelRotationCount = modelRotationCount;
						// Reconciliation treats two run times as equal when Period matches and
						// both the day and time arrays are equal element by element and in order.
						// For example, on file {P1,[1,3],[09:00]} and incoming {P1,[1,3],[09:00]}
						// plus {P2,[5],[12:00]} give one add and no delete. A reordered [3,1]
						// would count as different, so that row would be replaced.
						var weeklyScheduleTimesOnFile = context.WeeklyScheduledTimes.Where(a => a.ScheduleId == frs.Id).ToList();
						foreach (var wst in weeklyScheduleTimes) {
							if (!weeklyScheduleTimesOnFile.Where(a => a.Period == wst.Period && a.ArrayOfDays.SequenceEqual(wst.ArrayOfDays) && a.ArrayOfTimes.SequenceEqual(wst.ArrayOfTimes)).Any()) {
								wst.Id = Guid.NewGuid().ToString(); ;
								wst.ScheduleId = frs.Id;
								context.WeeklyScheduledTimes.Add(wst);
							}
						}
						// This first save writes the additions together with the schedule's field
						// changes, so its count can include the schedule row itself, hence
						// "Added/updated". Removals are saved separately so that deleteCount
						// covers only deleted times.
						var newCount = context.SaveChanges();
						// This pass works the other way round: any stored time with no equal entry
						// in the incoming set is removed.
						foreach (var wst in weeklyScheduleTimesOnFile) {
							if (!weeklyScheduleTimes.Where(a => a.Period == wst.Period && a.ArrayOfDays.SequenceEqual(wst.ArrayOfDays) && a.ArrayOfTimes.SequenceEqual(wst.ArrayOfTimes)).Any()) {
								context.WeeklyScheduledTimes.Remove(wst);
							}
						}
						var deleteCount = context.SaveChanges();
						var updateMessage = string.Format("Added/updated {0}, deleted {1} schedule times.", newCount, deleteCount);

						var content = "Edited file reprocessing schedule. " + updateMessage;
						UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "EditOk", true, 1, userId, content);
						response = new HttpResponseMessage(HttpStatusCode.OK);
						response.Content = new StringContent(content, Encoding.UTF8);
						return response;
					} else {
						var errorMessage = "Invalid id provided.";
						UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "EditFail", true, 1, userId, errorMessage);
						response = new HttpResponseMessage(HttpStatusCode.BadRequest);
						response.Content = new StringContent(errorMessage);
					}
				}
			} else {
				var errorMessage = "Invalid id provided.";
				UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "EditFail", true, 1, userId, errorMessage);
				response = new HttpResponseMessage(HttpStatusCode.BadRequest);
				response.Content = new StringContent(errorMessage);
			}
			return response;
		}

		/// <summary>
		/// Edits a file reprocessing schedule in the db
		/// </summary>
		/// <param name="request">Httprequestmessage</param>
		/// <returns></returns>
		[HttpPost]
		[Route("Edit")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage EditSchedules(HttpRequestMessage request) {
			HttpResponseMessage response = null;
			response = WebApiHelper.RedirectAnonymousUsers(User);
			if (response != null) {
				return response;
			}
			response = WebApiHelper.RedirectNullContent(request);
			if (response != null) {
				return response;
			}
			response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "CadFileUploader", "SubAdmin" });
			if (response != null) {
				return response;
			}
			List<string> errors = new List<string>();
			var incomingMedia = request.Content.Headers.ContentType;
			var contentType = (incomingMedia != null && incomingMedia.MediaType != null) ? incomingMedia.MediaType : "";
			NameValueCollection nvc = null;
			if (request.Content.IsFormData()) {
				nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			} else if (contentType == "application/json") {
				nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}

			var userId = User.Identity.GetUserId();
			// Ids come from the "Id" key and fall back to "Ids" only when that lookup returns
			// null. An empty array does not trigger the fallback.
			var ids = WebApiHelper.GetValuesFromNvc(nvc, "Id");
			if (ids == null) {
				ids = WebApiHelper.GetValuesFromNvc(nvc, "Ids");
			}
			var startDateStr = WebApiHelper.GetValuesFromNvc(nvc, "StartDate").FirstOrDefault();
			var endDateStr = WebApiHelper.GetValuesFromNvc(nvc, "EndDate").FirstOrDefault();
			var enabledStr = WebApiHelper.GetValuesFromNvc(nvc, "Enabled").FirstOrDefault();
			// Enabled, rotation count and dates are parsed as in AddSchedule, and the same values
			// are applied to every listed schedule.
			bool enabled = false;
			if (!bool.TryParse(enabledStr, out enabled) && !string.IsNullOrEmpty(enabledStr)) {
				enabled = enabledStr.ToLower() == "on";
			}
			int modelRotationCount = 0;
			var rotationCountStr = WebApiHelper.GetValuesFromNvc(nvc, "ModelRotationCount").FirstOrDefault();
			if (rotationCountStr == null || !int.TryParse(rotationCountStr, out modelRotationCount) || modelRotationCount < 0) {
				modelRotationCount = 0;
			}

			var locale = WebApiHelper.GetValuesFromNvc(nvc, "DateLocale").FirstOrDefault();
			var timeZone = WebApiHelper.GetValuesFromNvc(nvc, "DateTimeZone").FirstOrDefault();
			var calendar = WebApiHelper.GetValuesFromNvc(nvc, "DateCalendar").FirstOrDefault();

			LicensingHelper.TryParseDateTime(startDateStr, locale, timeZone, calendar, out DateTime startDate, errors);
			LicensingHelper.TryParseDateTime(endDateStr, locale, timeZone, calendar, out DateTime endDate, errors);
			
			// verify guid values
			for (int i = 0; i < ids.Length; i++) {
				if (Guid.TryParse(ids[i], out Guid tempId)) {
					ids[i] = tempId.ToString();
				} else {
					ids[i] = null;
				}
			}

			// counter counts schedules actually updated. Denied schedules are added to errors and
			// skipped, and errors is not included in the response.
			int counter = 0;
			if (ids.Length > 0) {
				var queryHelper = new VRData(Encoding.UTF8);
				using (ApplicationDbContext context = new ApplicationDbContext()) {
					foreach (var id in ids) {
						var frs = context.FileReprocessingSchedules.Where(a => a.Id == id).FirstOrDefault();
						if (frs != null) {
							// Access is checked per schedule, so one denied model does not stop
							// the other ids from being edited.
							if (!queryHelper.DoesUserHaveAccessToModel(context, userId, frs.ModelId)) {
								var errorString = string.Format("User lacks write permission for model {0}.", frs.ModelId);
								errors.Add(errorString);
								continue;
							} else {
								frs.StartDate = startDate;
								frs.EndDate = endDate;
								frs.Enabled = enabled;
								frs.ModelRotationCount = modelRotationCount;
								// The run times are reparsed for every schedule, so each schedule
								// gets its own new entity objects instead of sharing one tracked
								// instance. If the body holds no run times, nothing is added and
								// every stored time for the schedule is removed.
								var newSchedules = WeeklyScheduleTime.ParseFromNvc(nvc);
								var weeklyScheduleTimesOnFile = context.WeeklyScheduledTimes.Where(a => a.ScheduleId == frs.Id).ToList();
								foreach (var wst in newSchedules) {
									if (!weeklyScheduleTimesOnFile.Where(a => a.Period == wst.Period && a.ArrayOfDays.SequenceEqual(wst.ArrayOfDays) && a.ArrayOfTimes.SequenceEqual(wst.ArrayOfTimes)).Any()) {
										wst.Id = Guid.NewGuid().ToString();
										wst.ScheduleId = frs.Id; ;
										context.WeeklyScheduledTimes.Add(wst);
									}
								}
								// As in EditSchedule, additions and removals are saved separately.
								// The resulting message is built but not returned or logged.
								var newCount = context.SaveChanges();
								foreach (var wst in weeklyScheduleTimesOnFile) {
									if (!newSchedules.Where(a => a.Period == wst.Period && a.ArrayOfDays.SequenceEqual(wst.ArrayOfDays) && a.ArrayOfTimes.SequenceEqual(wst.ArrayOfTimes)).Any()) {
										context.WeeklyScheduledTimes.Remove(wst);
									}
								}
								var deleteCount = context.SaveChanges();
								var updateMessage = string.Format("Added/updated {0}, deleted {1} schedule times.", newCount, deleteCount);
								// Modification details are stamped after reconciliation and
								// written by a third save for this schedule.
								frs.ModifiedBy = userId;
								frs.ModifiedDate = DateTime.Now;
								context.SaveChanges();
								counter++;
							}
						}
					}
				}
				// The reply is 200 whenever any ids were given, even if every schedule was denied
				// or not found. Only the count of edited schedules is reported.
				var content = string.Format("Edited {0} file reprocessing schedules.", counter);
				response = new HttpResponseMessage(HttpStatusCode.OK);
				response.Content = new StringContent(content, Encoding.UTF8);
				UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "EditOk", true, 1, userId, content);
			} else {
				var errorMessage = "No file reprocessing schedule ids were provided.";
				response = new HttpResponseMessage(HttpStatusCode.BadRequest);
				response.Content = new StringContent(errorMessage);
				UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "EditFail", true, 1, userId, errorMessage);
			}
			return response;
		}


		/// <summary>
		/// Deletes a file reprocessing schedule from the database
		/// </summary>
		/// <param name="request">Httprequestmessage with id to remove</param>
		/// <returns></returns>
		[HttpPost]
		[Route("Delete")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage DeleteSchedules(HttpRequestMessage request) {
			HttpResponseMessage response = null;
			response = WebApiHelper.RedirectAnonymousUsers(User);
			if (response != null) {
				return response;
			}
			response = WebApiHelper.RedirectNullContent(request);
			if (response != null) {
				return response;
			}
			response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "CadFileUploader", "SubAdmin" });
			if (response != null) {
				return response;
			}
			List<string> errors = new List<string>();
			var incomingMedia = request.Content.Headers.ContentType;
			var contentType = (incomingMedia != null && incomingMedia.MediaType != null) ? incomingMedia.MediaType : "";
			NameValueCollection nvc = null;
			if (request.Content.IsFormData()) {
				nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			} else if (contentType == "application/json") {
				nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}

			var userId = User.Identity.GetUserId();
			// Only the "Id" key is read here; there is no "Ids" fallback as in EditSchedules.
			var ids = WebApiHelper.GetValuesFromNvc(nvc, "Id");

			// verify guid values
			for (int i = 0; i < ids.Length; i++) {
				// Ids are normalised as in EditSchedules, and invalid ones become null entries
				// that still count toward ids.Length.
				if (Guid.TryParse(ids[i], out Guid tempId)) {
					ids[i] = tempId.ToString();
				} else {
					ids[i] = null;
				}
			}

			int counter = 0;
			if (ids.Length > 0) {
				var queryHelper = new VRData(Encoding.UTF8);
				string responseContent;
				using (ApplicationDbContext context = new ApplicationDbContext()) {
					foreach (var id in ids) {
						var frs = context.FileReprocessingSchedules.Where(a => a.Id == id).FirstOrDefault();
						// A schedule on a denied model is added to errors and kept. An id with no
						// matching row is passed over without any message.
						if (frs != null && !queryHelper.DoesUserHaveAccessToModel(context, userId, frs.ModelId)) {
							var errorString = string.Format("User lacks write permission for model {0}.", frs.ModelId);
							errors.Add(errorString);
						} else if (frs != null) {
							// The schedule row is removed and saved first. Its run times are then
							// fetched by ScheduleId and removed in a second save. counter counts
							// deleted schedules, not times.
							context.FileReprocessingSchedules.Remove(frs);
							context.SaveChanges();

							counter++;
							var weeklyScheduleTimes = context.WeeklyScheduledTimes.Where(a => a.ScheduleId == id).ToArray();
							context.WeeklyScheduledTimes.RemoveRange(weeklyScheduleTimes);
							context.SaveChanges();
						}
					}
				}
				// The 200 reply reports only the deleted count; access errors collected above are
				// not returned.
				responseContent = string.Format("Deleted {0} file reprocessing schedules.", counter);
				response = new HttpResponseMessage(HttpStatusCode.OK);
				response.Content = new StringContent(responseContent, Encoding.UTF8);
				UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "DeleteOk", true, 1, userId, responseContent);
			} else {
				var errorMessage = "No file reprocessing schedule ids were provided.";
				response = new HttpResponseMessage(HttpStatusCode.BadRequest);
				response.Content = new StringContent(errorMessage);
				UsageLogHelper.AddUsageLogEntry("FileReprocessingSchedule", "DeleteFail", true, 1, userId, errorMessage);
			}
			return response;
		}

		/// <summary>
		/// updates a runKey that's saved on fileReprocessingSchedule
		/// </summary>
		/// <param name="request">Httprequestmessage</param>
		/// <returns></returns>
		[HttpPut]
		[Route("Run/{id}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage RunReprocess(HttpRequestMessage request, string id) {
			string responseContent = null;
			List<string> errors = new List<string>();
			var incomingMedia = request.Content.Headers.ContentType;
			var contentType = (incomingMedia != null && incomingMedia.MediaType != null) ? incomingMedia.MediaType : "";
			// The body is parsed here only to read SkipChecks later.
			NameValueCollection nvc = null;
			if (request.Content.IsFormData()) {
				nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			} else if (contentType == "application/json") {
				nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}
			
			var now = DateTime.Now;
			int intervalMinutes = 15;
			// The current time is rounded down to the start of its 15-minute slot, dropping
			// seconds. For example, 14:37:52 becomes 14:30:00.
			var currentTime = new TimeSpan(now.Hour, now.Minute - (now.Minute % intervalMinutes), 0);

			// dirs
			var dataDir = ConfigurationManager.AppSettings["DataDir"];



			FileReprocessingSchedule frs = null;
			using (ApplicationDbContext context = new ApplicationDbContext()) {
				// The schedule is read in a short-lived context and used afterwards as a detached
				// object. Later updates reload it by Id in a new context.
				frs = context.FileReprocessingSchedules.Where(a => a.Id == id).FirstOrDefault();
			}

			if (frs == null) {
				errors = new List<string>();
				errors.Add("Schedule not found");
				return WebApiHelper.RedirectBadRequestInvalidInput(Request, errors);
			} else if (frs.Enabled == false || (now < frs.StartDate || (frs.EndDate != null && frs.EndDate <= now))) {
				errors = new List<string>();
				errors.Add("Schedule isn't enabled or it's start to end range doesn't include the current time");
				return WebApiHelper.RedirectBadRequestInvalidInput(Request, errors);
			}

			// The last run start and end are rounded to 15-minute slots in the same way as the
			// current time.
			TimeSpan? lastRunStart = null;
			if (frs.LatestRunStart != null) {
				lastRunStart = new TimeSpan(frs.LatestRunStart.Value.Hour, frs.LatestRunStart.Value.Minute - (frs.LatestRunStart.Value.Minute % intervalMinutes), 0);
			}
			TimeSpan? lastRunEnd = null;
			if (frs.LatestRunEnd != null) {
				lastRunEnd = new TimeSpan(frs.LatestRunEnd.Value.Hour, frs.LatestRunEnd.Value.Minute - (frs.LatestRunEnd.Value.Minute % intervalMinutes), 0);
			}
			// The run is refused when the last start or end fell today in the same slot as now.
			// For example, a start at 09:07 and a call at 09:14 both fall in the 09:00 slot and
			// are refused, while a call at 09:15 is allowed. This guard applies even when
			// SkipChecks is set.
			if ((lastRunStart != null && frs.LatestRunStart.Value.Date == now.Date && currentTime.Equals(lastRunStart.Value)) || (lastRunEnd != null && frs.LatestRunEnd.Value.Date == now.Date && currentTime.Equals(lastRunEnd.Value))) {
				errors = new List<string>();
				errors.Add("Schedule has already started or ended this time slot.");
				return WebApiHelper.RedirectBadRequestInvalidInput(Request, errors);
			}
			bool skipChecks = false;
			// SkipChecks is honoured only for these three roles. A missing or unparseable value
			// leaves it false.
			if (User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader")) {
				bool.TryParse(WebApiHelper.GetValuesFromNvc(nvc, "SkipChecks").FirstOrDefault(), out skipChecks);
			}
			if (!skipChecks) {
				WeeklyScheduleTime matchedWeeklyScheduleTime = null;
				using (ApplicationDbContext context = new ApplicationDbContext()) {
					// The anchor is the Sunday on or before StartDate, because DayOfWeek numbers
					// Sunday as 0. A run time matches when the whole weeks since the anchor, plus
					// one, divide evenly by its Period. For example, StartDate Wed 10th gives
					// anchor Sun 7th; now Thu 23rd 10:30 is 16.4 days, so 2 whole weeks; (2+1) %
					// Period is 0 for Period 1 or 3 but not for 2.
					DateTime prevFixedAnchorWeek = frs.StartDate.Date.AddDays(-((int)frs.StartDate.DayOfWeek));
					var weeksFromStartWeek = now.Subtract(prevFixedAnchorWeek);
					var wholeWeeksFromStartWeek = Convert.ToInt32(Math.Floor(weeksFromStartWeek.TotalDays / 7));
					// The day is the DayOfWeek number as a string, "0" to "6", and the time is the
					// slot in HH:mm form. Both are matched as substrings of the stored Days and
					// Times strings through Contains.
					String day = ((int)now.DayOfWeek).ToString();
					String time = string.Format("{0:D2}:{1:D2}", currentTime.Hours, currentTime.Minutes);

					matchedWeeklyScheduleTime = context.WeeklyScheduledTimes.Where(a => a.ScheduleId == frs.Id && ((wholeWeeksFromStartWeek + 1) % a.Period) == 0 && a.Days.Contains(day) && a.Times.Contains(time)).FirstOrDefault();
				}
				if (matchedWeeklyScheduleTime == null) {
					errors = new List<string>();
					errors.Add("Schedule isn't due to run now");
					return WebApiHelper.RedirectBadRequestInvalidInput(Request, errors);
				}
			}
			
			string inputFilepath = null;
			// The input is looked for under DataDir/InputData/<UploadedFileId>. The recorded file
			// name is preferred, and the first file in that folder is the fallback. No fallback is
			// tried when the file name record itself is missing.
			var dirPath = System.IO.Path.Combine(dataDir, "InputData", frs.UploadedFileId);
			if (System.IO.Directory.Exists(dirPath)) {
				using (ApplicationDbContext context = new ApplicationDbContext()) {
					var filename = context.UploadedFiles.Where(a => a.Id == frs.UploadedFileId).Select(a => a.FileName).FirstOrDefault();
					if (filename != null) {
						var possibeFilepath = System.IO.Path.Combine(dirPath, filename);
						if (System.IO.File.Exists(possibeFilepath)) {
							inputFilepath = possibeFilepath;
						} else {
							possibeFilepath = System.IO.Directory.GetFiles(dirPath).FirstOrDefault();
							if (possibeFilepath != null && System.IO.File.Exists(possibeFilepath)) {
								inputFilepath = possibeFilepath;
							}
						}
					}
				}
			}

			if (inputFilepath == null || !System.IO.File.Exists(inputFilepath)) {
				errors = new List<string>();
				errors.Add("Source data not found, can't resubmit job");
				return WebApiHelper.RedirectBadRequestInvalidInput(Request, errors);
			}

			using (ApplicationDbContext context = new ApplicationDbContext()) {
				// The newest conversion log for this model and input pair, ordered by
				// TpmSubmitDateTime, supplies the job id, process and options to resubmit with.
				// Without one, the request fails with the "external server" message.
				FileConversionLog latestLog = context.ConversionLogs.Where(a => a.OutputFileId == frs.ModelId && a.InputFileId == frs.UploadedFileId).OrderByDescending(a => a.TpmSubmitDateTime).FirstOrDefault();
				if (latestLog != null) {
					var tpmJobId = latestLog.TpmJobId;
					string optionString = null;
					// The process name comes from the log, or from DecideTpmProcess when the log
					// has none. An unknown name falls back to the first TpmProcesses row, and an
					// empty table returns 400.
					var tpmProcessName = latestLog.TpmProcess == null ? FileConversionHelper.DecideTpmProcess() : latestLog.TpmProcess;
					var tpmProcess = context.TpmProcesses.Where(a => a.Name == tpmProcessName).FirstOrDefault();
					if (tpmProcess == null) {
						tpmProcess = context.TpmProcesses.FirstOrDefault();
					}
					if (tpmProcess == null) {
						errors = new List<string>();
						errors.Add("Process not recognised");
						return WebApiHelper.RedirectBadRequestInvalidInput(Request, errors);
					} else {
						tpmProcessName = tpmProcess.Name;
					}
					optionString = latestLog.TpmOptionString;
					// sendTimeUtc stays null, so the submit time stored below becomes
					// DateTime.Now.
					DateTime? sendTimeUtc = null;
					int jobId = -1;
					bool result = FileConversionHelper.SubmitFileToTpm(inputFilepath, tpmProcessName, optionString, sendTimeUtc, out jobId);

					// A true result with jobId left at -1 produces the failure text but still
					// takes the success path below, storing -1 as TpmJobId and returning 202.
					if (result) {
						responseContent = jobId != -1 ? string.Format("Tpm Job {0} resubmitted as job {1} with options: {2}", tpmJobId, jobId, optionString) : string.Format("Failed to resubmit job {0}", tpmJobId);
					} else {
						responseContent = "Failed to submit to TPM at this time. Please try again later or verify that the TPM services are running and have sufficent licenses.";
					}
					// The existing log row is reused for the new job: its id and submit time are
					// replaced, and its status, error and completion time are cleared.
					if (result) {
						latestLog.TpmJobId = jobId;
						latestLog.TpmSubmitDateTime = sendTimeUtc != null ? sendTimeUtc : DateTime.Now;
						latestLog.TpmStatus = "";
						latestLog.TpmError = "";
						latestLog.TpmCompletedDateTime = null;
						context.SaveChanges();
					}

					if (result) {
						// LatestRunStart is set to the unrounded now through a fresh query,
						// because frs came from a disposed context. The same-slot guard reads this
						// value on the next call.
						var frsToUpdate = context.FileReprocessingSchedules.Where(a => a.Id == frs.Id).FirstOrDefault();
						if (frsToUpdate != null) {
							frsToUpdate.LatestRunStart = now;
							context.SaveChanges();
						}
					}

					UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", "JobResubmit", true, 2, User.Identity.GetUserId(), responseContent);
					// The reply is 202 Accepted when submission succeeds and 503 Service
					// Unavailable when it fails; both outcomes are logged above.
					var response = new HttpResponseMessage(result ? HttpStatusCode.Accepted : HttpStatusCode.ServiceUnavailable) {
						Content = new StringContent(responseContent, Encoding.UTF8)
					};
					return response;
				} else {
					errors = new List<string>();
					errors.Add("Action is unavailable for files processed on an external server");
					return WebApiHelper.RedirectBadRequestInvalidInput(Request, errors);
				}
			}
		}
	}



}
