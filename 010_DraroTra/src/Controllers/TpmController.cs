/*
 * Serves TPM job status from conversion logs, first bringing them up to date from the TPM master
 * over a socket when it answers. GetJobStatus reads every log for a job and refreshes each through
 * UpdateLogFromTpm; UpdateAllConversionLogs does the same for every log with a positive job id and
 * no completion time, and counts the changes. UpdateLogFromTpm writes only once TPM reports a
 * processed time, so unfinished jobs stay as they were. JobStatusResponse, which
 * FileConversionController also calls, renders the logs as a DataTable sent as XML or JSON.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;
using DraroTra.Logic.TpmSocket;

namespace DraroTra.Controllers
{
    /// <summary>
    /// TPM job status for the client libraries (007 GetJobStatus) and the Windows service's TPM timer
    /// (011 TpmJobStatusManager): the conversion logs brought up to date from the TPM master.
    /// </summary>
    [RoutePrefix("Tpm")]
    public class TpmController : ApiController
    {
        /// <summary>The status of TPM job tpmJobId, asked of TPM first when it answers.</summary>
        [HttpGet]
        [Route("JobStatus/{tpmJobId}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetJobStatus(HttpRequestMessage request, string tpmJobId)
        {
            // Non-numeric ids are redirected as bad input before any database or socket work.
            if (!int.TryParse(tpmJobId, out int jobId))
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, "Invalid TPM job id");
            }
            using (var context = new ApplicationDbContext())
            using (var tpm = new SocketConnectionToTpm())
            {
                // The logs are loaded before TPM is asked, so when TPM is unreachable the stored
                // status is still returned.
                var logs = context.ConversionLogs.Where(a => a.TpmJobId == jobId).ToList();
                if (tpm.WasSocketConnectSuccessfull())
                {
                    // Each log is handled on its own; logs already completed are skipped inside
                    // UpdateLogFromTpm.
                    logs.ForEach(log => UpdateLogFromTpm(context, tpm, log));
                }
                return JobStatusResponse(request, User, context, logs);
            }
        }

        /// <summary>Asks TPM about every job whose conversion log is not complete and records the finished ones; 503 when TPM does not answer.</summary>
        [HttpPost]
        [Route("UpdateAllConversionLogs")]
        public HttpResponseMessage UpdateAllConversionLogs()
        {
            using (var context = new ApplicationDbContext())
            using (var tpm = new SocketConnectionToTpm())
            {
                if (!tpm.WasSocketConnectSuccessfull())
                {
                    // Without TPM nothing can be refreshed, so the call ends at once with 503 and
                    // a text body.
                    return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("The TPM master service is not reachable.", Encoding.UTF8) };
                }
                // Only logs sent to TPM (job id above zero) and not yet completed are asked about.
                var open = context.ConversionLogs.Where(a => a.TpmJobId > 0 && a.TpmCompletedDateTime == null).ToList();
                // Count runs UpdateLogFromTpm on each log and counts the true results; for
                // example, 3 finished jobs out of 10 open ones gives "Updated 3 of 10".
                int updated = open.Count(log => UpdateLogFromTpm(context, tpm, log));
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($"Updated {updated} of {open.Count} conversion logs", Encoding.UTF8) };
            }
        }

        // Records the job's end (TPM's status and details) once TPM reports it processed.
        private static bool UpdateLogFromTpm(ApplicationDbContext context, SocketConnectionToTpm tpm, FileConversionLog log)
        {
            string process = null, input = null, status = null, details = null;
            DateTime submitted = DateTime.MinValue;
            DateTime? processed = null;
            int priority = 0;
            bool archive = false;
            // The conditions short-circuit: a completed log skips the TPM call, a failed
            // GetJobDetails returns false, and a null processed time means the job has not
            // finished.
            if (log.TpmCompletedDateTime != null || !tpm.GetJobDetails(log.TpmJobId, ref process, ref input, ref submitted, ref priority, ref status, ref details, ref processed, ref archive) || processed == null)
            {
                return false;
            }
            string logMsg = null;
            // The update is keyed by TPM job id and output file id, not by the log object, and
            // logMsg is not read afterwards.
            FileConversionHelper.UpdateFileConversionLog(context, log.TpmJobId, log.OutputFileId, status, details, ref logMsg);
            return true;
        }

        /// <summary>The conversion logs as ArrayOfJobStatus (XML, or JSON when asked); 404 when none, 403 when the user may not read the model.</summary>
        internal static HttpResponseMessage JobStatusResponse(HttpRequestMessage request, System.Security.Principal.IPrincipal user, ApplicationDbContext context, System.Collections.Generic.List<FileConversionLog> logs)
        {
            // An empty list means no log exists for the job, so 404 comes before any access check.
            if (logs.Count == 0)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            var vrData = new VRData(Encoding.UTF8);
            // Access to the model of any one log is enough for every row to be returned.
            if (!logs.Any(a => vrData.DoesUserHaveAccessToModel(context, user.Identity.GetUserId(), a.OutputFileId)))
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
            var dt = new DataTable("ArrayOfJobStatus");
            // Six text columns come first, then two DateTime columns; Rows.Add below must give its
            // values in this order.
            foreach (string column in new[] { "JobId", "ModelId", "InputFileId", "Process", "Status", "Error" }) dt.Columns.Add(column, typeof(string));
            dt.Columns.Add("Submitted", typeof(DateTime));
            dt.Columns.Add("Completed", typeof(DateTime));
            foreach (var log in logs)
            {
                // Null dates become DBNull so the DateTime columns accept them, and the job id is
                // turned into text to match its column.
                dt.Rows.Add(log.TpmJobId.ToString(), log.OutputFileId, log.InputFileId, log.TpmProcess, log.TpmStatus, log.TpmError, (object)log.TpmSubmitDateTime ?? DBNull.Value, (object)log.TpmCompletedDateTime ?? DBNull.Value);
            }
            // JSON is used only when an Accept entry is exactly application/json; any other Accept
            // header, or none, gives XML with JobStatus rows.
            if (request.Headers.Accept.Any(a => a.MediaType == "application/json"))
            {
                return WebApiHelper.DataTableToJsonResponse(dt, false, dt.Rows.Count, true);
            }
            return WebApiHelper.DataTableToXmlResponse(dt, "JobStatus", true, false, dt.Rows.Count);
        }
    }
}
