/*
 * Receives callbacks from an external conversion service (called TPM in the code) and records them
 * against stored conversion log rows. The "Started" endpoint reads JobId and OutputId from form
 * data and parses the job id. It then looks for a log row matching both values, falling back to a
 * match on output id alone, marks that row as in progress and writes a usage log entry. The
 * "ResultLocation" endpoint picks a parser by body type and hands XML or form data to helpers that
 * report failure through a ref error string.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Content;
using DraroTra.EFModels.Content;
using DraroTra.EFModels.FileConversion;
using DraroTra.Identity;
using DraroTra.Logic;
using DraroTra.Logic.Interfaces;
using DraroTra.Logic.ObjectCopiers;
using DraroTra.Logic.Validation;
using DraroTra.Logic.Validation.FileConversion;

namespace DraroTra.Controllers
{
    [RoutePrefix("FileConversion")]
    public partial class FileConversionController : ApiController
    {
        /// <summary>
        /// Handles the notice that a conversion job has begun: it answers 400 for an unparseable
        /// job id, 200 when a log row was updated and 404 when no row matches.
        /// </summary>
        [HttpPost]
        [Route("Started")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReceiveInProgressNotification(HttpRequestMessage request)
        {
            // Stays null when the body is not form data, and the lookups below then receive null.
            NameValueCollection formData = null;
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }

            string reportedJobIdValue = WebApiHelper.GetValuesFromNvc(formData, "JobId").FirstOrDefault();
            string outputId = WebApiHelper.GetValuesFromNvc(formData, "OutputId").FirstOrDefault();

            int jobId = -1;
            // A job id such as "42" parses to 42, while an empty, blank or non-numeric value such
            // as "abc" ends the request with a bad-request response quoting the raw value.
            if (string.IsNullOrWhiteSpace(reportedJobIdValue) || !int.TryParse(reportedJobIdValue, out jobId))
            {
                List<string> errors = new List<string>();
                errors.Add(string.Format("Failed to parse \"{0}\" as integer for TPM job Id.", reportedJobIdValue));
                return WebApiHelper.RedirectBadRequestInvalidInput(request, errors);
            }

            // Update JobId or to reflect what TPM proper says about the output file.
            // Output file Ids should be fairly unique, JobId is not reliable at this point.
            using (var db = new ApplicationDbContext())
            {
                FileConversionLog conversionLog = db.ConversionLogs.Where(a => a.TpmJobId == jobId && a.OutputFileId == outputId).FirstOrDefault();
                if (conversionLog != null)
                {
                    // Clearing the completion time and error resets a row that an earlier run may
                    // have finished or failed, so it reads as a fresh in-progress job.
                    conversionLog.TpmCompletedDateTime = null;
                    conversionLog.TpmStatus = "In Progress";
                    conversionLog.TpmError = null;
                    db.SaveChanges();

                    string usageDetails = string.Format("JobId: {0}, OutputFileId: {1}", jobId, outputId);
                    UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobStarted", false, 1, null, usageDetails);

                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("") };
                }

                // if first look-up fails by jobId then look for a match using only the outputId
                conversionLog = db.ConversionLogs.Where(a => a.OutputFileId == outputId).FirstOrDefault();
                if (conversionLog != null)
                {
                    // Kept only so the usage log can show the change, for example from job 17 to
                    // job 42.
                    int previousJobId = conversionLog.TpmJobId;

                    conversionLog.TpmJobId = jobId;
                    conversionLog.TpmCompletedDateTime = null;
                    conversionLog.TpmStatus = "In Progress";
                    conversionLog.TpmError = null;
                    db.SaveChanges();

                    string usageDetails = string.Format("Existing output {0} has been reprocessed by TPM. JobId changed from {1} to {2}.", conversionLog.OutputFileId, previousJobId, jobId);
                    UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobStarted", false, 1, null, usageDetails);
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("") };
                }
                else
                {
                    // Reached when neither lookup finds a row, and the same text is both logged
                    // and returned as the 404 body.
                    string usageDetails = string.Format("No record of TPM job {0} or output {1} exists in conversion logs.", jobId, outputId);
                    UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobStarted", false, 1, null, usageDetails);

                    return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(usageDetails) };
                }
            }
        }

        /// <summary>
        /// Accepts the result of a conversion job either as an XML body or as form data.
        /// </summary>
        [HttpPost]
        [Route("ResultLocation")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnResultsDirPathForTpmJob(HttpRequestMessage request)
        {
            // Only the media type "application/xml" takes this branch, and charset parameters are
            // not part of MediaType, so they don't stop the match.
            if (request.Content.Headers.ContentType != null && request.Content.Headers.ContentType.MediaType.Equals("application/xml"))
            {
                // Reads the whole body synchronously by waiting on the async read.
                string xmlBody = request.Content.ReadAsStringAsync().Result;
                string error = "";

                // The helper returns false and fills error on failure, and that message becomes
                // the 400 body as UTF-8 text.
                if (!ProcessXMLResults(request, ref error, xmlBody))
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent(error, Encoding.UTF8) };
                }
            }
            else if (request.Content.IsFormData())
            {
                string error = "";
                NameValueCollection data = WebApiHelper.ParseHttpContentAsFormData(request.Content);

                if (!ProcessFormDataResults(request, ref error, data))
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent(error, Encoding.UTF8) };
                }
            }
            // A body of any other type falls through both branches and still gets 200 with empty
            // content.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("") };
        }
    }
}
