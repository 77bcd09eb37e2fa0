/*
 * Asks the server once per run to update all conversion logs, sending a POST with no body after
 * passing the server address to the service's WaitForStartup. A null response or a non-success
 * status is logged and written to the database event log, with the response body appended when it
 * can be read. With debug logging on, a summary entry is written that carries the error text, or
 * no text when the call succeeded.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using NLog;

namespace WindowsService.Tpm
{
    class TpmJobStatusManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static void RunScheduled(BelraNor service)
        {
            bool enabled = false;

            bool DebugLogging = false;
            // A missing or unparseable setting leaves DebugLogging false.
            if (bool.TryParse(ConfigurationManager.AppSettings["TpmJobListChecks_DebugLogging"], out enabled))
            {
                DebugLogging = enabled;
            }

            // TesServerUrl is used when it is set; otherwise TvpServerUrl is used.
            string serverAddress = ConfigurationManager.AppSettings["TesServerUrl"];
            if (string.IsNullOrWhiteSpace(serverAddress))
            {
                serverAddress = ConfigurationManager.AppSettings["TvpServerUrl"];
            }
            service.WaitForStartup(serverAddress);
            // Checked after the startup wait, so a stop request made during the wait still
            // prevents the request.
            if (service.IsStopping()) return;

            string errorMsg = null;
            string contentUriString = serverAddress + (serverAddress.EndsWith("/") ? "" : "/") + "TPM/UpdateAllConversionLogs";
            var httpReq = new HttpRequestMessage();
            httpReq.Method = HttpMethod.Post;
            httpReq.RequestUri = new Uri(contentUriString);
            httpReq.Content = null;
            var checkAllLogsResponse = service.SendRequestToApi(httpReq, 30);

            // A null response is treated as a failure, just like an error status.
            if (checkAllLogsResponse == null || !checkAllLogsResponse.IsSuccessStatusCode)
            {
                errorMsg = "Error response or timeout when asking TVP to update file conversion logs.";

                string responseMessage = null;
                if (checkAllLogsResponse != null)
                {
                    try
                    {
                        // If reading the body fails, the base message is still logged without it.
                        Task<string> contentTaskString = checkAllLogsResponse.Content.ReadAsStringAsync();
                        contentTaskString.Wait();
                        responseMessage = contentTaskString.Result;
                        errorMsg = errorMsg + " " + responseMessage;
                    }
                    catch { }
                }

                logger.Error("[TpmJobListChecks] {0}", errorMsg);
                service.WriteToDatabaseEventLog("TpmJobListChecks", "Check Fail", 0, errorMsg);
            }

            if (DebugLogging)
            {
                service.WriteToDatabaseEventLog("TpmJobListChecks", "Summary", 0, errorMsg);
            }
        }
    }
}
