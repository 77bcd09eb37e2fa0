/*
 * Wraps a document and model server's HTTP endpoints in blocking calls that use cookie-based
 * authentication. SignIn posts credentials and stores the returned auth cookies, and later
 * uploads, listings, status queries and downloads send those cookies through HttpMessaging.
 * Signout clears them. The uploads and GetJobStatus refuse to run until sign-in has succeeded.
 * Uploads are sent whole or cut into chunks of ChunkSizeBytes, and each list endpoint has a raw
 * string variant plus a typed variant that asks for XML, parses it and maps the matched elements
 * to item objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace TvpClientApi_NetStandard2
{
    /// <summary>
    /// Holds one server's base URL and the sign-in state. The instance is meant to be used as sign
    /// in, call, sign out, and every request method blocks on its task until the response arrives.
    /// </summary>
    public class ExternalServer
    {
        private string _serverUrl;
        public string ServerUrl {  get { return _serverUrl; } }

        /// <summary>
        /// Set together with _authCookies on a successful SignIn and cleared by Signout. The upload
        /// and status methods require it along with a non-empty cookie array.
        /// </summary>
        private bool _haveSignedIn;
        private DateTime? _signInDateTime;
        private string _signedInUserEmail;

        /// <summary>
        /// Cookies taken from the sign-in response. They stay null until SignIn succeeds and after
        /// Signout, and are passed unchanged to every later request.
        /// </summary>
        private Cookie[] _authCookies;

        /// <summary>
        /// Largest number of bytes sent per upload request: 200 * 1024 * 1024 = 209715200. It
        /// decides both the chunk count for seekable streams and the read size for non-seekable
        /// ones.
        /// </summary>
        private int _chunkSizeBytes = 200 * 1024 * 1024; // default
        public int ChunkSizeBytes
        {
            get
            {
                return _chunkSizeBytes;
            }
            set
            {
                _chunkSizeBytes = value;
            }
        }

        /// <summary>
        /// Only stores the URL and starts in the signed-out state. No request is made until a
        /// method is called.
        /// </summary>
        public ExternalServer(string url)
        {
            this._serverUrl = url;
            this._haveSignedIn = false;
            this._signInDateTime = null;
            this._signedInUserEmail = null;
            this._authCookies = null;
        }

        // returns false when no auth cookies were received
        public bool SignIn(string email, string password)
        {
            // Stays false, and leaves any earlier sign-in state untouched, unless the response
            // carries at least one auth cookie.
            bool retVal = false;

            System.Threading.Tasks.Task<WebResponse> response = null;
            string signInUrl = this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "signin";
            var formdata = new Dictionary<string, List<string>>() { { "Email", new List<string>() { email } }, { "Password", new List<string>() { password } } };

            // Posts the form fields Email and Password with no cookies, then blocks. A transport
            // failure surfaces from Wait as an AggregateException.
            response = HttpMessaging.SendPostRequestToUploadFormData(signInUrl, null, formdata);
            response.Wait();

            // Cookies are read from the response before it is closed. The base URL is passed so
            // the helper can relate the cookies to this server.
            Cookie[] authCookies = HttpMessaging.ExtractAuthCookiesFromResponse((HttpWebResponse)response.Result, this._serverUrl);
            response.Result.Close();
            // Only a non-empty cookie array counts as success. The email and the local time are
            // recorded with it.
            if ((authCookies != null) && (authCookies.Length > 0))
            {
                this._authCookies = authCookies;
                this._haveSignedIn = true;
                this._signInDateTime = DateTime.Now;
                this._signedInUserEmail = email;
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Posts to "signout" with the current cookies and clears all local sign-in state once the
        /// request has completed. It returns true whenever Wait does not throw; if Wait throws, the
        /// state is left as it was.
        /// </summary>
        public bool Signout()
        {
            bool retVal = false;

            System.Threading.Tasks.Task<WebResponse> response = null;
            string signoutUrl = this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "signout";

            response = HttpMessaging.SendPostRequestToUploadFormData(signoutUrl, this._authCookies, null);
            response.Wait();

            HttpWebResponse webResponse = (HttpWebResponse)response.Result;
            webResponse.Close();

            this._authCookies = null;
            this._haveSignedIn = false;
            this._signInDateTime = null;
            this._signedInUserEmail = null;
            retVal = true;

            return retVal;
        }

        /// <summary>
        /// Sends a plain GET to the base URL without cookies to see whether the server answers
        /// normally.
        /// </summary>
        public bool IsReady()
        {
            bool isReady = false;

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(this._serverUrl);
            webRequest.Method = "GET";
            Task<WebResponse> response = webRequest.GetResponseAsync();
            try
            {
                // The request fails with a WebException for error statuses and network failures,
                // wrapped in an AggregateException by Wait. Such failures are reported as false
                // after any error response is disposed. Other exceptions propagate.
                response.Wait();
            }
            catch (AggregateException ex) when (ex.InnerException is WebException)
            {
                ((WebException)ex.InnerException).Response?.Dispose();
                return false;
            }
            using (HttpWebResponse httpResponse = (HttpWebResponse)response.Result)
            {
                if ((httpResponse.StatusCode == HttpStatusCode.OK) &&
                    (!httpResponse.ResponseUri.LocalPath.StartsWith("/Error/", StringComparison.InvariantCultureIgnoreCase)))
                {
                    isReady = true;
                }
            }

            return isReady;
        }

        /// <summary>
        /// Uploads one file with its metadata to "models/upload" and writes the server's job id
        /// into jobId when the final response contains one. Returns false only when not signed in.
        /// After that check it returns true; the error text passed by ref to each HttpMessaging
        /// call is not inspected here.
        /// </summary>
        public bool UploadFile(UploadFolder folder, string projectId, string filename, Stream fileStream, ref string error, ref string jobId, string config = null, string options = null, string[] outputFileTypes = null, Dictionary<string, string> properties = null, string modelId = null)
        {
            bool retVal = false;

            // All three conditions must hold. An instance that was never signed in or has been
            // signed out fails here and error is set.
            if (!this._haveSignedIn || (this._authCookies == null) || (this._authCookies.Length == 0))
            {
                error = "Only signed in users can upload files";
                return retVal;
            }

            string uploadUrl = this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "models/upload";

            Dictionary<string, List<string>> metaData = new Dictionary<string, List<string>>();
            // Every request carries an UploadFolder field. Project also adds UploadToProject with
            // the given projectId, and an enum value outside the three cases throws
            // NotImplementedException.
            switch (folder)
            {
                case UploadFolder.Self: metaData.Add("UploadFolder", new List<string>() { "Self" }); break;
                case UploadFolder.Common: metaData.Add("UploadFolder", new List<string>() { "Common" }); break;
                case UploadFolder.Project: metaData.Add("UploadFolder", new List<string>() { "Project" }); metaData.Add("UploadToProject", new List<string>() { projectId }); break;
                default: throw new NotImplementedException();
            }

            // Each requested output type becomes one value of a multi-valued AdditionalOutput
            // field.
            if (outputFileTypes != null && outputFileTypes.Length > 0)
                metaData.Add("AdditionalOutput", outputFileTypes.ToList());

            if (modelId != null)
                metaData.Add("ExternalModelId", new List<string>() { modelId });

            // A non-blank options string wins: it sets UseCustomOptions=true and Options, and
            // config is then ignored. Config is sent only when options is null or whitespace.
            if (!string.IsNullOrWhiteSpace(options))
            {
                metaData.Add("UseCustomOptions", new List<string>() { "true" });
                metaData.Add("Options", new List<string>() { options });
            }
            else if (config != null)
            {
                metaData.Add("Config", new List<string>() { config });
            }

            if (properties != null)
            {
                // Each property becomes a numbered pair of fields with the same index. For { "Item
                // Name": "A" } at index 0 that is RendererRecommendation_Name_0=Item Name and
                // RendererRecommendation_Value_0=A.
                for (int i = 0; i < properties.Keys.Count; i++)
                {
                    var key = properties.Keys.ElementAt(i);
                    string val = null;

                    if (properties.TryGetValue(key, out val))
                    {
                        string name_key = string.Format("RendererRecommendation_Name_{0}", i);

                        metaData.Add(name_key, new List<string>() { key });

                        string value_key = string.Format("RendererRecommendation_Value_{0}", i);

                        metaData.Add(value_key, new List<string>() { val });
                    }
                }
            }

            // A seekable stream has a known length, so the chunk boundaries are worked out in
            // advance. Otherwise the stream is read chunk by chunk until the helper reports its
            // end.
            if (fileStream.CanSeek)
            {
                long fileLength = fileStream.Length;
                // Rounds up. With the default chunk size, a 500 MiB stream (524288000 bytes) gives
                // 2.5, so 3 chunks; a 100 MiB stream gives 1. An empty stream gives 0, so neither
                // branch runs, nothing is sent and jobId keeps its value.
                int numChunks = Convert.ToInt32(Math.Ceiling((double)fileLength / (double)this._chunkSizeBytes));
                if (numChunks == 1)
                {
                    // A single chunk is sent as one ordinary multipart upload, without StartTime.
                    string RawResponse = HttpMessaging.UploadFileToRemoteUrl(uploadUrl, "files[]", this._authCookies.ToArray(), filename, fileStream, ref error, metaData);
                    // Takes the text after "jobId" up to the next comma or quote.
                    // {"jobId":"abc123","state":1} gives abc123. Without a match, jobId keeps the
                    // caller's value.
                    Regex r = new Regex(".*jobId\":?\"?([^,\"]+)\"?.*");
                    Match m = r.Match(RawResponse);
                    if (m.Success)
                    {
                        jobId = m.Groups[1].Value;
                    }
                }
                else if (numChunks > 1)
                {
                    // Seconds since DateTime.MinValue, formatted with the current culture. It is
                    // added once before the loop, so every chunk of this upload carries the same
                    // StartTime value.
                    string startTime = (DateTime.Now- DateTime.MinValue).TotalSeconds.ToString();
                    metaData.Add("StartTime", new List<string>() { startTime });

                    for (int i = 0; i < numChunks; i++)
                    {
                        // Every chunk but the last is exactly _chunkSizeBytes long. The last takes
                        // the remainder: for 524288000 bytes, chunk 2 starts at 419430400 and has
                        // 104857600 bytes.
                        long blockSize = this._chunkSizeBytes;
                        long startByte = (long)i * this._chunkSizeBytes;
                        if (i == (numChunks - 1))
                        {
                            blockSize = fileLength - startByte;
                        }
                        // The end byte is inclusive, so the first default chunk spans 0 to
                        // 209715199.
                        long endByte = startByte + blockSize - 1;

                        // The total length is sent with every chunk. Only the last response is
                        // searched for the job id; earlier responses are discarded.
                        string RawResponse = HttpMessaging.UploadFileChunkToRemoteUrl(uploadUrl, "files[]", this._authCookies.ToArray(), filename, fileStream, startByte, endByte, fileLength, ref error, metaData);
                        
                        if (i == (numChunks - 1))
                        {
                            // last chunk
                            Regex r = new Regex(".*jobId\":?\"?([^,\"]+)\"?.*");
                            Match m = r.Match(RawResponse);
                            if (m.Success)
                            {
                                jobId = m.Groups[1].Value;
                            }
                        }
                    }
                }
            }
            else
            {
                // For a stream without a length, the helper reads up to _chunkSizeBytes from the
                // start offset and sets endOfFile when the data runs out. The loop keeps sending
                // until then.
                bool endOfFile = false;
                string startTime = (DateTime.Now - DateTime.MinValue).TotalSeconds.ToString();
                metaData.Add("StartTime", new List<string>() { startTime });
                int count = 0;

                while (!endOfFile)
                {
                    // The offset is counted from whole chunk sizes, so chunk n starts at n *
                    // _chunkSizeBytes whatever the helper actually read.
                    long startByte = (long)count * this._chunkSizeBytes;
                    count++;

                    string RawResponse = HttpMessaging.UploadStreamChunkToRemoteUrl(uploadUrl, "files[]", this._authCookies.ToArray(), filename, fileStream, startByte, this._chunkSizeBytes, ref endOfFile, ref error, metaData);

                    if (endOfFile)
                    {
                        // last chunk
                        Regex r = new Regex(".*jobId\":?\"?([^,\"]+)\"?.*");
                        Match m = r.Match(RawResponse);
                        if (m.Success)
                        {
                            jobId = m.Groups[1].Value;
                        }
                    }
                }
            }

            retVal = true;


            return retVal;
        }

        /// <summary>
        /// Returns the raw status response for a job, or null when not signed in or when the
        /// request put text into error.
        /// </summary>
        public string GetJobStatus(string jobId, ref string error)
        {
            if (!this._haveSignedIn || (this._authCookies == null) || (this._authCookies.Length == 0))
            {
                error = "Only signed in users can get file upload status";
                return null; // null = failure
            }

            // The job id is appended unescaped, e.g.
            // ".../FileConversion/JobStatusFromConversionLog/abc123".
            string statusUrl = this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "FileConversion/JobStatusFromConversionLog/" + jobId;

            string retVal = HttpMessaging.SendGetRequest(statusUrl, this._authCookies, ref error);
            // Failure is decided by the error text, not by the returned string, so a
            // whitespace-only error counts as success.
            if (!string.IsNullOrWhiteSpace(error))
            {
                return null; // null = failure
            }

            return retVal;
        }

        /// <summary>
        /// Picks the Accept value for the raw list calls: XML sends null, JSON sends
        /// "application/json".
        /// </summary>
        public enum ModelListFormat { XML, JSON }

        public enum PermissionLevel { None, Read, ReadWrite }

        /// <summary>
        /// Target folder for uploads. Only Project needs a projectId.
        /// </summary>
        public enum UploadFolder { Self, Common, Project }


        /// <summary>
        /// Fetches the processing configuration list as raw text in the requested format, sending
        /// the current cookies and asking for gzip or deflate encoding. Unlike the uploads it does
        /// not check sign-in state.
        /// </summary>
        [Obsolete("FileProcessingConfigListItem[] GetConfigList superseeds this method. Could still be used for compatability reasons.")]
        public string GetConfigList(ModelListFormat format, ref string error)
        {
            string acceptFormat = null;

            switch (format)
            {
                case ModelListFormat.XML: { acceptFormat = null; break; }
                case ModelListFormat.JSON: { acceptFormat = "application/json"; break; }
            }

            string acceptEncoding = "gzip, deflate";

            return HttpMessaging.SendGetRequest(this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "FileConversion/TpmProcessConfigs", this._authCookies, ref error, acceptFormat, acceptEncoding);
        }

        /// <summary>
        /// Requests the XML configuration list and maps each TpmProcess or TpmProcessConfiguration
        /// element to a FileProcessingConfigListItem. A parse failure returns an empty array with
        /// the parser's message in error.
        /// </summary>
        public FileProcessingConfigListItem[] GetConfigList(ref string error)
        {
            List<FileProcessingConfigListItem> procConfigList = new List<FileProcessingConfigListItem>();

            ExternalServer.ModelListFormat listFormat = ExternalServer.ModelListFormat.XML;
            string configListXml = this.GetConfigList(listFormat, ref error);

            // Parsing only happens when error is still null or empty. Because this overload doesn't
            // reset error, a non-empty value passed in by the caller skips the request result and
            // yields an empty array.
            if (string.IsNullOrEmpty(error))
            {
                XDocument xDoc = null;
                if (string.IsNullOrEmpty(error))
                {
                    // process and parse file content
                    try
                    {
                        xDoc = XDocument.Parse(configListXml);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        return procConfigList.ToArray();
                    }
                }

                // Both element names are searched and the results are appended in that order. A
                // document can therefore use either name or both, and all matches are returned.
                string[] xPaths = new string[] { "//ArrayOfTpmProcessConfiguration/TpmProcess", "//ArrayOfTpmProcessConfiguration/TpmProcessConfiguration" };

                foreach (string xPath in xPaths)
                {
                    var modelElements = xDoc.XPathSelectElements(xPath);
                    foreach (XElement configElement in modelElements)
                    {
                        var item = new FileProcessingConfigListItem(configElement);
                        if (item != null) procConfigList.Add(item);
                    }
                }
            }

            return procConfigList.ToArray(); // 0 items = failure
        }

        /// <summary>
        /// Builds a query string from the filters and fetches the model list as raw text. The
        /// values are appended as given.
        /// </summary>
        [Obsolete("ModelListItem[] GetModelList superseeds this method. Could still be used for compatability reasons.")]
        public string GetModelList(ModelListFormat format, string projectId, bool getImageBytes, bool crcOnly, ref string error, string sort = "ModifiedDate", bool sortDecending = true, string search = null, int limit = 0, int offset = 0, string reqOutputType = null)
        {
            Dictionary<string, string> queryFilters = new Dictionary<string, string>();
            // Image bytes are left out by sending Images=false. When they are wanted, no Images
            // parameter is sent at all.
            if (!getImageBytes)
            {
                queryFilters.Add("Images", "false");
            }
            if (crcOnly)
            {
                queryFilters.Add("crc_only", "true");
            }
            if (!string.IsNullOrWhiteSpace(projectId))
            {
                queryFilters.Add("projectId", projectId);
            }

            queryFilters.Add("sort", sort);
            queryFilters.Add("order", sortDecending ? "desc" : "asc");

            if (!String.IsNullOrEmpty(search))
            {
                queryFilters.Add("search", search);
            }

            // A limit of 0 means no limit parameter. A negative limit is still sent, while offset
            // is sent only when positive.
            if (limit != 0)
            {
                queryFilters.Add("limit", limit.ToString());
            }

            if (offset > 0)
            {
                queryFilters.Add("offset", offset.ToString());
            }
            
            if (reqOutputType != null)
            {
                queryFilters.Add("ReqType", reqOutputType);
            }

            // The first parameter is prefixed with "?" and later ones with "&". Images off,
            // projectId "p1" and the defaults give a query such as
            // ?Images=false&projectId=p1&sort=ModifiedDate&order=desc. With no filters the query
            // would be empty, but sort and order are always present.
            StringBuilder sb = new StringBuilder();
            int filterCount = 0;
            foreach (string key in queryFilters.Keys)
            {
                string val = queryFilters[key];
                if (filterCount == 0)
                {
                    sb.Append("?");
                }
                else if (filterCount > 0)
                {
                    sb.Append("&");
                }
                sb.AppendFormat("{0}={1}", key, val);
                filterCount++;
            }
            string queryString = sb.ToString();

            string acceptFormat = null;

            switch (format)
            {
                case ModelListFormat.XML: { acceptFormat = null; break; }
                case ModelListFormat.JSON: { acceptFormat = "application/json"; break; }
            }

            string acceptEncoding = "gzip, deflate";

            return HttpMessaging.SendGetRequest(this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "models" + queryString, this._authCookies, ref error, acceptFormat, acceptEncoding);
        }

        /// <summary>
        /// Fetches the model list as XML without image bytes or crc_only and maps each CADFile
        /// under ArrayOfCADFile to a ModelListItem.
        /// </summary>
        public ModelListItem[] GetModelList(string projectId, ref string error, string sort = "ModifiedDate", bool sortDecending = true, string search = null, int limit = 0, int offset = 0, string reqOutputType = null)
        {
            List<ModelListItem> modelList = new List<ModelListItem>();

            ExternalServer.ModelListFormat listFormat = ExternalServer.ModelListFormat.XML;
            bool getImageBytes = false;
            bool crcOnly = false;
            // Cleared first, so a stale value from the caller cannot block parsing. Any non-null
            // error set by the request, even an empty string, skips parsing and yields an empty
            // array.
            error = null;
            string modelListXml = this.GetModelList(listFormat, projectId, getImageBytes, crcOnly, ref error, sort, sortDecending, search, limit, offset, reqOutputType);

            if (error == null)
            {
                XDocument xDoc = null;
                if (error == null)
                {
                    // process and parse file content
                    try
                    {
                        xDoc = XDocument.Parse(modelListXml);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        return modelList.ToArray();
                    }
                }

                // Only this one element path is searched. A response with a different root yields
                // an empty array with error still null.
                string xPath = "//ArrayOfCADFile/CADFile";
                var modelElements = xDoc.XPathSelectElements(xPath);
                foreach (XElement modelElement in modelElements)
                {
                    var item = new ModelListItem(modelElement);
                    if (item != null) modelList.Add(item);
                }
            }


            return modelList.ToArray(); // 0 items = failure
        }



        /// <summary>
        /// Raw project list query. It works like the model list query but without projectId or
        /// Images, and by default it sorts by Name in descending order.
        /// </summary>
        [Obsolete("ProjectListItem[] GetProjectList superseeds this method. Could still be used for compatability reasons.")]
        public string GetProjectList(ModelListFormat format, bool crcOnly, ref string error, string sort = "Name", bool sortDecending = true, string search = null, int limit = 0, int offset = 0)
        {
            Dictionary<string, string> queryFilters = new Dictionary<string, string>();

            if (crcOnly)
            {
                queryFilters.Add("crc_only", "true");
            }

            queryFilters.Add("sort", sort);
            queryFilters.Add("order", sortDecending ? "desc" : "asc");

            if (!String.IsNullOrEmpty(search))
            {
                queryFilters.Add("search", search);
            }

            if (limit != 0)
            {
                queryFilters.Add("limit", limit.ToString());
            }

            if (offset > 0)
            {
                queryFilters.Add("offset", offset.ToString());
            }

            StringBuilder sb = new StringBuilder();
            int filterCount = 0;
            foreach (string key in queryFilters.Keys)
            {
                string val = queryFilters[key];
                if (filterCount == 0)
                {
                    sb.Append("?");
                }
                else if (filterCount > 0)
                {
                    sb.Append("&");
                }
                sb.AppendFormat("{0}={1}", key, val);
                filterCount++;
            }
            string queryString = sb.ToString();

            string acceptFormat = null;

            switch (format)
            {
                case ModelListFormat.XML: { acceptFormat = null; break; }
                case ModelListFormat.JSON: { acceptFormat = "application/json"; break; }
            }

            string acceptEncoding = "gzip, deflate";

            return HttpMessaging.SendGetRequest(this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "projects" + queryString, this._authCookies, ref error, acceptFormat, acceptEncoding);
        }

        /// <summary>
        /// Typed project list. It resets error, requests XML and maps Project elements to
        /// ProjectListItem objects. A parse failure returns an empty array with the message in
        /// error.
        /// </summary>
        public ProjectListItem[] GetProjectList(ref string error, string sort = "Name", bool sortDecending = true, string search = null, int limit = 0, int offset = 0)
        {
            List<ProjectListItem> projectList = new List<ProjectListItem>();

            ExternalServer.ModelListFormat listFormat = ExternalServer.ModelListFormat.XML;
            bool crcOnly = false;
            error = null;
            string proejctListXml = this.GetProjectList(listFormat, crcOnly, ref error, sort, sortDecending, search, limit, offset);

            if (error == null)
            {
                XDocument xDoc = null;
                if (error == null)
                {
                    // process and parse file content
                    try
                    {
                        xDoc = XDocument.Parse(proejctListXml);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        return projectList.ToArray();
                    }
                }

                // Both root shapes, ArrayOfProject and Projects, are accepted. Matches from the
                // two paths are combined in order.
                string[] xPaths = new string[] { "//ArrayOfProject/Project", "//Projects/Project" };

                foreach (string xPath in xPaths)
                {
                    var modelElements = xDoc.XPathSelectElements(xPath);
                    foreach (XElement projectElement in modelElements)
                    {
                        var item = new ProjectListItem(projectElement);
                        if (item != null) projectList.Add(item);
                    }
                }
            }
            return projectList.ToArray(); // 0 items = failure
        }

        /// <summary>
        /// Raw list of the nonproc files. It has the same query rules as the model list, with
        /// projectId and DataType added after the paging values.
        /// </summary>
        [Obsolete("NonProcListItem[] GetNonProcList superseeds this method. Could still be used for compatability reasons.")]
        public string GetNonProcList(ModelListFormat format, string projectId, bool crcOnly, ref string error, string sort = "ModifiedDate", bool sortDecending = true, string search = null, int limit = 0, int offset = 0, string reqDataType = null)
        {
            Dictionary<string, string> queryFilters = new Dictionary<string, string>();

            if (crcOnly)
            {
                queryFilters.Add("crc_only", "true");
            }

            queryFilters.Add("sort", sort);
            queryFilters.Add("order", sortDecending ? "desc" : "asc");

            if (!String.IsNullOrEmpty(search))
            {
                queryFilters.Add("search", search);
            }

            if (limit != 0)
            {
                queryFilters.Add("limit", limit.ToString());
            }

            if (offset > 0)
            {
                queryFilters.Add("offset", offset.ToString());
            }
            
            // A blank or whitespace projectId is left out, so the list is not limited to a
            // project.
            if (!string.IsNullOrWhiteSpace(projectId))
            {
                queryFilters.Add("projectId", projectId);
            }

            if (reqDataType != null)
            {
                queryFilters.Add("DataType", reqDataType);
            }

            StringBuilder sb = new StringBuilder();
            int filterCount = 0;
            foreach (string key in queryFilters.Keys)
            {
                string val = queryFilters[key];
                if (filterCount == 0)
                {
                    sb.Append("?");
                }
                else if (filterCount > 0)
                {
                    sb.Append("&");
                }
                sb.AppendFormat("{0}={1}", key, val);
                filterCount++;
            }
            string queryString = sb.ToString();

            string acceptFormat = null;

            switch (format)
            {
                case ModelListFormat.XML: { acceptFormat = null; break; }
                case ModelListFormat.JSON: { acceptFormat = "application/json"; break; }
            }

            string acceptEncoding = "gzip, deflate";

            return HttpMessaging.SendGetRequest(this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "nonproc" + queryString, this._authCookies, ref error, acceptFormat, acceptEncoding);
        }

        /// <summary>
        /// Typed nonproc list. It resets error, requests XML and maps each NonProcFile under
        /// ArrayOfNonProcFile to a NonProcListItem.
        /// </summary>
        public NonProcListItem[] GetNonProcList(string projectId, ref string error, string sort = "ModifiedDate", bool sortDecending = true, string search = null, int limit = 0, int offset = 0, string reqDataType = null)
        {
            List<NonProcListItem> nonProcList = new List<NonProcListItem>();

            ExternalServer.ModelListFormat listFormat = ExternalServer.ModelListFormat.XML;
            bool crcOnly = false;
            error = null;
            string nonProcListXml = this.GetNonProcList(listFormat, projectId, crcOnly, ref error, sort, sortDecending, search, limit, offset, reqDataType);

            if (error == null)
            {
                XDocument xDoc = null;
                if (error == null)
                {
                    // process and parse file content
                    try
                    {
                        xDoc = XDocument.Parse(nonProcListXml);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        return nonProcList.ToArray();
                    }
                }

                string xPath = "//ArrayOfNonProcFile/NonProcFile";
                var modelElements = xDoc.XPathSelectElements(xPath);
                foreach (XElement nonProcElement in modelElements)
                {
                    var item = new NonProcListItem(nonProcElement);
                    if (item != null) nonProcList.Add(item);
                }
            }

            return nonProcList.ToArray(); // 0 items = failure
        }


        /// <summary>
        /// Streams one output of a model into destinationStream from "Output/{modelId}/{type}".
        /// Unlike the uploads, there is no sign-in check; the current cookies, possibly null, are
        /// passed as they are, and the helper's result is returned.
        /// </summary>
        public bool DownloadOutput(Stream destinationStream, string modelId, string type, ref string filename, ref string error)
        {
            string url = this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "Output/" + modelId + "/" + type;

            return HttpMessaging.SentHttpGetRequestSaveContentToStream(destinationStream, ref filename, url, this._authCookies, ref error, null, null);
        }

        /// <summary>
        /// Same download path as DownloadOutput, but for the model file itself at
        /// "Models/{modelId}".
        /// </summary>
        public bool DownloadModel(Stream destinationStream, string modelId, ref string filename, ref string error)
        {
            string url = this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "Models/" + modelId;

            return HttpMessaging.SentHttpGetRequestSaveContentToStream(destinationStream, ref filename, url, this._authCookies, ref error, null, null);
        }


        /// <summary>
        /// Uploads to "nonproc/upload" with the same folder, chunking and StartTime rules as
        /// UploadFile. No config, options, properties or job id are involved: every response is
        /// discarded, and true is returned once the sign-in check passes.
        /// </summary>
        public bool UploadNonProcFile(UploadFolder folder, string projectId, string filename, Stream fileStream, ref string error, string dataType = null)
        {
            bool retVal = false;

            if (!this._haveSignedIn || (this._authCookies == null) || (this._authCookies.Length == 0))
            {
                error = "Only signed in users can upload files";
                return retVal;
            }

            string uploadUrl = this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "nonproc/upload";

            Dictionary<string, List<string>> metaData = new Dictionary<string, List<string>>();
            switch (folder)
            {
                case UploadFolder.Self: metaData.Add("UploadFolder", new List<string>() { "Self" }); break;
                case UploadFolder.Common: metaData.Add("UploadFolder", new List<string>() { "Common" }); break;
                case UploadFolder.Project: metaData.Add("UploadFolder", new List<string>() { "Project" }); metaData.Add("UploadToProject", new List<string>() { projectId }); break;
                default: throw new NotImplementedException();
            }

            // DataType is sent only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(dataType))
            {
                metaData.Add("DataType", new List<string>() { dataType });
            }

            // An empty seekable stream again gives zero chunks, so nothing is uploaded and the
            // result is still true.
            if (fileStream.CanSeek)
            {
                long fileLength = fileStream.Length;
                int numChunks = Convert.ToInt32(Math.Ceiling((double)fileLength / (double)this._chunkSizeBytes));

                if (numChunks == 1)
                {
                    string RawResponse = HttpMessaging.UploadFileToRemoteUrl(uploadUrl, "files[]", this._authCookies.ToArray(), filename, fileStream, ref error, metaData);
                }
                else if (numChunks > 1)
                {
                    string startTime = (DateTime.Now - DateTime.MinValue).TotalSeconds.ToString();
                    metaData.Add("StartTime", new List<string>() { startTime });

                    for (int i = 0; i < numChunks; i++)
                    {
                        long blockSize = this._chunkSizeBytes;
                        long startByte = (long)i * this._chunkSizeBytes;
                        if (i == (numChunks - 1))
                        {
                            blockSize = fileLength - startByte;
                        }
                        long endByte = startByte + blockSize - 1;

                        string RawResponse = HttpMessaging.UploadFileChunkToRemoteUrl(uploadUrl, "files[]", this._authCookies.ToArray(), filename, fileStream, startByte, endByte, fileLength, ref error, metaData);
                    }
                }
            }
            else
            {
                bool endOfFile = false;
                string startTime = (DateTime.Now - DateTime.MinValue).TotalSeconds.ToString();
                metaData.Add("StartTime", new List<string>() { startTime });
                int count = 0;

                while (!endOfFile)
                {
                    long startByte = (long)count * this._chunkSizeBytes;
                    count++;

                    // Runs until the helper sets endOfFile. Each offset is count *
                    // _chunkSizeBytes, as in UploadFile.
                    string RawResponse = HttpMessaging.UploadStreamChunkToRemoteUrl(uploadUrl, "files[]", this._authCookies.ToArray(), filename, fileStream, startByte, this._chunkSizeBytes, ref endOfFile, ref error, metaData);
                }
            }

            retVal = true;

            return retVal;
        }

        /// <summary>
        /// Downloads a nonproc file from "NonProc/{id}" into the stream through the same helper as
        /// the model downloads.
        /// </summary>
        public bool DownloadNonProc(Stream destinationStream, string id, ref string filename, ref string error)
        {
            string url = this._serverUrl + ((!this._serverUrl.EndsWith("/")) ? "/" : "") + "NonProc/" + id;

            return HttpMessaging.SentHttpGetRequestSaveContentToStream(destinationStream, ref filename, url, this._authCookies, ref error, null, null);
        }

        /// <summary>
        /// Returns a shallow copy of the cookie array, so reordering or replacing entries does not
        /// affect this instance. It needs a prior successful SignIn, because the array is null
        /// otherwise.
        /// </summary>
        public Cookie[] GetAuthCookies()
        {
            return (Cookie[])this._authCookies.Clone();
        }

        /// <summary>
        /// Returns a copy of a model-list document with the models removed that do not match
        /// itemName and, when given, itemRev. Matching uses the "Item Name" and "Item Rev" entries
        /// in each model's ArrayOfRendererRecommendation.
        /// </summary>
        public XDocument FilterModelList(XDocument xDoc, string itemName, string itemRev)
        {
            // Deep copy, so removing elements below never changes the caller's document.
            XDocument filteredXDoc = new XDocument(xDoc);
            var modelsToRemove = new List<XElement>();
            // Only direct children of the root are treated as models. A model without an
            // ArrayOfRendererRecommendation child is always kept.
            foreach (XElement modelElement in filteredXDoc.Root.Elements())
            {
                var rendererRecomendations = modelElement.Elements().Where(a => a.Name.LocalName == "ArrayOfRendererRecommendation").FirstOrDefault();
                if (rendererRecomendations != null) // ArrayOfRendererRecommendation
                {
                    bool haveItemName = false, haveItemRev = false;

                    string filenameItemName = null, filenameItemRev = null;

                    var ItemRevRecomendations = rendererRecomendations.Elements().Where(a => a.Name.LocalName == "RendererRecommendation");
                    foreach (var recomendationElem in ItemRevRecomendations)
                    {
                        // Each RendererRecommendation must carry both Name and Value attributes,
                        // or .Value throws NullReferenceException. If a name repeats, the last
                        // value wins.
                        string name = recomendationElem.Attribute("Name").Value;
                        string value = recomendationElem.Attribute("Value").Value;

                        if (name == "Item Name")
                        {
                            haveItemName = true;
                            filenameItemName = value;
                        }

                        if (name == "Item Rev")
                        {
                            haveItemRev = true;
                            filenameItemRev = value;
                        }
                    }

                    // With itemName null nothing is removed, and itemRev is ignored. Otherwise a
                    // model is dropped when its Item Name is missing or different; with a matching
                    // name and itemRev set, it is also dropped when its Item Rev is missing or
                    // different. For itemName "A" and itemRev "2", a model with A/1 is removed and
                    // one with A/2 is kept. The comparisons are case-sensitive.
                    if (itemName != null)
                    {
                        if (!haveItemName || (haveItemName && filenameItemName != itemName))
                        {
                            modelsToRemove.Add(modelElement);
                        }
                        else if (itemRev != null && haveItemName && filenameItemName == itemName)
                        {
                            if (!haveItemRev || (haveItemRev && filenameItemRev != itemRev))
                            {
                                modelsToRemove.Add(modelElement);
                            }
                        }
                    }
                }
            }

            // Removal happens after the scan because removing elements while iterating Elements()
            // would disturb the enumeration.
            foreach (var modelElementToRemove in modelsToRemove)
            {
                modelElementToRemove.Remove();
            }

            return filteredXDoc;
        }

        /// <summary>
        /// Serializes a document to an indented string with two-space indents and CRLF line breaks,
        /// written through the given encoding. A null document gives null.
        /// </summary>
        public static string WriteXmlToString(XDocument xDocument, Encoding encoding)
        {
            string xmlString = null;

            if (xDocument != null)
            {
                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings()
                {
                    CheckCharacters = true,
                    Encoding = encoding,
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace,
                    WriteEndDocumentOnClose = true,
                };

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (StreamWriter streamWriter = new StreamWriter(memoryStream, encoding))
                    {
                        // The XmlWriter must be disposed before reading, so its output is flushed
                        // through the StreamWriter into memoryStream.
                        using (XmlWriter xmlWriter = XmlWriter.Create(streamWriter, xmlWriterSettings))
                        {
                            xDocument.WriteTo(xmlWriter);
                        }

                        // Rewinds to the start, because the position is at the end after writing
                        // and ReadToEnd would return nothing.
                        memoryStream.Position = 0;

                        // To read the text back from the memory stream
                        using (StreamReader streamReader = new StreamReader(memoryStream))
                        {
                            // The StreamReader detects a byte order mark if the encoding wrote
                            // one, and otherwise decodes as UTF-8.
                            xmlString = streamReader.ReadToEnd();
                        }
                    }
                }
            }

            return xmlString;
        }
    }

}
