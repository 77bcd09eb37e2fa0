/*
 * Serves a TPM job's status from the stored conversion logs alone, without asking TPM. It parses
 * the id, keeps the log with the latest submit time and hands it to
 * TpmController.JobStatusResponse, which answers 404 when there is none.
 */
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class FileConversionController
    {
        /// <summary>The status of a TPM job as its conversion log holds it (001 GetJobStatus).</summary>
        [HttpGet]
        [Route("JobStatusFromConversionLog/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetJobStatusFromConversionLog(HttpRequestMessage request, string id)
        {
            // A non-numeric id is redirected as bad input before any database access.
            if (!int.TryParse(id, out int jobId))
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, "Invalid TPM job id");
            }
            using (var context = new ApplicationDbContext())
            {
                // Descending order followed by Take(1) keeps only the newest submission.
                return TpmController.JobStatusResponse(request, User, context, context.ConversionLogs.Where(a => a.TpmJobId == jobId).OrderByDescending(a => a.TpmSubmitDateTime).Take(1).ToList());
            }
        }
    }
}
