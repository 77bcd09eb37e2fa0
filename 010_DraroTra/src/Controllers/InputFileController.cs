/*
 * Serves one stored input-data file for a GUID id, but only to users in the Admin role and only
 * when the AllowDownloadInputData setting parses as true. The id selects a directory under
 * DataDir/InputData, the first file found there is sent through WebApiHelper as an octet-stream,
 * and each refusal or successful download is recorded through UsageLogHelper.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security.Jwt;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using DraroTra.Logic;


namespace DraroTra.Controllers
{
    [RoutePrefix("InputFiles")]
    public class InputFileController : ApiController
    {
        [HttpHead]
        [HttpGet]
        [Route("{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnInputFile(string id, HttpRequestMessage request)
        {
            // Falls back to the OWIN authentication user when the controller has none, because
            // every later step reads this.User.
            if (this.User == null)
            {
                this.User = request.GetOwinContext().Authentication.User;
            }
            string userId = this.User.Identity.GetUserId();
            bool isAdmin = this.User.IsInRole("Admin");
            bool allowDownloadInput = false;
            // A missing or unparseable setting leaves allowDownloadInput false, so downloads stay
            // off unless the setting is explicitly true.
            bool.TryParse(ConfigurationManager.AppSettings["AllowDownloadInputData"], out allowDownloadInput);
            // Refusals answer 404 rather than 403, the same status as a bad id or a missing file.
            if (!isAdmin || !allowDownloadInput)
            {
                UsageLogHelper.RecordInputFileAccessFailEvent(this.User.Identity.GetUserId(), id, null, "Downloading of input data is forbidden");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            Guid idGuid = Guid.Empty;
            if(!Guid.TryParse(id, out idGuid))
            {
                UsageLogHelper.RecordInputFileAccessFailEvent(this.User.Identity.GetUserId(), id, null, "Id is not a valid GUID");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            // Guid.ToString() gives the lowercase hyphenated form, so "{ABC…}" and "abc…" both map
            // to the same directory name.
            id = idGuid.ToString();
            FileInfo fi = null;
            string fileDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "InputData"), id);
            if(Directory.Exists(fileDir))
            {
                // Only the first entry GetFiles returns is served; any other files in the
                // directory are ignored.
                string[] matchingFiles = Directory.GetFiles(fileDir);
                if(matchingFiles.Count() > 0)
                {
                    fi = new FileInfo(matchingFiles[0]);
                }
            }
            if (fi == null || !fi.Exists)
            {
                UsageLogHelper.RecordInputFileAccessFailEvent(this.User.Identity.GetUserId(), id, fi?.Name, "File not found");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // A null ETag is handed to the helper; caching is limited to Private cache-control.
            string eTag = null;
            System.Net.Http.Headers.CacheControlHeaderValue cacheControl = new System.Net.Http.Headers.CacheControlHeaderValue() { Private = true };
            System.Net.Http.Headers.MediaTypeHeaderValue contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            Dictionary<string, string> contentDisposition = new Dictionary<string, string>();
            HttpResponseMessage response = WebApiHelper.ReturnFileAsHttpResponse(this.Request, fi, eTag, cacheControl, contentType, contentDisposition);
            // Only successful responses are logged as accesses; failures from the helper are not
            // recorded here.
            if(response.IsSuccessStatusCode)
            {
                UsageLogHelper.RecordInputFileAccessEvent(userId, id, fi.Name);
            }
            return response;
        }
    }
}
