/*
 * Submits a job to a web API in two POST requests. The first sends a JSON description of the job,
 * and its reply must be an integer job number. The second sends the raw bytes of the input file to
 * the jobs URL with that number appended. The base URL comes from the NewTpmWebUrl app setting
 * with "api/" added, and any failure is logged and reported as false rather than thrown.
 */
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;

using DraroTra.Logic.TpmSocket;

namespace DraroTra.Logic.TpmWebApi {
  public class GetInfoFromTpm {
    private string tpmWebUrl;
    private string tpmWebApiUrl;

    public GetInfoFromTpm() {
      tpmWebUrl = System.Configuration.ConfigurationManager.AppSettings["NewTpmWebUrl"];

      tpmWebApiUrl = tpmWebUrl + (!tpmWebUrl.EndsWith("/") ? "/" : "") + "api/"; 
    }

    public bool SubmitJob(string processName, string inputFilePath, string optionsString, out int jobNum) {
      bool ret = true;
      // If the file upload fails after the job was created, the method returns false but jobNum
      // keeps the created number.
      jobNum = -1;
      var urlStr = tpmWebApiUrl + "jobs";
      var jobSubmsgStr = "";

      try {


        var wc = new WebClient();
        // The user name, priority and options ID are fixed here; only the process name, options
        // string and file name vary per call.
        string userName = "Admin";
        int priority = 2;
        int optionsId = 1;
        jobSubmsgStr = new JObject {
                    { "UserName", new JValue(userName) },
                    { "ProcessName", new JValue(processName) },
                    { "OptionsID", new JValue(optionsId) },
                    { "OptionsString", new JValue(optionsString) },
                    { "Priority", new JValue(priority) },
                    { "FileName",new JValue(Path.GetFileName(inputFilePath)) }
        }.ToString();
        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
        // If the reply is not an integer, no file is uploaded and the method reports false.
        if (!Int32.TryParse(wc.UploadString(urlStr, "POST", jobSubmsgStr), out jobNum)) {
          jobNum = -1;
          throw new FormatException("Job creation reply is not a job number.");
        }

        // For job number 42 the file goes to "<base>api/jobs/42".
        var url = urlStr + "/" + jobNum.ToString();
        // The whole file is read into memory and sent in one request.
        byte[] allBytes = System.IO.File.ReadAllBytes(inputFilePath);
        byte[] resp = wc.UploadData(url, "POST", allBytes);
        var result = System.Text.Encoding.UTF8.GetString(resp);
      } catch (Exception e) {
        ExceptionUtility.LogExceptionToFile(e, $"SubmitJobToTpmViaMasterServiceWebApplication url:{urlStr} jubsubmsg:{jobSubmsgStr} jobnum:{jobNum}");
        ret = false;
      }
      return ret;
    }


  }
}
