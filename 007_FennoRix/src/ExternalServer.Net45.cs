using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
///-------------------------------------------------------------------------------------------------
// file:	TVPTestClientApiLibrary\ExternalServer.cs
//
// summary:	Implements the external server class
///-------------------------------------------------------------------------------------------------

///-------------------------------------------------------------------------------------------------
// namespace: TvpClientApi
//
// summary:	Tvp client API
///-------------------------------------------------------------------------------------------------
namespace FennoRix
{
    ///-------------------------------------------------------------------------------------------------
    // class:	ExternalServer
    //
    // summary:	External server.
    ///-------------------------------------------------------------------------------------------------
    public class ExternalServer
    {
        ///-------------------------------------------------------------------------------------------------
        // enum:	This enum is used to format a model list request, so that the response can then be parsed as
        //               XML or Json accordingly
        //
        // summary:	Values that represent ModelListFormat
        ///-------------------------------------------------------------------------------------------------
        internal enum ModelListFormat { XML, JSON };

        // The web server URL provided.
        private string _serverUrl;

        // true to have signed in
        private bool _haveSignedIn;

        // The sign in date time
        private DateTime? _signInDateTime;

        // The signed in user email
        private string _signedInUserEmail;
        
        // HTTP authentication cookies
        private Cookie[] _authCookies;

        // Custom size in bytes to chunk uploads into, if desired, to track progress
        private int _chunkSizeBytes = 200 * 1024 * 1024;

        ///-------------------------------------------------------------------------------------------------
        // property:	public string ServerUrl
        //
        // summary:	Gets the address of the server
        //
        // returns:	the server address (used to create the API instance).
        ///-------------------------------------------------------------------------------------------------
        public string ServerUrl {
            get {
                return _serverUrl;
            }
        }

        /// <summary>
        /// This is the byte size of each upload chunk. The default is 200 × 1024 × 1024 =
        /// 209,715,200. It must be positive, because the upload methods divide by it. Changing it
        /// between chunks of one upload would break the offsets, which are computed from the
        /// current value.
        /// </summary>
        public int ChunkSizeBytes
        {
            get { return _chunkSizeBytes; }
            set { _chunkSizeBytes = value; }
        }
    
        ///-------------------------------------------------------------------------------------------------
        // constructor:	public ExternalServer(string url)
        //
        // summary:	Constructor
        //
        // param name="url":	URL of the document.
        ///-------------------------------------------------------------------------------------------------
        public ExternalServer(string url)
        {
            // The URL is stored as given. Every endpoint adds a "/" only when the URL does not
            // already end with one, so both forms work.
            _serverUrl = url;

            _haveSignedIn = false;
            _signInDateTime = null;
            _signedInUserEmail = null;

            _authCookies = null;
        }


    
        ///-------------------------------------------------------------------------------------------------
        // method:	public bool IsReady()
        //
        // summary:	Query if this object is ready
        //
        // returns:	true if ready, false if not
        ///-------------------------------------------------------------------------------------------------
        public bool IsReady()
        {
            var result = false;

            var uploadUri = this._serverUrl;

            var headers = new Dictionary<HttpRequestHeader, string>
                          {
                              { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                          };

            string tempErrorVar = null;
            // The error text from this request is discarded. IsReady reports only true or false.
            using var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref tempErrorVar);

            // A 200 status alone is not enough. ResponseUri is the address after any redirects, so
            // a redirect to a page under /Error/ also counts as not ready. The path check ignores
            // case.
            if (response.StatusCode == HttpStatusCode.OK && !response.ResponseUri.LocalPath.StartsWith("/Error/", StringComparison.InvariantCultureIgnoreCase)) {
                result = true;
            }

            return result;
        }
    
        ///-------------------------------------------------------------------------------------------------
        // method:	public bool SignIn(string email, string password)
        //
        // summary:	Sign in
        //
        // returns:	true if it succeeds, false if it fails
        ///-------------------------------------------------------------------------------------------------
        public bool SignIn(string email, string password)
        {
            var result = false;

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "signin";

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            var formData = new Dictionary<String, List<string>>
                              {
                                  { "Email", new List<string> { email } },
                                  { "Password", new List<string> { password } },
                              };

            // No cookies are sent with the sign-in request itself. Any existing session is
            // replaced only if new cookies come back.
            using var response = HttpMessaging.SendPostRequestToUploadFormData(uploadUri, null, headers, formData);

            // Success depends only on whether the response set auth cookies, not on the HTTP
            // status. A response without cookies leaves any earlier sign-in state unchanged.
            var cookies = HttpMessaging.ExtractAuthCookiesFromResponse(response, this._serverUrl);
            if (cookies != null && cookies.Length > 0)
            {
                _authCookies = cookies;
                _haveSignedIn = true;
                _signInDateTime = DateTime.Now;
                _signedInUserEmail = email;

                result = true;
            }

            return result;
        }
        

        ///-------------------------------------------------------------------------------------------------
        // method:	public bool SignIn(string openIdConnectIdToken)
        //
        // summary:	Sign in (overload), accepts an OIDC id token
        //
        // returns:	true if it succeeds, false if it fails
        ///-------------------------------------------------------------------------------------------------
        public bool SignIn(string openIdConnectIdToken)
        {
            var result = false;

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "oidcsignin";

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            var formData = new Dictionary<String, List<string>>
                              {
                                  { "id_token", new List<string> { openIdConnectIdToken } },
                              };

            using var response = HttpMessaging.SendPostRequestToUploadFormData(uploadUri, null, headers, formData);

            var cookies = HttpMessaging.ExtractAuthCookiesFromResponse(response, this._serverUrl);
            if (cookies != null && cookies.Length > 0)
            {
                _authCookies = cookies;
                _haveSignedIn = true;
                // Unlike the email sign-in, this leaves _signedInUserEmail unchanged, because no
                // email is known here.
                _signInDateTime = DateTime.Now;

                result = true;
            }

            return result;
        }

    
        ///-------------------------------------------------------------------------------------------------
        // method:	public bool SignOut()
        //
        // summary:	Sign out
        //
        // returns:	true if it succeeds, false if it fails
        ///-------------------------------------------------------------------------------------------------
        public bool SignOut()
        {
            var result = false;

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "signout";

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            Dictionary<String, List<string>> formData = null;
            // The response is not inspected. Local sign-in state is cleared, and true is returned,
            // whatever the server answers.
            using var response = HttpMessaging.SendPostRequestToUploadFormData(uploadUri, _authCookies, headers, formData);

            // After this, every method guarded by _haveSignedIn refuses until the next successful
            // SignIn.
            _authCookies = null;
            _haveSignedIn = false;
            _signInDateTime = null;
            _signedInUserEmail = null;

            result = true;

            return result;
        }

    
        ///-------------------------------------------------------------------------------------------------
        // method:	public bool UploadFile(UploadFolder folder, string projectId, string filename,
        //             Stream fileStream, string[] outputFileTypes, ref string error)
        //
        // summary:	Uploads a file
        //
        // returns:	OK if it succeeds, fail if not
        //
        // param name="folder">     	The folder.
        // param name="projectId">  	The project identifier.
        // param name="filename">   	Filename of the file, including file extension but not full path
        //  Only the filename and extension are used - not the full path.
        // param name="fileStream"> 	The stream containing the file data.
        // param name="outputFileTypes">	List of additional desired outputs to be generated.
        // param name="error">      	Output error message from API, if any
        ///-------------------------------------------------------------------------------------------------

        public bool UploadFile(UploadFolder folder, string projectId, string filename, Stream fileStream, string[] outputFileTypes, ref string error)
        {
            // This overload sends no config, options or renderer properties.
            return UploadFile(folder, projectId, filename, fileStream, outputFileTypes, null, null, null, ref error);
        }
        public bool UploadFile(UploadFolder folder, string projectId, string filename, Stream fileStream,
            string[] outputFileTypes, string config, string options, Dictionary<string,string> properties, ref string error)
        {
            var result = false;

            // Uploads are refused locally, without any request, unless a sign-in produced a
            // non-empty cookie set.
            if (!_haveSignedIn || _authCookies == null || _authCookies.Length == 0)
            {
                error = "Only signed in users can upload files";
                return result;
            }

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "models/upload";
            
            var formData = new Dictionary<String, List<string>>();

            switch (folder) {
                case UploadFolder.Self:
                    formData.Add("UploadFolder", new List<string> { "Self" });
                    break;

                case UploadFolder.Common:
                    formData.Add("UploadFolder", new List<string> { "Common" });
                    break;

                case UploadFolder.Project:
                    formData.Add("UploadFolder", new List<string> { "Project" });
                    // projectId is only sent for project uploads. For Self and Common it is
                    // ignored.
                    formData.Add("UploadToProject", new List<string> { projectId });
                    break;

                // DEFAULT sends no folder, so the server puts the upload where it puts any upload without one.
                case UploadFolder.DEFAULT:
                    break;

                default:
                    throw(new ArgumentOutOfRangeException("folder"));
            }

            // All output types go under one field name with several values. A null or empty array
            // sends nothing.
            if (outputFileTypes != null && outputFileTypes.Length > 0)
                    formData.Add("AdditionalOutput", outputFileTypes.ToList() );

            // Non-blank options take precedence, and when they are present config is ignored.
            // Config is only sent when options is blank and config is non-null. An empty config
            // string is still sent.
            if(!string.IsNullOrWhiteSpace(options))
            {
                //we'll include both so we can use custom options anywhere
                formData.Add("UseCustomOptions", new List<string> { "true" });
                formData.Add("Options", new List<string> { options });
            }
            else if(config != null)
            {
                formData.Add("Config", new List<string> { config });
            }

            //unit property fix
            if (properties != null)
            {
                // Each dictionary entry becomes a numbered pair of fields. Entry x sends
                // RendererRecommendation_Name_x with the key and RendererRecommendation_Value_x
                // with the value. For example, {"Units":"mm"} sends
                // RendererRecommendation_Name_0=Units and RendererRecommendation_Value_0=mm. The
                // numbering follows the dictionary's enumeration order.
                for (var x = 0; x < properties.Keys.Count; x++)
                {
                    var key = properties.Keys.ElementAt(x);
                    string value = null;
                    if (properties.TryGetValue(key, out value))
                    {
                        var propname = string.Format("RendererRecommendation_Name_{0}",x);
                        formData.Add(propname,new List<string> { key });

                        var rvname = string.Format("RendererRecommendation_Value_{0}", x);
                        formData.Add(rvname, new List<string> { value });
                    }
                }
            }

            HttpStatusCode? statusCode = null;
            string responseBody = null;

            // A seekable stream has a known Length and can be split into fixed byte ranges.
            // Anything else goes through the open-ended stream loop below.
            if(fileStream.CanSeek) //Chunk uploads only grant status codes for disk files
            {
                long totalBytes = fileStream.Length;
                // Number of chunks, rounded up. With the default 209,715,200-byte chunk, a
                // 500,000,000-byte file gives 500000000 / 209715200 ≈ 2.38, so 3 chunks. A
                // zero-length stream gives 0 chunks, so neither branch below sends anything,
                // statusCode stays null and the method returns false. ChunkSizeBytes must be
                // positive: a zero size makes the division infinite and Convert.ToInt32 throws
                // OverflowException.
                int totalChunks = Convert.ToInt32(Math.Ceiling((double)totalBytes / (double)_chunkSizeBytes));

                if (totalChunks == 1)
                {
                    // A stream no larger than one chunk is sent in a single plain upload, without
                    // StartTime or range fields.
                    var response = HttpMessaging.UploadFileToRemoteUrl(uploadUri, "files[]", _authCookies.ToArray(), filename, fileStream, formData, ref error);
                    responseBody = HttpMessaging.ReadHttpResponseAsString(response, ref error);
                    statusCode = response.StatusCode;
                }
                else if(totalChunks > 1)
                {
                    // The StartTime is computed once, before the loop, and the same value goes
                    // with every chunk of this upload. It is the seconds elapsed since
                    // DateTime.MinValue, written as a culture-formatted string.
                    var startTime = ((DateTime.Now - DateTime.MinValue).TotalSeconds).ToString();
                    formData.Add("StartTime", new List<string> { startTime });

                    //Divide into chunks set to chunkSizeBytes and loop through each, rendering them with the same StartTime as parameter
                    for (int chunk = 0; chunk < totalChunks; chunk++)
                    {
                        //Set default and parse variables in order to send chunks info in API parameters
                        long chunkSizeBytes = _chunkSizeBytes;
                        // The cast to long comes before the multiply so the offset can't overflow
                        // int. For example, chunk 11 times 209,715,200 is 2,306,867,200, which is
                        // above Int32.MaxValue (2,147,483,647).
                        long chunkStart = (long)chunk * _chunkSizeBytes;
                        if (chunk == totalChunks - 1) //Last chunk will likely be shorter, fix this value
                        {
                            chunkSizeBytes = totalBytes - chunkStart;
                        }
                        // chunkEnd is inclusive. The first default chunk covers bytes 0 to
                        // 209,715,199. For the 500,000,000-byte example, the last chunk starts at
                        // 419,430,400, is 80,569,600 bytes long and ends at 499,999,999.
                        long chunkEnd = chunkStart + chunkSizeBytes - 1;

                        var response = HttpMessaging.UploadFileChunkToRemoteUrl(uploadUri, "files[]", _authCookies.ToArray(), filename, fileStream, chunkStart, chunkEnd,
                            totalBytes, formData, ref error);

                        responseBody = HttpMessaging.ReadHttpResponseAsString(response, ref error);
                        // Each chunk overwrites the status and body, so only the last chunk's
                        // response decides the result and supplies the job id. Earlier chunk
                        // responses are not checked.
                        statusCode = response.StatusCode;
                    }
                }
            }
            else //Use dynamic chunk size(s) if the stream doesn't know how long it is e.g. Request Body
            {
                bool isComplete = false;
                var startTime = ((DateTime.Now - DateTime.MinValue).TotalSeconds).ToString();
                formData.Add("StartTime", new List<string> { startTime });

                int chunk = 0;
                while (!isComplete)
                {
                    // The length of this stream is unknown, so the offset comes from the chunk
                    // count alone. The loop only stops when UploadStreamChunkToRemoteUrl sets
                    // isComplete to true.
                    long chunkStart = (long)chunk * _chunkSizeBytes;
                    chunk++;

                    var response = HttpMessaging.UploadStreamChunkToRemoteUrl(uploadUri, "files[]", _authCookies.ToArray(), filename, fileStream, chunkStart, _chunkSizeBytes,
                        ref isComplete, formData, ref error);

                    responseBody = HttpMessaging.ReadHttpResponseAsString(response, ref error);
                    // As in the seekable path, only the final chunk's status and body are kept.
                    statusCode = response.StatusCode;
                }
            }

            var jobId = -1;
            if (responseBody != null)
            {
                //finally check response body for the job id
                var rgx = new Regex(@".*jobId"":?""?([^,""]+)""?.*");
                var match = rgx.Match(responseBody);
                if (match.Success)
                {
                    if (!Int32.TryParse(match.Groups[1].Value, out jobId))
                    {
                        jobId = -1;
                    }
                }
            }

            // Success needs two things: a final HTTP 200, and a job id that was parsed from the
            // body. A 200 response without a job id still returns false.
            if (!statusCode.HasValue || statusCode != HttpStatusCode.OK)
            {
                result = false;
            }
            else if (jobId == -1)
            {
                // This appends to the error instead of replacing it, so any message the helpers
                // already set is kept. A null error simply becomes this text.
                error += "TPM job id -1 implies that that the file won't be processed.";
                result = false;
            }
            else
            {
                result = true;
            }

            return result;
        }
        
        ///-------------------------------------------------------------------------------------------------
        // method:	public Boolean UploadNonProcFile(UploadFolder folder, string projectId, string filename,
        //             Stream fileStream, ref string error)
        //
        // summary:	Uploads a NoProc/Document file
        //
        // returns:	OK if it succeeds, fail if not
        //
        // param name="folder">     	The folder.
        // param name="projectId">  	The project identifier.
        // param name="filename">   	Filename of the file, including file extension but not full path
        //  Only the filename and extension are used - not the full path.
        // param name="fileStream"> 	The stream containing the file data.
        // param name="error">      	Output error message from API, if any
        ///-------------------------------------------------------------------------------------------------
        public Boolean UploadNonProcFile(UploadFolder folder, string projectId, string filename,
            Stream fileStream, ref string error, string dataType = null)
        {
            var result = false;

            if (!_haveSignedIn || _authCookies == null || _authCookies.Length == 0)
            {
                error = "Only signed in users can upload files";
                return result;
            }

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "nonproc/upload";

            var formData = new Dictionary<String, List<string>>();

            switch (folder) {
                case UploadFolder.Self:
                    formData.Add("UploadFolder", new List<string> { "Self" });
                    break;

                case UploadFolder.Common:
                    formData.Add("UploadFolder", new List<string> { "Common" });
                    break;

                case UploadFolder.Project:
                    formData.Add("UploadFolder", new List<string> { "Project" });
                    formData.Add("UploadToProject", new List<string> { projectId });
                    break;

                default:
                    throw(new ArgumentOutOfRangeException("folder"));
            }

            // DataType is sent only when it is non-blank.
            if (!String.IsNullOrWhiteSpace(dataType))
            {
                formData.Add("DataType", new List<string> { dataType });
            }

            HttpStatusCode? statusCode = null;

            // The chunking here is the same as in UploadFile: fixed byte ranges for seekable
            // streams and an open-ended loop otherwise. Only the HTTP status is checked, because
            // no job id is expected from this endpoint.
            if (fileStream.CanSeek) //Chunk uploads only grant status codes for disk files
            {
                long totalBytes = fileStream.Length;
                // The same rounding-up as UploadFile applies. An empty stream sends nothing and
                // returns false.
                int totalChunks = Convert.ToInt32(Math.Ceiling((double)totalBytes / (double)_chunkSizeBytes));

                if (totalChunks == 1)
                {
                    using var response = HttpMessaging.UploadFileToRemoteUrl(uploadUri, "files[]", _authCookies.ToArray(), filename, fileStream, formData, ref error);
                    statusCode = response.StatusCode;
                }
                else if (totalChunks > 1)
                {
                    var startTime = ((DateTime.Now - DateTime.MinValue).TotalSeconds).ToString();
                    formData.Add("StartTime", new List<string> { startTime });

                    //Divide into chunks set to chunkSizeBytes and loop through each, rendering them with the same StartTime as parameter
                    for (int chunk = 0; chunk < totalChunks; chunk++)
                    {
                        //Set default and parse variables in order to send chunks info in API parameters
                        long chunkSizeBytes = _chunkSizeBytes;
                        // The cast to long before the multiply keeps offsets past 2 GiB from
                        // overflowing int.
                        long chunkStart = (long)chunk * _chunkSizeBytes;
                        if (chunk == totalChunks - 1) //Last chunk will likely be shorter, fix this value
                        {
                            chunkSizeBytes = totalBytes - chunkStart;
                        }
                        long chunkEnd = chunkStart + chunkSizeBytes - 1;

                        using var response = HttpMessaging.UploadFileChunkToRemoteUrl(uploadUri, "files[]", _authCookies.ToArray(), filename, fileStream, chunkStart, chunkEnd,
                            totalBytes, formData, ref error);

                        // Only the last chunk's status is kept and checked.
                        statusCode = response.StatusCode;
                    }
                }
            }
            else //Use dynamic chunk size(s) if the stream doesn't know how long it is e.g. Request Body
            {
                bool isComplete = false;
                var startTime = ((DateTime.Now - DateTime.MinValue).TotalSeconds).ToString();
                formData.Add("StartTime", new List<string> { startTime });

                int chunk = 0;
                while (!isComplete)
                {
                    long chunkStart = (long)chunk * _chunkSizeBytes;
                    chunk++;

                    using var response = HttpMessaging.UploadStreamChunkToRemoteUrl(uploadUri, "files[]", _authCookies.ToArray(), filename, fileStream, chunkStart, _chunkSizeBytes,
                        ref isComplete, formData, ref error);

                    statusCode = response.StatusCode;
                }
            }

            if (!statusCode.HasValue || statusCode != HttpStatusCode.OK)
            {
                result = false;
            }
            else
            {
                result = true;
            }
            
            return result;
        }
        
        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadOutput(Stream destinationStream, string modelId, string type, ref
        //             string filename, ref string error)
        //
        // summary:	Download a TPM Output file by type indicated on Model object as AvailableOutputTypes
        //
        // returns:	true if download succeeds, false if it fails
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="modelId">          	Identifier for the model. This is a TPM Job Id number.
        // param name="type">             	The type of file output, specified as the raw type string.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadOutput(Stream destinationStream, string modelId, string type, ref string filename, ref string error)
        {
            var result = false;
        
            // modelId and type are joined into the path unescaped, so they must already be
            // path-safe.
            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "Output/" + modelId + "/" + type;

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);
            // Whether the download succeeded, and what the filename is, are both decided by
            // ReadHttpResponseAsStream from the response. The server supplies the filename.
            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }


        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadOutput(Stream destinationStream, string outputId, ref string filename, ref string error)
        //
        // summary:	Download a TPM Output file by Id
        //
        // returns:	true if download succeeds, false if it fails
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="outputId">          	Identifier for the output.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadOutput(Stream destinationStream, string outputId, ref string filename, ref string error)
        {
            var result = false;

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "Output/" + outputId;

            var headers = new Dictionary<HttpRequestHeader, string>
                {
                    { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);
            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }

        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadThumbnail(Stream destinationStream, string modelId, ref string filename, ref string error)
        //
        // summary:	Download a Model thumbnail
        //
        // returns:	true if download succeeds, false if it fails
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="modelId">          	Identifier for the model. This is a TPM Job Id number.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadThumbnail(Stream destinationStream, string modelId, ref string filename, ref string error)
        {
            var result = false;
        
            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "Models/" + modelId + "/Thumbnail";

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);
            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }
        

        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadModel(Stream destinationStream, string modelId, ref string filename, ref string error)
        //
        // summary:	Download a TPM Model file (raw original file or 'Pristine File')
        //
        // returns:	true if download succeeds, false if it fails
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="modelId">          	Identifier for the model. This is a TPM Job Id number.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadModel(Stream destinationStream, string modelId, ref string filename, ref string error)
        {
            var result = false;

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "Models/" + modelId;

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }

        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadNonProc(Stream destinationStream, string nonProcId, ref string filename, ref string error)
        //
        // summary:	Download a TPM NonProc/Document file
        //
        // returns:	true if download succeeds, false if it fails
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="nonProcId">        	Identifier for the NonProc/Document file.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadNonProc(Stream destinationStream, string nonProcId, ref string filename, ref string error)
        {
            var result = false;

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "NonProc/" + nonProcId;

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }
        
        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadQrcodeForSliceLoad(Stream destinationStream, string modelId, string
        //             outputId, QrCodeImageFormat imageFormat, ref string filename, ref string error)
        //
        // summary:	Download a QR code
        //
        // returns:	true if download succeeds, false if it fails
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="modelId">          	Identifier for the model. This is a TPM Job Id number.
        // param name="outputId">         	Identifier for the output.
        // param name="imageFormat">      	The requested image format for the QR code.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadQrcodeForSliceLoad(Stream destinationStream, string modelId, string outputId,
            QrCodeImageFormat imageFormat, ref string filename, ref string error)
        {
            var result = false;

            // The format goes into the path by its enum name, for example PNG. The model and
            // output ids are added to the query as given, with no encoding.
            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "QrCodes/CreateDeeplinkUrl/"
                + Enum.GetName(typeof(QrCodeImageFormat), imageFormat)
                + String.Format("?model={0}&output={1}", modelId, outputId);

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }
        
        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadQrcodeForSliceLoad(Stream destinationStream, string sliceUid,
        //          QrCodeImageFormat imageFormat, ref string filename, ref string error)
        //
        // summary:	Download a QR code for a slice load
        //
        // returns:	true if download succeeds, false if it fails
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="sliceUid">         	The slice uid for the model output slice
        // param name="imageFormat">      	The requested image format for the QR code.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadQrcodeForSliceLoad(Stream destinationStream, string sliceUid,
            QrCodeImageFormat imageFormat, ref string filename, ref string error)
        {
            var result = false;

            // The path takes the shape Slices/{sliceUid}/QrCode/{format name}.
            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") +
                "Slices/" + sliceUid + "/QrCode/" + Enum.GetName(typeof(QrCodeImageFormat), imageFormat);

            var headers = new Dictionary<HttpRequestHeader, string>
                {
                    { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }

        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadQrcodeForSliceLoad(Stream destinationStream, string sliceUid,
        //          QrCodeImageFormat imageFormat, ref string filename, ref string error, DateTime ifModifiedSince)
        //
        // summary:	Download a QR code for a slice load
        //
        // returns:	true if download succeeds, false if it fails; a file may be returned if was updated since the specified date
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="sliceUid">         	The slice uid for the model output slice
        // param name="imageFormat">      	The requested image format for the QR code.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        // param name="ifModifiedSince">   Will return file if it has been modified since time specified
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadQrcodeForSliceLoad(Stream destinationStream, string sliceUid,
            QrCodeImageFormat imageFormat, ref string filename, ref string error, DateTime ifModifiedSince)
        {
            var result = false;

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") +
                "Slices/" + sliceUid + "/QrCode/" + Enum.GetName(typeof(QrCodeImageFormat), imageFormat);

            var headers = new Dictionary<HttpRequestHeader, string>
                {
                    { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                    { HttpRequestHeader.IfModifiedSince, ifModifiedSince.ToUniversalTime().ToString("R") },
                };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }

        ///-------------------------------------------------------------------------------------------------
        // method:	public bool DownloadQrcodeForSliceLoad(Stream destinationStream, string sliceUid,
        //          QrCodeImageFormat imageFormat, ref string filename, ref string error, string ifNoneMatch)
        //
        // summary:	Download a QR code for a slice load
        //
        // returns:	true if download succeeds, false if it fails; a file may be returned if the entity tag
        //          is different than that returned by the server
        //
        // param name="destinationStream">	The stream where the file should be deposited.
        // param name="sliceUid">         	The slice uid for the model output slice
        // param name="imageFormat">      	The requested image format for the QR code.
        // param name="filename">         	[out] The filename (specified by server on HTTP response).
        // param name="error">            	[out] Any error message sent by the API.
        // param name="ifNoneMatch">        Returns file if the entity tag does not match (see webdav specification)
        ///-------------------------------------------------------------------------------------------------
        public bool DownloadQrcodeForSliceLoad(Stream destinationStream, string sliceUid,
            QrCodeImageFormat imageFormat, ref string filename, ref string error, string ifNoneMatch)
        {
            var result = false;

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") +
                "Slices/" + sliceUid + "/QrCode/" + Enum.GetName(typeof(QrCodeImageFormat), imageFormat);

            var headers = new Dictionary<HttpRequestHeader, string>
                {
                    { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                    { HttpRequestHeader.IfNoneMatch, string.Format("\"{0}\"", ifNoneMatch) },
                };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            result = HttpMessaging.ReadHttpResponseAsStream(response, destinationStream, ref filename, ref error);

            return result;
        }

        ///-------------------------------------------------------------------------------------------------
        // enum:	This enum is used to specify the permission level of the list (range of projects)
        //          requested from the API
        //
        // summary:	Values that represent PermissionLevel
        ///-------------------------------------------------------------------------------------------------
        public enum PermissionLevel { None, Read, ReadEditproperties, ReadWrite, ReadWriteManage };


        ///-------------------------------------------------------------------------------------------------
        // method:	public ProjectListItem[] GetProjectList(ref string error, bool includeCommonFolder =
        //          false, bool includeUserFolder = false, PermissionLevel minimumPermission = PermissionLevel.Read,
        //          string sort = "Name", bool sortDecending = true, string search = null, int limit = 0, int offset = 0)
        //
        // summary:	Gets project list
        //
        // returns:	The project list array
        //
        // param name="error">            	[out] Any error message sent by the API.
        // param name="includeCommonFolder">	(Optional) true to include common folder.
        // param name="includeUserFolder">	(Optional) true to include user folder.
        // param name="minimumPermission">	(Optional) The minimum permission.
        // param name="sort">             	(Optional) The sortable attribute to use
        // param name="sortDecending">    	(Optional) true to sort decending.
        // param name="search">           	(Optional) The search query term
        // param name="limit">            	(Optional) How many records to return
        // param name="offset">           	(Optional) The offset on the records to return
        ///-------------------------------------------------------------------------------------------------
        public ProjectListItem[] GetProjectList(ref string error, bool includeCommonFolder = false, 
            bool includeUserFolder = false, PermissionLevel minimumPermission = PermissionLevel.Read, 
            string sort = "Name", bool sortDecending = true, string search = null, int limit = 0, int offset = 0)
        {
            var result = new List<ProjectListItem>();
        
            var formData = new Dictionary<String, string>();
            formData.Add("sort", sort); // Name, ModifiedDate
            formData.Add("order", sortDecending ? "desc" : "asc");

            if (!String.IsNullOrEmpty(search)) { formData.Add("search", search); }
            // A limit of 0 means no limit field is sent, and any other value, even a negative one,
            // is passed through. Offset is only sent when it is positive.
            if (limit != 0) { formData.Add("limit", limit.ToString()); }
            if (offset > 0) { formData.Add("offset", offset.ToString()); }
            
            // The include flags are only sent when true. False is the same as leaving them out.
            if (includeCommonFolder) { formData.Add("IncludeCommon", "true"); }
            if (includeUserFolder) { formData.Add("IncludeUser", "true"); }

            // The permission is always sent, by its enum name. None asks for all projects.
            formData.Add("Permission", minimumPermission.ToString()); // Single value of None (return all), Read, ReadEditproperties, ReadWrite, ReadWriteManage.

            // The query is built from the dictionary in insertion order. The first key gets "?"
            // and the rest "&". Keys and values are appended without URL encoding, so search terms
            // containing &, = or spaces must be made URL-safe by the caller. For example,
            // sort=Name and order=desc give "?sort=Name&order=desc".
            StringBuilder query = new StringBuilder();
            int index = 0;
            foreach (string key in formData.Keys)
            {
                string value = formData[key];
                if (index == 0) { query.Append("?"); }
                else if (index > 0) { query.Append("&"); }

                query.AppendFormat("{0}={1}", key, value);
                index++;
            }
            var queryString = query.ToString();

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "projects" + queryString;

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                     { HttpRequestHeader.Accept, "application/xml" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);
            
            var resultString = HttpMessaging.ReadHttpResponseAsString(response, ref error);

            // A non-blank error from the request or read returns null. An XML parse failure
            // instead returns an empty array with the parse message in error. Callers should check
            // error and not rely on null alone.
            if (!DotNetExtensions.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            XDocument doc = null;
            if (string.IsNullOrEmpty(error))
            {
                try
                {
                    doc = XDocument.Parse(resultString);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return result.ToArray();
                }
            }

            // Both response root shapes are accepted. Items from each matching path are added in
            // turn.
            var paths = new[] { "//ArrayOfProject/Project", "//Projects/Project" };
            foreach (var path in paths)
            {
                foreach (var xelement in doc.XPathSelectElements(path))
                {
                    var item = new ProjectListItem(xelement);
                    if (item != null) result.Add(item);
                }
            }
            
            return result.ToArray();
        }


        ///-------------------------------------------------------------------------------------------------
        // method:	public ModelListItem[] GetModelList(ref string error, string projectId = null, string
        //          reqOutputType = null, string sort = "ModifiedDate", bool sortDecending = true, string
        //          search = null, int limit = 0, int offset = 0)
        //
        // summary:	Gets model list
        //
        // returns:	The model list array
        //
        // param name="error">            	[out] Any error message sent by the API.
        // param name="projectId">        	(Optional) Identifier for the project.
        // param name="reqOutputType">    	(Optional) Type of the req output.
        // param name="sort">             	(Optional) The sortable attribute to use
        // param name="sortDecending">    	(Optional) true to sort decending.
        // param name="search">           	(Optional) The search query term
        // param name="limit">            	(Optional) How many records to return
        // param name="offset">           	(Optional) The offset on the records to return
        ///-------------------------------------------------------------------------------------------------
        public ModelListItem[] GetModelList(ref string error, string projectId = null,
                                            string reqOutputType = null,
            string sort = "ModifiedDate", bool sortDecending = true, string search = null, 
            int limit = 0, int offset = 0)
        {
            var result = new List<ModelListItem>();

            // This is always false, so every model list request asks the server to leave out
            // images.
            var includeImages = false;
        
            var formData = new Dictionary<String, string>();

            // Images=false goes first in the query, ahead of the other parameters.
            if(!includeImages) { formData.Add("Images", "false"); }
            
            if (!string.IsNullOrWhiteSpace(projectId)) { formData.Add("projectId", projectId); }
            
            formData.Add("sort", sort); // Name, ModifiedDate
            formData.Add("order", sortDecending ? "desc" : "asc");

            if (!String.IsNullOrEmpty(search)) { formData.Add("search", search); }
            if (limit != 0) { formData.Add("limit", limit.ToString()); }
            if (offset > 0) { formData.Add("offset", offset.ToString()); }

            // ReqType is sent whenever it is non-null, even as an empty string.
            if (reqOutputType != null) { formData.Add("ReqType", reqOutputType); }

            StringBuilder query = new StringBuilder();
            int index = 0;
            foreach (string key in formData.Keys)
            {
                string value = formData[key];
                if (index == 0) { query.Append("?"); }
                else if (index > 0) { query.Append("&"); }

                query.AppendFormat("{0}={1}", key, value);
                index++;
            }
            var queryString = query.ToString();

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "models" + queryString;
        
            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                     { HttpRequestHeader.Accept, "application/xml" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            var resultString = HttpMessaging.ReadHttpResponseAsString(response, ref error);
            // Null means a request error, and an empty array with error set means unreadable XML,
            // the same as GetProjectList.
            if (!DotNetExtensions.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            XDocument doc = null;
            if (string.IsNullOrEmpty(error))
            {
                try
                {
                    doc = XDocument.Parse(resultString);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return result.ToArray();
                }
            }

            var path = "//ArrayOfCADFile/CADFile";
            foreach (var xelement in doc.XPathSelectElements(path))
            {
                var item = new ModelListItem(xelement);
                if (item != null) result.Add(item);
            }

            return result.ToArray();
        }
        

        ///-------------------------------------------------------------------------------------------------
        // method:	public FileProcessingConfigListItem[] GetConfigList(ref string error)
        //
        // summary:	Gets Config List
        //
        // returns:	The TPM Config list array
        //
        // param name="error">Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public FileProcessingConfigListItem[] GetConfigList(ref string error)
        {
            var result = new List<FileProcessingConfigListItem>();       
        
            // Configurations are read straight from this endpoint. No vendor list is requested
            // first.
            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "FileConversion/TpmProcessConfigs";    // newest style - vendor list isn't required - just creates direct links for file types with configs
        
            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                     { HttpRequestHeader.Accept, "application/xml" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            var resultString = HttpMessaging.ReadHttpResponseAsString(response, ref error);
            if (!DotNetExtensions.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            XDocument doc = null;
            if (string.IsNullOrEmpty(error))
            {
                try
                {
                    doc = XDocument.Parse(resultString);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return result.ToArray();
                }
            }

            // Both element names are accepted under the same root. Results from the first path
            // come first.
            var paths = new[] { "//ArrayOfTpmProcessConfiguration/TpmProcess", "//ArrayOfTpmProcessConfiguration/TpmProcessConfiguration" };

            foreach (var path in paths) {
                foreach (var xelement in doc.XPathSelectElements(path))
                {
                    var item = new FileProcessingConfigListItem(xelement);
                    if (item != null) result.Add(item);
                }
            }

            return result.ToArray();
        }

        ///-------------------------------------------------------------------------------------------------
        // method:	public NonProcListItem[] GetNonProcList(string projectId, ref string error, string sort
        //             = "ModifiedDate", bool sortDecending = true, string search = null, int limit = 0, int
        //             offset = 0, string reqDataType = null)
        //
        // summary:	Gets NonProc list
        //
        // returns:	The document list array
        //
        // param name="projectId">    	Identifier for the project.
        // param name="error">        	[out] Any error message sent by the API.
        // param name="sort">         	(Optional) The sortable attribute to use
        // param name="sortDecending">	(Optional) true to sort decending.
        // param name="search">       	(Optional) The search query term
        // param name="limit">        	(Optional) How many records to return
        // param name="offset">       	(Optional) The offset on the records to return
        // param name="reqDataType">  	(Optional) Type of the req data.
        ///-------------------------------------------------------------------------------------------------
        public NonProcListItem[] GetNonProcList(string projectId, ref string error, 
            string sort = "ModifiedDate", bool sortDecending = true, string search = null, 
            int limit = 0, int offset = 0, string reqDataType = null)
        {
            var result = new List<NonProcListItem>();
        
            var formData = new Dictionary<String, string>();

            if (!string.IsNullOrWhiteSpace(projectId)) { formData.Add("projectId", projectId); }

            formData.Add("sort", sort); // Name, ModifiedDate
            formData.Add("order", sortDecending ? "desc" : "asc");

            if (!String.IsNullOrEmpty(search)) { formData.Add("search", search); }
            if (limit != 0) { formData.Add("limit", limit.ToString()); }
            if (offset > 0) { formData.Add("offset", offset.ToString()); }
            // DataType is sent whenever it is non-null, including when it is an empty string.
            if (reqDataType != null) { formData.Add("DataType", reqDataType); }

            StringBuilder query = new StringBuilder();
            int index = 0;
            foreach (string key in formData.Keys)
            {
                string value = formData[key];
                if (index == 0) { query.Append("?"); }
                else if (index > 0) { query.Append("&"); }

                query.AppendFormat("{0}={1}", key, value);
                index++;
            }
            var queryString = query.ToString();

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "nonproc" + queryString;
        
            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                     { HttpRequestHeader.Accept, "application/xml" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            var resultString = HttpMessaging.ReadHttpResponseAsString(response, ref error);

            if (!DotNetExtensions.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            XDocument doc = null;
            if (string.IsNullOrEmpty(error))
            {
                try
                {
                    doc = XDocument.Parse(resultString);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return result.ToArray();
                }
            }

            var path = "//ArrayOfNonProcFile/NonProcFile";
            foreach (var xelement in doc.XPathSelectElements(path))
            {
                var item = new NonProcListItem(xelement);
                if (item != null) result.Add(item);
            }

            return result.ToArray();
        }

        ///-------------------------------------------------------------------------------------------------
        // method:	public CadFormat[] GetInputFormatList(ref string error)
        //
        // summary:	Gets input format list
        //
        // returns:	The input format list array
        ///-------------------------------------------------------------------------------------------------
        public CadFormat[] GetInputFormatList(ref string error)
        {
            var result = new List<CadFormat>();       
        
            // The input formats are read from the InputFormats/Format elements of the XML
            // response.
            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "FileConversion/InputFormats";
        
            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                     { HttpRequestHeader.Accept, "application/xml" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            var resultString = HttpMessaging.ReadHttpResponseAsString(response, ref error);

            if (!DotNetExtensions.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            XDocument doc = null;
            if (string.IsNullOrEmpty(error))
            {
                try
                {
                    doc = XDocument.Parse(resultString);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return result.ToArray();
                }
            }

            var path = "//InputFormats/Format";
            foreach (var xelement in doc.XPathSelectElements(path))
            {
                var item = new CadFormat(xelement);
                if (item != null) result.Add(item);
            }

            return result.ToArray();
        }
    


        ///-------------------------------------------------------------------------------------------------
        // method:	public CadFormat[] GetOutputFormatList(ref string error)
        //
        // summary:	Gets output format list
        //
        // returns:	The output format list array
        ///-------------------------------------------------------------------------------------------------
        public CadFormat[] GetOutputFormatList(ref string error) {
            var result = new List<CadFormat>();

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "FileConversion/OutputFormats";

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                     { HttpRequestHeader.Accept, "application/xml" },
                                                 };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            var resultString = HttpMessaging.ReadHttpResponseAsString(response, ref error);
            if (!DotNetExtensions.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            XDocument doc = null;
            if (string.IsNullOrEmpty(error)) {
                try {
                    doc = XDocument.Parse(resultString);
                } catch (Exception ex) {
                    error = ex.Message;
                    return result.ToArray();
                }
            }

            var path = "//OutputFormats/Format";
            foreach (var xelement in doc.XPathSelectElements(path)) {
                var item = new CadFormat(xelement);
                if (item != null) result.Add(item);
            }

            return result.ToArray();
        }

        public Role[] GetRoles(ref string error)
        {
            var result = new List<Role>();

            // Roles are refused locally, returning null, unless a sign-in produced a non-empty
            // cookie set.
            if (!_haveSignedIn || _authCookies == null || _authCookies.Length == 0) {
                error = "Only signed in users can get TVP roles";
                return null;
            }
            
            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "UserData/Roles";

            var headers = new Dictionary<HttpRequestHeader, string>
                {
                    { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                    { HttpRequestHeader.Accept, "application/xml" },
                };

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            var resultString = HttpMessaging.ReadHttpResponseAsString(response, ref error);
            if (!DotNetExtensions.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            XDocument doc = null;
            if (string.IsNullOrEmpty(error)) {
                try {
                    doc = XDocument.Parse(resultString);
                } catch (Exception ex) {
                    error = ex.Message;
                    return result.ToArray();
                }
            }

            // Both the table form and the role array form are read. The second path uses "//", so
            // Role elements at any depth under ArrayOfRole match.
            var paths = new[] { "//Table/FolderName", "//ArrayOfRole//Role" };
            foreach (var path in paths) {
                foreach (var xelement in doc.XPathSelectElements(path)) {
                    var item = new Role(xelement);
                    result.Add(item);
                }
            }
            
            return result.ToArray();
        }



    ///-------------------------------------------------------------------------------------------------
    // method:	public SliceOutputFile[] GetOutputsBySliceUid(string sliceUid, ref string error, string
    //          reqDataType = null)
    //
    // summary:	Gets outputs by slice uid
    //
    // returns:	An array of SliceOutputFile objects
    //
    // param name="sliceUid">   	The slice uid for the model output slice
    // param name="error">      	[out] Any error message sent by the API.
    // param name="reqDataType">	(Optional) Type of the req data.
    ///-------------------------------------------------------------------------------------------------
    public SliceOutputFile[] GetOutputsBySliceUid(string sliceUid, ref string error, string reqDataType = null)
        {
            var result = new List<SliceOutputFile>();

            // The format is fixed to XML here, so no Accept header is added and the XML parse
            // below matches what is requested.
            ModelListFormat requestFormat = ModelListFormat.XML;
            // Any incoming error text is cleared, so the checks below only see errors from this
            // call.
            error = null;

            StringBuilder query = new StringBuilder();
            if (!String.IsNullOrWhiteSpace(reqDataType))
            {
                // The query is added only for a non-blank type, and the value is not encoded.
                query.AppendFormat("?Type={0}", reqDataType);
            }
            var queryString = query.ToString();

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            String acceptMimeType = null;

            switch (requestFormat) {
                case ModelListFormat.XML:
                    acceptMimeType = null;
                    break;

                case ModelListFormat.JSON:
                    acceptMimeType = "application/json";
                    break;
            }
        
            if (acceptMimeType != null) {
                headers.Add(HttpRequestHeader.Accept, acceptMimeType);
            }

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "Slices/Outputs/" + sliceUid + queryString;

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            var resultString = HttpMessaging.ReadHttpResponseAsString(response, ref error);
            if (!DotNetExtensions.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            XDocument doc = null;
            if (string.IsNullOrEmpty(error))
            {
                try
                {
                    doc = XDocument.Parse(resultString);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return result.ToArray();
                }
            }

            var path = "//ArrayOfSliceOutput/SliceOutput";
            foreach (var xelement in doc.XPathSelectElements(path))
            {
                var item = new SliceOutputFile(xelement);
                if (item != null) result.Add(item);
            }

            return result.ToArray();
        }

    
        ///-------------------------------------------------------------------------------------------------
        // method:	public string GetJobStatus(string jobId, ref string error)
        //
        // summary:	Gets a job status
        //
        // returns:	XML string of the current TPM Job status
        //
        // param name="jobId">	Identifier for the job.
        // param name="error">	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public string GetJobStatus(String jobId, ref string error)
        {
            // The job status is refused locally, returning null, unless a sign-in produced a
            // non-empty cookie set.
            if (!_haveSignedIn || _authCookies == null || _authCookies.Length == 0) {
            error = "Only signed in users can get file upload status";
            return null;
            }

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };

            // The job id goes at the end of the path exactly as given, with no encoding.
            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "Tpm/JobStatus/" + jobId;

            var response = HttpMessaging.SendGetRequest(uploadUri, _authCookies, headers, ref error);

            // The raw response text is returned unparsed. The error is set by the read helper when
            // the request fails.
            return HttpMessaging.ReadHttpResponseAsString(response, ref error);
        }

        public Cookie[] GetAuthCookies()
        {
            // Clone copies the array only. Replacing entries in the result does not affect this
            // instance, but the Cookie objects themselves are shared.
            return (Cookie[]) _authCookies.Clone();
        }

    
        ///-------------------------------------------------------------------------------------------------
        // method:	public Boolean CreateNewUser(string contactName, string companyName, string email, string
        //             password, Boolean emailconfirmed, Role[] roles, ref string error)
        //
        // summary:	Creates a new user
        //
        // returns:	true if it succeeds, false if it fails
        //
        // param name="contactName">  	Name of the contact.
        // param name="companyName">  	Name of the company.
        // param name="email">        	The email.
        // param name="password">     	The password.
        // param name="emailconfirmed">	The emailconfirmed.
        // param name="roles">        	An array of role assignments with which to create the user
        // param name="error">        	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public Boolean CreateNewUser(string contactName, string companyName, string email, 
            string password, Boolean emailconfirmed, Role[] roles, ref string error)
        {
            bool result = false;

            if (!_haveSignedIn || _authCookies == null) {
                error = "Only signed in users can create new user accounts";
                return result;
            }

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "UserData/NewUser";

            var headers = new Dictionary<HttpRequestHeader, string>
                                                 {
                                                     { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                 };
        
            var formData = new Dictionary<String, List<string>>
                                              {
                                                  { "ContactName", new List<string> { contactName } },
                                                  { "CompanyName", new List<string> { companyName } },
                                                  { "Email", new List<string> { email } },
                                                  { "Password", new List<string> { password } },
                                                  { "ConfirmPassword", new List<string> { password } },
                                                  { "EmailConfirmed", new List<string> { emailconfirmed.ToString() } },
                                                  { "PasswordExpired", new List<string> { "true" } },
                                                  { "Roles", roles.Select( a => a.Id ).ToList() },
                                              };

            using var response = HttpMessaging.SendPostRequestToUploadFormData(uploadUri, _authCookies, headers, formData);

            // Only HTTP 200 counts as success. The error parameter is not set from the response.
            return response.StatusCode == HttpStatusCode.OK;
        }
        

        ///-------------------------------------------------------------------------------------------------
        // method:	public Boolean CreateNewUser(string contactName, string companyName, string email,
        //             Boolean emailconfirmed, Role[] roles, ref string error)
        //
        // summary:	Creates a new user and generates and emails them a random password
        //
        // returns:	true if it succeeds, false if it fails
        //
        // param name="contactName">  	Name of the contact.
        // param name="companyName">  	Name of the company.
        // param name="email">        	The email.
        // param name="emailconfirmed">	The emailconfirmed.
        // param name="roles">        	An array of role assignments with which to create the user
        // param name="error">        	[out] Any error message sent by the API.
        ///-------------------------------------------------------------------------------------------------
        public Boolean CreateNewUser(string contactName, string companyName, string email,
            Boolean emailconfirmed, Role[] roles, ref string error)
        {
            bool result = false;

            if (!_haveSignedIn || _authCookies == null) {
                error = "Only signed in users can create new user accounts";
                return result;
            }

            var uploadUri = this._serverUrl + (!this._serverUrl.EndsWith("/") ? "/" : "") + "UserData/NewUser";

            var headers = new Dictionary<HttpRequestHeader, string>
                                                     {
                                                         { HttpRequestHeader.AcceptEncoding, "gzip, deflate" },
                                                     };

            var formData = new Dictionary<String, List<string>>
                                          {
                                              { "ContactName", new List<string> { contactName } },
                                              { "CompanyName", new List<string> { companyName } },
                                              { "Email", new List<string> { email } },
                                              { "EmailConfirmed", new List<string> { emailconfirmed.ToString() } },
                                              { "GenerateRandomPassword", new List<string> { "true" } },
                                              { "PasswordExpired", new List<string> { "true" } },
                                              { "Roles", roles.Select( a => a.Id ).ToList() },
                                          };

            using var response = HttpMessaging.SendPostRequestToUploadFormData(uploadUri, _authCookies, headers, formData);

            // As in the other overload, success is HTTP 200 alone, and error is left untouched on
            // failure.
            return response.StatusCode == HttpStatusCode.OK;
        }

        ///-------------------------------------------------------------------------------------------------
        // enum:	The image formats a QR code can be requested in
        //
        // summary:	Values that represent QrCodeImageFormat
        ///-------------------------------------------------------------------------------------------------
        public enum QrCodeImageFormat { BMP, GIF, JPEG, PNG, SVG };

        ///-------------------------------------------------------------------------------------------------
        // enum:	The folder an uploaded file is placed in
        //
        // summary:	Values that represent UploadFolder
        ///-------------------------------------------------------------------------------------------------
        public enum UploadFolder { Self, Common, Project, DEFAULT };
        
    }
}
