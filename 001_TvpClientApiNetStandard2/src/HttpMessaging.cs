namespace TvpClientApi_NetStandard2
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Static helpers that build HttpWebRequest objects, attach cookies scoped to the request URL
    /// and block on the async calls, so every method here runs synchronously on the caller's
    /// thread.
    /// </summary>
    public static class HttpMessaging
    {
        /// <summary>
        /// HTTP GET request
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="cookies">Array of cookies to send with request</param>
        /// <param name="error">Error string (empty if success)</param>
        /// <param name="accept">Accept header</param>
        /// <param name="acceptEncoding">Accept-encoding header</param>
        /// <returns>Response string</returns>
        public static string SendGetRequest(string url, Cookie[] cookies, ref string error, string accept = null, string acceptEncoding = null)
        {
            // Setup the request
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "GET";
            if (!string.IsNullOrWhiteSpace(accept))
            {
                request.Accept = accept;
            }
            if (!string.IsNullOrWhiteSpace(acceptEncoding))
            {
                request.Headers.Add(HttpRequestHeader.AcceptEncoding, acceptEncoding);
            }
            if (cookies != null)
            {
                // A new container is made per request, so cookies never carry over between calls;
                // each cookie is added against the request URL, and a cookie whose domain does not
                // match that host will be rejected by the container.
                request.CookieContainer = new CookieContainer();
                foreach (Cookie c in cookies)
                {
                    request.CookieContainer.Add(new System.Uri(url), c);
                }
            }

            // Network and HTTP failures are reported through error and a null return rather than
            // thrown.
            return ReadHttpResponseAsString(request, ref error);
        }

        /// <summary>
        /// HTTP GET request saving the response content to a stream
        /// </summary>
        /// <param name="desinationStream">Stream the response content is written to</param>
        /// <param name="filename">Filename from the Content-Disposition header (if available)</param>
        /// <param name="url">URL</param>
        /// <param name="cookies">Array of cookies to send with request</param>
        /// <param name="error">Error string (empty if success)</param>
        /// <param name="accept">Accept header</param>
        /// <param name="acceptEncoding">Accept-encoding header</param>
        /// <returns>True if the content was saved</returns>
        public static bool SentHttpGetRequestSaveContentToStream(Stream desinationStream, ref string filename, string url, Cookie[] cookies, ref string error, string accept = null, string acceptEncoding = null)
        {
            bool success = false;
            // A non-writable destination skips the request entirely and returns false without
            // setting error.
            if (desinationStream.CanWrite)
            {
                // Setup the request
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "GET";
                // Unlike SendGetRequest, an empty or whitespace accept value is still applied here
                // because only null is checked.
                if (accept != null)
                {
                    request.Accept = accept;
                }
                if(!string.IsNullOrWhiteSpace(acceptEncoding))
                {
                    request.Headers.Add(HttpRequestHeader.AcceptEncoding, acceptEncoding);
                }
                if (cookies != null)
                {
                    request.CookieContainer = new CookieContainer();
                    foreach (Cookie c in cookies)
                    {
                        request.CookieContainer.Add(new System.Uri(url), c);
                    }
                }

                // A failed request surfaces from Wait as an AggregateException, which sets error
                // and returns false.
                var response = request.GetResponseAsync();
                try
                {
                    response.Wait();
                }
                catch (AggregateException ex)
                {
                    error = string.Format("Error: {0}", (ex.InnerException ?? ex).Message);
                    return false;
                }
                using (var webResponse = response.Result)
                {
                    try
                    {
                        Stream responseStream = webResponse.GetResponseStream();

                        // Decompress if needed and copy the whole contents to the destination stream
                        string contentEncoding = webResponse.Headers.Get("Content-Encoding");
                        // The response is decompressed by hand from Content-Encoding; any other
                        // encoding is copied through unchanged.
                        if (string.Compare(contentEncoding, "gzip", true) == 0)
                        {
                            responseStream = new GZipStream(responseStream, CompressionMode.Decompress);
                        }
                        else if (string.Compare(contentEncoding, "deflate", true) == 0)
                        {
                            responseStream = new DeflateStream(responseStream, CompressionMode.Decompress);
                        }

                        // The body is copied before the filename is read, so a failed copy leaves
                        // filename untouched.
                        responseStream.CopyTo(desinationStream);


                        // Get filename (if available)
                        if (webResponse.Headers.AllKeys.Where(a => a == "Content-Disposition").Any())
                        {
                            string contentDisposition = webResponse.Headers["Content-Disposition"];

                            // Takes everything after filename= up to the next quote, with or
                            // without surrounding quotes; for attachment; filename="a.obj" the
                            // group is a.obj.
                            Regex re = new Regex(".*filename=\"?([^\"]+)\"?.*");
                            Match m = re.Match(contentDisposition);
                            if (m.Success)
                            {
                                filename = m.Groups[1].Value;
                            }
                        }

                        success = true;
                    }
                    catch (WebException wex)
                    {
                        // Check status
                        if (wex.Status == WebExceptionStatus.SendFailure)
                        {
                            HttpWebResponse wexResponse = (HttpWebResponse)wex.Response;
                            error = string.Format("Errorcode: {0}", Convert.ToInt32(wexResponse.StatusCode));
                        }
                        else
                        {
                            error = string.Format("Error: {0}", wex.Status);
                        }
                    }
                }
            }

            return success;
        }


        /// <summary>
        /// Send a POST request with form data
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="cookies">Array of cookies to send with request</param>
        /// <param name="formData">Form data in a dictionary list (one or more values per key)</param>
        /// <returns>Async web response</returns>
        public static Task<WebResponse> SendPostRequestToUploadFormData(string url, Cookie[] cookies, Dictionary<string, List<string>> formData)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

            // build up the form data string
            StringBuilder sb = new StringBuilder();
            // Counts values written so far so that an ampersand goes only between pairs, never
            // before the first.
            int i = 0;
            if (formData != null)
            {
                foreach (string key in formData.Keys)
                {
                    foreach (string value in formData[key])
                    {
                        if (i > 0)
                        {
                            sb.Append("&");
                        }
                        // Keys and values are written as given without URL encoding, so callers
                        // must pass values already encoded for a form body.
                        sb.AppendFormat("{0}={1}", key, value);

                        i++;
                    }
                }
            }

            // copy it to a byte array
            byte[] requestFormDataBytes = Encoding.UTF8.GetBytes(sb.ToString());
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                foreach (Cookie c in cookies)
                {
                    request.CookieContainer.Add(new System.Uri(url), c);
                }
            }

            var requestStreamAsync = request.GetRequestStreamAsync();
            requestStreamAsync.Wait();
            using (Stream requestStream = requestStreamAsync.Result)
            {
                // Write the file data to the request stream
                requestStream.Write(requestFormDataBytes, 0, requestFormDataBytes.Length);
            }


            // The response is returned unawaited; the caller owns it and must dispose it.
            return request.GetResponseAsync();
        }


        /// <summary>
        /// File upload request writing the whole file stream in a single request.
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="fileDataFieldName">Name of file field</param>
        /// <param name="cookies">Array of cookies to send with request</param>
        /// <param name="filename">Filename</param>
        /// <param name="fileStream">File stream</param>
        /// <param name="error">Error string (empty if success)</param>
        /// <param name="formFields">Dictionary of form fields in key/value pairs</param>
        /// <returns>Server reply</returns>
        public static string UploadFileToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string filename, Stream fileStream, ref string error, Dictionary<string, List<string>> formFields)
        {
            // The boundary comes from the current tick count in hex, so it only has to differ from
            // anything in the body, which is not checked.
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Headers[HttpRequestHeader.KeepAlive] = "true";
            request.Method = "POST";
            // Turning off write buffering with chunked transfer lets a large file stream to the
            // server without being held in memory or needing a Content-Length.
            request.AllowWriteStreamBuffering = false;
            request.SendChunked = true;

            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                foreach (Cookie c in cookies)
                {
                    request.CookieContainer.Add(new System.Uri(url), c);
                }
            }

            var requestStreamAsync = request.GetRequestStreamAsync();
            requestStreamAsync.Wait();
            using (Stream requestStream = requestStreamAsync.Result)
            {
                // Write the file data directly to the Stream, rather than serializing it to a string.
                byte[] boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");

                // Write the form fields
                string formFieldTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (formFields != null)
                {
                    foreach (string key in formFields.Keys)
                    {
                        foreach (string value in formFields[key])
                        {
                            string formItem = string.Format(formFieldTemplate, key, value);
                            byte[] formItemBytes = Encoding.UTF8.GetBytes(formItem);
                            requestStream.Write(formItemBytes, 0, formItemBytes.Length);
                        }
                    }
                }

                // File 
                string fileHeaderTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";

                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                string header = string.Format(fileHeaderTemplate, fileDataFieldName, filename);
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbytes, 0, headerbytes.Length);

                // The file is copied from its current position to its end; the stream is not
                // rewound first.
                byte[] buffer = new byte[1024];
                int bytesRead = 0;

                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    requestStream.Write(buffer, 0, bytesRead);
                }

                // The closing boundary must follow the file bytes directly, or the server cannot
                // find the end of the part.
                requestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
            }

            return ReadHttpResponseAsString(request, ref error);
        }

        /// <summary>
        /// File Upload request supporting upload of chunks, setting correct range header required by the TVP server.
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="fileDataFieldName">Name of file field</param>
        /// <param name="cookies">Array of cookies to send with request</param>
        /// <param name="filename">Filename</param>
        /// <param name="fileStream">File stream</param>
        /// <param name="rangeFrom">File chunk data start position in bytes</param>
        /// <param name="rangeTo">File chunk data end position in bytes</param>
        /// <param name="fileLength">File length</param>
        /// <param name="error">Error string (empty if success)</param>
        /// <param name="formFields">Dictionary of form fields in key/value pairs</param>
        /// <returns>Server reply</returns>
        public static string UploadFileChunkToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string filename, Stream fileStream, long rangeFrom, long rangeTo, long fileLength, ref string error, Dictionary<string, List<string>> formFields)
        {
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // The range is sent both as a request header and inside the file part header, and both
            // use only the file name without its directory.
            request.Headers["Content-Disposition"] = string.Format("attachment; filename=\"{0}\"", Path.GetFileName(filename));
            // rangeTo is inclusive, as in an HTTP Content-Range; the first 1024 bytes of a
            // 5000-byte file are bytes 0-1023/5000.
            request.Headers[HttpRequestHeader.ContentRange] = string.Format("bytes {0}-{1}/{2}", rangeFrom, rangeTo, fileLength);
            request.Headers[HttpRequestHeader.KeepAlive] = "true";
            request.Method = "POST";
            request.AllowWriteStreamBuffering = false;
            request.SendChunked = true;

            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                foreach (Cookie c in cookies)
                {
                    request.CookieContainer.Add(new System.Uri(url), c);
                }
            }

            var requestStreamAsync = request.GetRequestStreamAsync();
            requestStreamAsync.Wait();
            using (Stream requestStream = requestStreamAsync.Result)
            {
                // Write the file data directly to the Stream, rather than serializing it to a string.
                byte[] boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");

                // Write the form fields
                string formFieldTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (formFields != null)
                {
                    foreach (string key in formFields.Keys)
                    {
                        foreach (string value in formFields[key])
                        {
                            string formItem = string.Format(formFieldTemplate, key, value);
                            byte[] formItemBytes = Encoding.UTF8.GetBytes(formItem);
                            requestStream.Write(formItemBytes, 0, formItemBytes.Length);
                        }
                    }
                }

                // File 
                string fileHeaderTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Range: bytes {2}-{3}/{4}\r\nContent-Type: application/octet-stream\r\n\r\n";

                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                string header = string.Format(fileHeaderTemplate, fileDataFieldName, Path.GetFileName(filename), rangeFrom, rangeTo, fileLength);
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbytes, 0, headerbytes.Length);

                byte[] buffer = new byte[1024];
                int bytesRead = 0;
                // Inclusive end, so bytes 0-1023 gives 1024 bytes to send.
                long bytesToRead = rangeTo - rangeFrom + 1;

                // Requires a seekable stream; each chunk is read from its absolute offset
                // regardless of earlier reads.
                fileStream.Seek(rangeFrom, SeekOrigin.Begin);
                // Each read is capped at the bytes still owed for this range, so no data past
                // rangeTo is sent; an early end of stream sends fewer bytes than the header
                // announced.
                while (bytesToRead > 0 && (bytesRead = fileStream.Read(buffer, 0, Convert.ToInt32(Math.Min(bytesToRead, Convert.ToInt64(buffer.Length))))) != 0)
                {
                    requestStream.Write(buffer, 0, bytesRead);
                    bytesToRead -= bytesRead;
                }

                requestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
            }

            return ReadHttpResponseAsString(request, ref error);
        }


        /// <summary>
        /// Modified File Upload request supporting upload of chunks from a stream, setting correct range header required by the TVP server.
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="fileDataFieldName">Name of file field</param>
        /// <param name="cookies">Array of cookies to send with request</param>
        /// <param name="filename">Filename</param>
        /// <param name="fileStream">File stream</param>
        /// <param name="rangeFrom">File chunk data start position in bytes</param>
        /// <param name="chunkSizeBytes">Total amount of file data in bytes to upload</param>
        /// <param name="isLastChunk">Out variable used to indicate wether the current chunk is the last one or not.</param>
        /// <param name="error">Error string (empty if success)</param>
        /// <param name="formFields">Dictionary of form fields in key/value pairs</param>
        /// <returns>Server reply</returns>
        public static string UploadStreamChunkToRemoteUrl(string url,
            string fileDataFieldName,
            Cookie[] cookies,
            string filename,
            Stream fileStream,
            long rangeFrom,
            int chunkSizeBytes,
            ref bool isLastChunk, // Avoid reading stream to see if is last chunk
            ref string error,
            Dictionary<string, List<string>> formFields)
        {
            // Read data from stream in chunks of chunkSizeBytes
            byte[] chunkData = new byte[chunkSizeBytes];
            // A single Read may return fewer bytes than requested even before the end, so reads
            // repeat until the buffer is full or the stream ends.
            int bytesActuallyRead = 0;
            int bytesReadNow;
            while (bytesActuallyRead < chunkSizeBytes && (bytesReadNow = fileStream.Read(chunkData, bytesActuallyRead, chunkSizeBytes - bytesActuallyRead)) != 0)
            {
                bytesActuallyRead += bytesReadNow;
            }

            // TVP Server requires the rangeTo in the Content-Disposition and bytes header to be accurate
            // but adding fileStream.Length broke the TVP server - changed to '*'
            // Check that this is not the last chunk - Need number of bytes here instead of reading to end
            long rangeTo = rangeFrom + bytesActuallyRead - 1;
            // The total length is sent as "*" until the final chunk, when it becomes the end
            // position reached, so the stream's length is never needed.
            string streamLength = "*";
            // A full buffer means more data may follow; a file whose length is an exact multiple
            // of the chunk size ends with an empty chunk where isLastChunk is true.
            if (bytesActuallyRead == chunkSizeBytes) // this is not the last chunk
            {
                isLastChunk = false;
            }
            else // fix rangeTo and streamLength since all data has been read, and return success
            {
                isLastChunk = true;
                streamLength = (rangeTo + 1).ToString();
            }

            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            // Create connection
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Headers["Content-Disposition"] = string.Format("attachment; filename=\"{0}\"", Path.GetFileName(filename));
            request.Headers[HttpRequestHeader.ContentRange] = string.Format("bytes {0}-{1}/{2}", rangeFrom, rangeTo, streamLength);
            request.Headers[HttpRequestHeader.KeepAlive] = "true";
            request.Method = "POST";
            request.AllowWriteStreamBuffering = false;
            request.SendChunked = true;

            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                foreach (Cookie c in cookies)
                {
                    request.CookieContainer.Add(new System.Uri(url), c);
                }
            }

            var requestStreamAsync = request.GetRequestStreamAsync();
            requestStreamAsync.Wait();
            using (Stream requestStream = requestStreamAsync.Result)
            {
                // Write the file data directly to the Stream, rather than serializing it to a string.
                byte[] boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");

                // Write the form fields
                string formFieldTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (formFields != null)
                {
                    foreach (string key in formFields.Keys)
                    {
                        foreach (string value in formFields[key])
                        {
                            string formItem = string.Format(formFieldTemplate, key, value);
                            byte[] formItemBytes = Encoding.UTF8.GetBytes(formItem);
                            requestStream.Write(formItemBytes, 0, formItemBytes.Length);
                        }
                    }
                }

                // File header
                string fileHeaderTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Range: bytes {2}-{3}/{4}\r\nContent-Type: application/octet-stream\r\n\r\n";

                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                string header = string.Format(fileHeaderTemplate, fileDataFieldName, Path.GetFileName(filename), rangeFrom, rangeTo, streamLength);
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbytes, 0, headerbytes.Length);

                // Only the bytes actually read are sent, not the whole buffer.
                requestStream.Write(chunkData, 0, bytesActuallyRead);

                // End
                requestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
            }

            return ReadHttpResponseAsString(request, ref error);
        }



        /// <summary>
        /// Split a Set-Cookie header string into individual cookies (due to issue with commas in the expires field being
        /// confused with cookie separators).
        /// </summary>
        /// <param name="setCookieString">Set-Cookie response header string</param>
        /// <returns>Array of individual cookie strings</returns>
        internal static string[] SplitSetCookieString(string setCookieString)
        {
            var cookiesList = new List<string>();
            if (setCookieString != null)
            {
                // Quick split by commas
                string[] cookiesQuick = setCookieString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // Merge back together parts of a cookie if it has expires string in them
                for (int i = 0; i < cookiesQuick.Length; i++)
                {
                    // Merge if contains expires which will also have a comma separating day and date
                    if (cookiesQuick[i].IndexOf("expires=", StringComparison.OrdinalIgnoreCase) > 0 && i + 1 < cookiesQuick.Length)
                    {
                        cookiesList.Add(cookiesQuick[i] + "," + cookiesQuick[i + 1]);

                        // Skips the piece that was just merged in.
                        i++;
                    }
                    else // just add 
                    {
                        cookiesList.Add(cookiesQuick[i]);
                    }
                }
            }

            return cookiesList.ToArray();
        }


        /// <summary>
        /// Parse a cookie string into a cookie class (System.Net.Cookie)
        /// </summary>
        /// <param name="cookieString">Cookie string to parse</param>
        /// <param name="domainUrl">URL of domain</param>
        /// <returns>Cookie instance</returns>
        internal static Cookie ParseCookieStringAsCookie(string cookieString, string domainUrl)
        {
            Cookie c = null;
            // Each match is one name=value pair ending at a semicolon; the first pair is the
            // cookie itself and the rest are attributes.
            Regex re = new Regex(@"\s*([^=]+)=([^=;]*);?");

            MatchCollection matches = re.Matches(cookieString);
            int captures = matches.Count;
            if (captures > 0)
            {
                // Parse as Cookie;
                c = new Cookie();

                System.Uri uri = new System.Uri(domainUrl);
                // Host rather than Authority, so that a port in the URL does not become part of
                // the cookie domain.
                c.Domain = uri.Host;  // Host rather than Authority, so that ports in the url are not part of the domain

                var options = new Dictionary<string, string>();
                for (int i = 0; i < captures; i++)
                {
                    Match m = matches[i];

                    if (m.Success && m.Captures.Count > 0)
                    {
                        string name = m.Groups[1].Value.Trim();
                        string value = m.Groups[2].Value.Trim();

                        if (i == 0) // First item is name=value for Cookie
                        {
                            c.Name = name;
                            c.Value = value;
                        }
                        else
                        {
                            // Attribute names are compared case-sensitively below, so only
                            // lowercase path and expires are picked up, and a repeated attribute
                            // name throws.
                            options.Add(name, value);
                        }
                    }
                }

                // Get some expected keys (if exist)
                if (options.Keys.Contains("path"))
                {
                    c.Path = options["path"];
                }

                // An expires value that will not parse leaves the cookie without an expiry instead
                // of failing.
                if (options.Keys.Contains("expires") && DateTime.TryParse(options["expires"], out DateTime expires))
                {
                    c.Expires = expires;
                }
            }

            return c;
        }


        /// <summary>
        /// Parse an HTTP response for set cookie headers
        /// </summary>
        /// <param name="response">HTTP response</param>
        /// <param name="domainUrl">Url used for the request to set the cookies</param>
        /// <returns>An array of cookies</returns>
        public static Cookie[] ExtractAuthCookiesFromResponse(HttpWebResponse response, string domainUrl)
        {
            // Get the Set-Cookie header
            string cookiesRaw = null;
            if (response.Headers.AllKeys.Contains("Set-Cookie"))
            {
                cookiesRaw = response.Headers["Set-Cookie"];
            }

            // Split the result into individual cookies
            string[] cookies = SplitSetCookieString(cookiesRaw);

            var cookieList = new List<Cookie>();

            foreach (var cookieString in cookies)
            {
                Cookie c = ParseCookieStringAsCookie(cookieString, domainUrl);

                // Keep cookies that have a value
                if (c != null && !string.IsNullOrWhiteSpace(c.Value))
                {
                    cookieList.Add(c);
                }
            }

            return cookieList.ToArray();
        }




        /// <summary>
        /// Blocks until the response arrives, decompresses gzip or deflate bodies and returns the
        /// text, or null with error set when the request fails.
        /// </summary>
        internal static string ReadHttpResponseAsString(HttpWebRequest request, ref string error)
        {

            var responseAsync = request.GetResponseAsync();
            try
            {
                responseAsync.Wait();
                using (var webResponse = responseAsync.Result)
                {
                    try
                    {
                        Stream responseStream = webResponse.GetResponseStream();

                        // Read the whole contents and return as a string
                        string contentEncoding = webResponse.Headers.Get("Content-Encoding");
                        if (string.Compare(contentEncoding, "gzip", true) == 0)
                        {
                            responseStream = new GZipStream(responseStream, CompressionMode.Decompress);
                        }
                        else if (string.Compare(contentEncoding, "deflate", true) == 0)
                        {
                            responseStream = new DeflateStream(responseStream, CompressionMode.Decompress);
                        }

                        // The reader uses its default encoding, UTF-8 unless a byte order mark
                        // says otherwise; the response charset is ignored.
                        return new StreamReader(responseStream).ReadToEnd();
                    }
                    catch (WebException wex)
                    {
                        error = string.Format("Error: {0}", wex.Message);
                    }

                    return null;
                }
            }
            catch (AggregateException ex)
            {
                // Wait wraps failures in an AggregateException, so the inner WebException is
                // unwrapped to report its own message, such as an HTTP error status.
                if (ex.InnerExceptions.Where(a => a.GetType() == typeof(WebException)).FirstOrDefault() is WebException wex)
                {
                    error = string.Format("Error: {0}", wex.Message);
                }
                else
                {
                    error = string.Format("Error: {0}", ex.Message);
                }

                return null;
            }
        }
    }
}
