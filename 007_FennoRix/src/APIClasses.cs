/*
 * Sends HTTP GET and POST requests through HttpWebRequest and reads their responses, and defines
 * read-only records built from XML elements. The POST helpers either send URL-encoded form fields
 * or build a multipart body by hand: the form fields come first, then one file part, then a
 * closing boundary. The file part can hold a whole stream, an inclusive byte range of a seekable
 * stream, or the next fixed-size chunk of any stream. Cookies parsed from a response's Set-Cookie
 * header come back as a Cookie array, the same type every send method takes for its next request.
 * The record classes read child elements or attributes in their constructors and expose the values
 * only through getters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FennoRix
{
    /// <summary>
    /// Stateless helpers: each call makes its own request and cookie container, so nothing is
    /// shared between calls.
    /// </summary>
    internal static class HttpMessaging
    {
        /// <summary>
        /// Returns the response, or null when no response exists, and reports failures through the
        /// ref error string, which is left untouched on success. When the server answers with an
        /// HTTP error status, the caller gets both that response and the error text. requestHeaders
        /// must not be null, because it is enumerated without a check.
        /// </summary>
        public static HttpWebResponse SendGetRequest(string url, Cookie[] cookies, Dictionary<HttpRequestHeader, string> requestHeaders, ref string error)
        {
            HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
            req.Method = "GET";

            foreach (KeyValuePair<HttpRequestHeader, string> header in requestHeaders)
            {
                // Accept and If-Modified-Since are restricted headers on HttpWebRequest, and
                // Headers.Add rejects them, so they are set through the matching properties. The
                // If-Modified-Since value must parse as a date under the invariant culture. That
                // parse runs before the try block, so a FormatException escapes to the caller.
                if (header.Key == HttpRequestHeader.Accept)
                    req.Accept = header.Value;
                else if (header.Key == HttpRequestHeader.IfModifiedSince)
                    req.IfModifiedSince = DateTime.Parse(header.Value, System.Globalization.CultureInfo.InvariantCulture);
                else
                    req.Headers.Add(header.Key, header.Value);
            }

            // A null cookies array sends no cookies. Each cookie is bound to the request URL's URI
            // so that the container attaches it to this request.
            if (cookies != null)
            {
                req.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                    req.CookieContainer.Add(new Uri(url), cookie);
            }

            HttpWebResponse resp = null;

            // Only GetResponse is guarded. An invalid URL passed to WebRequest.Create, or a header
            // rejected by Headers.Add, throws from above this block.
            try
            {
                resp = req.GetResponse() as HttpWebResponse;
            }
            catch (WebException wex)
            {
                error = String.Format("{0}: {1}", wex.GetType().Name, wex.Message);
                // wex.Response holds the server's reply for HTTP error statuses and is null for
                // failures such as DNS or connection errors. In those cases the caller receives
                // null along with the error text.
                resp = wex.Response as HttpWebResponse;

            }
            catch (Exception ex)
            {
                error = String.Format("{0}: {1}", ex.GetType().Name, ex.Message);
            }
             

            // The response is not disposed here, so the caller must close it to release the
            // connection.
            return resp;
        }

        /// <summary>
        /// Unlike SendGetRequest, this method takes no error parameter, and every header goes
        /// through Headers.Add. Exceptions from GetRequestStream or GetResponse, including the
        /// WebException raised for a non-success status, reach the caller.
        /// </summary>
        public static HttpWebResponse SendPostRequestToUploadFormData(string url, Cookie[] cookies, Dictionary<HttpRequestHeader, string> requestHeaders, Dictionary<string, List<string>> formData)
        {
            HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
            req.Method = "POST";

            foreach (KeyValuePair<HttpRequestHeader, string> header in requestHeaders)
            {
                req.Headers.Add(header.Key, header.Value);
            }

            if (cookies != null)
            {
                req.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                    req.CookieContainer.Add(new Uri(url), cookie);
            }

            req.ContentType = "application/x-www-form-urlencoded";

            // Joins every value of every key as key=value pairs separated by '&', in dictionary
            // enumeration order. For example, {a:[1,2], b:[x]} becomes "a=1&a=2&b=x". Keys and
            // values are written unencoded, so they must already be URL-encoded. A null formData
            // sends an empty body.
            StringBuilder sb = new StringBuilder();
            if (formData != null)
            {
                foreach (string key in formData.Keys)
                {
                    foreach (string value in formData[key])
                    {
                        sb.AppendFormat("{0}{1}={2}", sb.Length > 0 ? "&" : "", key, value);
                    }
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());

            // The body must be fully written and the request stream closed before GetResponse is
            // called. The using block makes sure of this.
            using (Stream requestStream = req.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }

            return req.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Sends the form fields, then one file part named by fileDataFieldName. The file part
        /// reads fileStream from its current position to the end. The stream is neither rewound nor
        /// disposed here, so its owner keeps it.
        /// </summary>
        public static HttpWebResponse UploadFileToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string filename, Stream fileStream, Dictionary<string, List<string>> formData, ref string error)
        {
            // The boundary is the current tick count in hex. It only has to differ from any byte
            // sequence inside the body, and it changes from call to call.
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
            req.Method = "POST";

            req.ContentType = "multipart/form-data; boundary=" + boundary;

            req.Headers[HttpRequestHeader.KeepAlive] = "true";

            // Turning off write buffering and using chunked transfer lets the body go out as it is
            // written. The file never has to sit in memory, and no Content-Length needs to be
            // known up front.
            req.AllowWriteStreamBuffering = false;
            req.SendChunked = true;

            if (cookies != null)
            {
                req.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                    req.CookieContainer.Add(new Uri(url), cookie);
            }

            // Every part, the first one included, begins with CRLF "--boundary" CRLF. The body
            // ends with CRLF "--boundary--". A CRLF before the first boundary falls in the
            // multipart preamble and is ignored by the receiver.
            using (Stream requestStream = req.GetRequestStream())
            {
                // build multipart form body from all form fields
                byte[] boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] closingboundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
                string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (formData != null)
                {
                    foreach (string key in formData.Keys)
                    {
                        foreach (string value in formData[key])
                        {
                            string formitem = string.Format(formdataTemplate, key, value);
                            byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                            requestStream.Write(formitembytes, 0, formitembytes.Length);
                        }
                    }
                }

                // add file part using its own segment header. note that it dooesn't have file data until this part is closed with boundary
                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                // The form-field template writes its own boundary line, but the file header
                // template does not, so the boundary is written separately here.
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                string header = string.Format(headerTemplate, fileDataFieldName, filename);
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbytes, 0, headerbytes.Length);

                // send file by chunks
                byte[] buffer = new byte[1024];
                int bytesRead = 0;
                // Copies in 1024-byte reads until Read returns 0. An empty or already consumed
                // stream still produces a file part with no data.
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    requestStream.Write(buffer, 0, bytesRead);

                //closing boundary
                requestStream.Write(closingboundarybytes, 0, closingboundarybytes.Length);
            }

            return req.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Sends only bytes rangeFrom through rangeTo, both inclusive, of a seekable stream. The
        /// same range goes both in the request's Content-Range header and in the file part's
        /// header. For example, rangeFrom 0, rangeTo 1023 and fileLength 5000 give "bytes
        /// 0-1023/5000" and send 1024 bytes.
        /// </summary>
        public static HttpWebResponse UploadFileChunkToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string filename, Stream fileStream, long rangeFrom, long rangeTo, long fileLength, Dictionary<string, List<string>> formData, ref string error)
        {
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            // Path.GetFileName strips any directory, so a full local path passed as filename sends
            // only the last segment.
            req.Headers["Content-Disposition"] = string.Format("attachment; filename=\"{0}\"", Path.GetFileName(filename));
            req.Headers[HttpRequestHeader.ContentRange] = string.Format("bytes {0}-{1}/{2}", rangeFrom, rangeTo, fileLength);
            req.Headers[HttpRequestHeader.KeepAlive] = "true";

            req.AllowWriteStreamBuffering = false;
            req.SendChunked = true;

            if (cookies != null)
            {
                req.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                    req.CookieContainer.Add(new Uri(url), cookie);
            }

            using (Stream requestStream = req.GetRequestStream())
            {
                // build multipart form body from all form fields
                byte[] boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] closingboundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
                string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (formData != null)
                {
                    foreach (string key in formData.Keys)
                    {
                        foreach (string value in formData[key])
                        {
                            string formitem = string.Format(formdataTemplate, key, value);
                            byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                            requestStream.Write(formitembytes, 0, formitembytes.Length);
                        }
                    }
                }

                // add file part using its own segment header. note that it dooesn't have file data until this part is closed with boundary
                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Range: bytes {2}-{3}/{4}\r\nContent-Type: application/octet-stream\r\n\r\n";
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                string header = string.Format(headerTemplate, fileDataFieldName, Path.GetFileName(filename), rangeFrom, rangeTo, fileLength);
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbytes, 0, headerbytes.Length);

                // send file by chunks
                byte[] buffer = new byte[1024];
                int bytesRead = 0;
                // The +1 reflects the inclusive range. For example, rangeFrom 1024 and rangeTo
                // 2047 make 1024 bytes to send.
                long bytesToRead = rangeTo - rangeFrom + 1;

                // Seek needs a seekable stream, and it moves the stream to rangeFrom no matter
                // where the caller left it.
                fileStream.Seek(rangeFrom, SeekOrigin.Begin);
                // Each read asks for at most min(remaining, 1024) bytes. With 1500 bytes left, the
                // reads ask for 1024 and then 476. If the stream ends first, the loop stops, and
                // fewer bytes go out than the Content-Range header states.
                while (bytesToRead > 0 && (bytesRead = fileStream.Read(buffer, 0, Convert.ToInt32(Math.Min(bytesToRead, Convert.ToInt64(buffer.Length))))) != 0)
                {
                    requestStream.Write(buffer, 0, bytesRead);
                    bytesToRead -= bytesRead;
                }

                //closing boundary
                requestStream.Write(closingboundarybytes, 0, closingboundarybytes.Length);
            }

            return req.GetResponse() as HttpWebResponse;

        }

        /// <summary>
        /// Reads from fileStream's current position without seeking, so it works on streams that
        /// cannot seek. A caller adds the number of bytes sent to rangeFrom before each next call
        /// and stops once isLastChunk comes back true.
        /// </summary>
        internal static HttpWebResponse UploadStreamChunkToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string filename, Stream fileStream, long rangeFrom, int chunkSizeBytes, ref bool isLastChunk, Dictionary<string, List<string>> formData, ref string error)
        {
            // The whole chunk is held in memory, so chunkSizeBytes bounds the memory used per
            // call. A single Read may return fewer bytes than asked before the stream ends, so
            // reads repeat until the buffer is full or the stream ends.
            byte[] data = new byte[chunkSizeBytes];
            int bytesRead = 0, bytesReadNow;
            while (bytesRead < chunkSizeBytes && (bytesReadNow = fileStream.Read(data, bytesRead, chunkSizeBytes - bytesRead)) != 0)
                bytesRead += bytesReadNow;
            // rangeTo is the last byte sent, as in an HTTP Content-Range.
            // Example: 1000 bytes read from offset 0 give "bytes 0-999/...".
            long rangeTo = rangeFrom + bytesRead - 1;
            // "*" is the Content-Range form for a total length that is not yet known.
            string fileLengthString = "*";

            // A full buffer means more data may follow, so the total length stays "*". A short
            // read marks the last chunk and reports rangeTo + 1 as the total. A stream whose
            // size is an exact multiple of the chunk size therefore ends with one more call that
            // reads 0 bytes.
            if (bytesRead == chunkSizeBytes)
                isLastChunk = false;
            else
            {
                isLastChunk = true;
                // Example: chunkSizeBytes 1000 and rangeFrom 2000 with 300 bytes read give rangeTo
                // 2299 and a total of "2300". A final read of 0 bytes at rangeFrom 3000 gives
                // "bytes 3000-2999/3000", an empty range that still reports the total.
                fileLengthString = (rangeTo + 1).ToString();
            }

            // The request is built only after the chunk is in memory, so the header can state the
            // exact range and, on the last chunk, the total.
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Headers["Content-Disposition"] = string.Format("attachment; filename=\"{0}\"", Path.GetFileName(filename));
            req.Headers[HttpRequestHeader.ContentRange] = string.Format("bytes {0}-{1}/{2}", rangeFrom, rangeTo, fileLengthString);
            req.Headers[HttpRequestHeader.KeepAlive] = "true";

            req.AllowWriteStreamBuffering = false;
            req.SendChunked = true;

            if (cookies != null)
            {
                req.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                    req.CookieContainer.Add(new Uri(url), cookie);
            }

            using (Stream requestStream = req.GetRequestStream())
            {
                // build multipart form body from all form fields
                byte[] boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] closingboundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
                string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (formData != null)
                {
                    foreach (string key in formData.Keys)
                    {
                        foreach (string value in formData[key])
                        {
                            string formitem = string.Format(formdataTemplate, key, value);
                            byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                            requestStream.Write(formitembytes, 0, formitembytes.Length);
                        }
                    }
                }

                // add file data using its own segment header.
                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Range: bytes {2}-{3}/{4}\r\nContent-Type: application/octet-stream\r\n\r\n";
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                string header = string.Format(headerTemplate, fileDataFieldName, Path.GetFileName(filename), rangeFrom, rangeTo, fileLengthString);
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbytes, 0, headerbytes.Length);

                // Writes only the bytes actually read. On a short last chunk, the unused tail of
                // the buffer is left out.
                requestStream.Write(data, 0, bytesRead);

                //closing boundary
                requestStream.Write(closingboundarybytes, 0, closingboundarybytes.Length);
            }

            return req.GetResponse() as HttpWebResponse;

        }

        /// <summary>
        /// WebHeaderCollection joins several Set-Cookie headers with commas, but an expires date
        /// holds a comma too. A piece that contains "expires=" after its start is therefore glued
        /// back to the piece that follows. For example, "a=1; expires=X, Y,b=2" splits into "a=1;
        /// expires=X", " Y", "b=2" and comes back as "a=1; expires=X, Y" and "b=2". A null input
        /// gives an empty array, and empty pieces are dropped.
        /// </summary>
        internal static string[] SplitSetCookieString(string setCookieString)
        {
            List<string> rslt = new List<string>();
            if (setCookieString != null)
            {
                var words = setCookieString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i=0;i<words.Length; i++)
                {
                    // The index must be greater than 0, so a piece that starts with "expires=" is
                    // not glued. The i + 1 bound keeps a trailing piece from reading past the
                    // array.
                    if (words[i].IndexOf("expires=",StringComparison.OrdinalIgnoreCase)>0 && i + 1 < words.Length)
                    {
                        rslt.Add(words[i] + "," + words[i+1]);
                        i++;
                    }
                    else
                        rslt.Add(words[i]);
                }
            }
            return rslt.ToArray();
        }

        /// <summary>
        /// Returns null when the string holds no '='. Otherwise the first pair becomes the name and
        /// value, and later pairs become attributes. Only "path" and "expires" are applied, and
        /// both are looked up exactly in lower case. The domain always comes from domainUrl's host,
        /// not from any domain attribute. For example, "sid=abc; path=/" gives Name sid, Value abc
        /// and Path "/".
        /// </summary>
        internal static Cookie ParseCookieStringAsCookie(string cookieString, string domainUrl)
        {
            Cookie cookie = null;

            // Each match is one name=value pair ended by an optional semicolon. The value stops at
            // ';', so a value that itself holds '=' is kept whole.
            var regex = new System.Text.RegularExpressions.Regex(@"\s*([^=]+)=([^;]*);?");
            var matches = regex.Matches(cookieString);
            int matchesCount = matches.Count;

            if (matchesCount > 0)
            {
                cookie = new Cookie();

                Uri url = new Uri(domainUrl);
                cookie.Domain = url.Host;

                Dictionary<string, string> cookieAttributes = new Dictionary<string, string>();
                
                for (int ind = 0; ind < matchesCount; ind++)
                { 
                    Match match = matches[ind];
                    if (match.Success && match.Captures.Count > 0)
                    {
                        string key = match.Groups[1].Value.Trim();
                        string val = match.Groups[2].Value.Trim();
                        if (ind == 0)
                        {
                            cookie.Name = key;
                            cookie.Value = val;
                        }
                        else
                            cookieAttributes.Add(key, val);
                    }
                }

                if (cookieAttributes.Keys.Contains("path"))
                    cookie.Path = cookieAttributes["path"];

                if (cookieAttributes.Keys.Contains("expires"))
                {
                    string dt = cookieAttributes["expires"];
                    DateTime expirationDT;
                    // Parses with the current culture. If the parse fails, Expires keeps the
                    // Cookie default.
                    if (DateTime.TryParse(dt, out expirationDT))
                        cookie.Expires = expirationDT;
                }
            }
            return cookie;
        }

        /// <summary>
        /// Splits the Set-Cookie header into individual cookies, parses each against domainUrl, and
        /// keeps only those with a non-blank value. A deletion cookie such as "sid=; expires=..."
        /// is dropped. A response without the header gives an empty array.
        /// </summary>
        internal static Cookie[] ExtractAuthCookiesFromResponse(HttpWebResponse response, string domainUrl)
        {
            string setCookieHeaderString = null;
            // LINQ Contains on AllKeys compares the exact key string, so the lookup depends on the
            // header name matching "Set-Cookie" as written.
            if (response.Headers.AllKeys.Contains("Set-Cookie"))
                setCookieHeaderString = response.Headers["Set-Cookie"];

            string[] cookieHeaderValues = SplitSetCookieString(setCookieHeaderString);

            List<Cookie> parsedCookies = new List<Cookie>();
            foreach (string cookieHeaderValue in cookieHeaderValues)
            {
                Cookie cookie = ParseCookieStringAsCookie(cookieHeaderValue, domainUrl);
                if (cookie != null && !DotNetExtensions.IsNullOrWhiteSpace(cookie.Value))
                {
                    parsedCookies.Add(cookie);
                }
            }
            return parsedCookies.ToArray();
        }



        /// <summary>
        /// Returns the body as text, or null with an error message when an IOException occurs.
        /// Other exceptions propagate. response must not be null, because it is used without a
        /// check. StreamReader uses its default encoding detection.
        /// </summary>
        internal static string ReadHttpResponseAsString(HttpWebResponse response, ref string error)
        {
            try
            {
                Stream resStream = response.GetResponseStream();
                string contentEncoding = response.Headers.Get("Content-Encoding");
                // String.Compare with ignoreCase true treats "GZIP" and "gzip" alike. A missing
                // header gives null, which matches neither name, so the raw stream is read.
                if (String.Compare(contentEncoding, "gzip", true) == 0)
                    resStream = new GZipStream(resStream, CompressionMode.Decompress);
                else if (String.Compare(contentEncoding, "deflate", true) == 0)
                    resStream = new DeflateStream(resStream, CompressionMode.Decompress);

                using StreamReader sr = new StreamReader(resStream);

                return sr.ReadToEnd();
            }
            catch (IOException ex)
            {
                error = String.Format("Error: {0}", ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Copies the decoded body into destinationStream and returns true. It returns false for a
        /// null response or an IOException. filename changes only when a Content-Disposition header
        /// yields a name. destinationStream is left positioned after the written data and is not
        /// rewound.
        /// </summary>
        internal static bool ReadHttpResponseAsStream(HttpWebResponse response, Stream destinationStream, ref string filename, ref string error)
        {
            bool rslt = false;
            if (response != null)
            {
                try
                {
                    Stream resStream = response.GetResponseStream();
                    string contentEncoding = response.Headers.Get("Content-Encoding");
                    if (String.Compare(contentEncoding, "gzip", true) == 0)
                        resStream = new GZipStream(resStream, CompressionMode.Decompress);
                    else if (String.Compare(contentEncoding, "deflate", true) == 0)
                        resStream = new DeflateStream(resStream, CompressionMode.Decompress);

                    resStream.CopyTo(destinationStream);
                    resStream.Close();
                    if (response.Headers.AllKeys.Where((a) => a == "Content-Disposition").Any())
                    {
                        var contdisp = response.Headers["Content-Disposition"];
                        // The greedy leading .* makes the match use the last "filename=" in the
                        // header. For example, attachment; filename="report.pdf" gives report.pdf.
                        // A quoted name stops at the closing quote, while an unquoted name runs to
                        // the end of the header.
                        Regex fileNameRegex = new Regex(@".*filename=""?([^""]+)""?.*");
                        Match fileNameMatch = fileNameRegex.Match(contdisp);
                        if (fileNameMatch.Success)
                            filename = fileNameMatch.Groups[1].Value;
                    }
                    rslt = true;

                }
                catch (IOException ex)
                {
                    error = String.Format("Error: {0}", ex.Message);
                }
            }
            return rslt;
        }

    }



    /// <summary>
    /// A model record read from child elements. Id, Name, FileSize, ModifiedDate, Folder and
    /// Permission must be present, and a missing one throws NullReferenceException. FileSize and
    /// ModifiedDate must parse, or a FormatException is thrown. FolderId and the three array
    /// elements are optional.
    /// </summary>
    public class ModelListItem
    {
        private string _Id;
        private string _Name;
        private long _FileSize;
        private DateTime _ModifiedDate;
        private string _Folder;
        private string _FolderId;
        private ExternalServer.PermissionLevel _Permission;
        private ModelExperienceFile[] _Experiences;
        private ModelOutputFile[] _Outputs;
        private Dictionary<string, string> _Properties;

        public string Id { get { return _Id; } }
        public string Name { get { return _Name; } }
        public long FileSize { get { return _FileSize; } }
        public DateTime ModifiedDate { get { return _ModifiedDate; } }
        public string Folder { get { return _Folder; } }
        public string FolderId { get { return _FolderId; } }
        public ExternalServer.PermissionLevel Permission { get { return _Permission; } }
        public ModelExperienceFile[] Experiences { get { return _Experiences; } }
        public ModelOutputFile[] Outputs { get { return _Outputs; } }
        public Dictionary<string, string> Properties { get { return _Properties; } }

        internal ModelListItem(XElement xElem)
        {
            // parse string attributes
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            long fileSize = long.Parse(xElem.Element("FileSize").Value);
            DateTime modifiedDate = DateTime.Parse(xElem.Element("ModifiedDate").Value);
            string folder = xElem.Element("Folder").Value;
            string folderId;
            if (xElem.Element("FolderId") != null)
                folderId = xElem.Element("FolderId").Value;
            else
                folderId = null; 

            // None is only the starting value of the out variable. The stored permission is
            // whatever the parse helper leaves in it.
            ExternalServer.PermissionLevel permission = ExternalServer.PermissionLevel.None;
            string permissionString = xElem.Element("Permission").Value;
            DotNetExtensions.TryParseEnum<ExternalServer.PermissionLevel>(permissionString, true, out permission);

            //parse ArrayOfExperience
            List<ModelExperienceFile> exp = new List<ModelExperienceFile>();
            // Each child element of ArrayOfExperience becomes one entry, whatever the child's
            // element name.
            XElement xExperiences = xElem.Element("ArrayOfExperience");
            if (xExperiences != null && xExperiences.HasElements)
            {
                foreach (XElement xExperience in xExperiences.Elements())
                {
                    ModelExperienceFile expItem = new ModelExperienceFile(xExperience);
                    if (expItem != null)
                        exp.Add(expItem);
                }
            }

            //parse ArrayOfOutput
            List<ModelOutputFile> outputs = new List<ModelOutputFile>();
            XElement xOutputs = xElem.Element("ArrayOfOutput");
            if (xOutputs != null && xOutputs.HasElements)
            {
                foreach (XElement xOutput in xOutputs.Elements())
                {
                    ModelOutputFile outputItem = new ModelOutputFile(xOutput);
                    if (outputItem != null)
                        outputs.Add(outputItem);
                }
            }

            //parse "ArrayOfRendererRecommendation"
            Dictionary<string, string> recommendations = new Dictionary<string, string>();
            XElement xRecommendations = xElem.Element("ArrayOfRendererRecommendation");
            if (xRecommendations != null && xRecommendations.HasElements)
            {
                foreach (XElement xRecommendation in xRecommendations.Elements())
                {
                    // Each recommendation needs Name and Value attributes. A missing attribute
                    // throws NullReferenceException, and a repeated Name makes Dictionary.Add
                    // throw ArgumentException.
                    XName recNameAttr = XName.Get("Name");
                    XName recValueAttr = XName.Get("Value");
                    string recName = xRecommendation.Attribute(recNameAttr).Value;
                    string recValue = xRecommendation.Attribute(recValueAttr).Value;
                    recommendations.Add(recName, recValue);
                }
            }

            // store it
            _Id = id;
            _Name = name;
            _FileSize = fileSize;
            _ModifiedDate = modifiedDate;
            _Folder = folder;
            _FolderId = folderId;
            _Permission = permission;
            _Experiences = exp.ToArray();
            _Outputs = outputs.ToArray();
            _Properties = recommendations;
        }
    }

    /// <summary>
    /// Reads the Name, Type and Size attributes. All three must exist, and a Size that does not
    /// parse leaves FileSize at 0.
    /// </summary>
    public class ModelOutputFile
    {
        private string _Name;
        private string _Type;
        private long _FileSize;

        public string Name { get { return _Name; } }
        public string Type { get { return _Type; } }
        public long FileSize { get { return _FileSize; } }

        internal ModelOutputFile(XElement xElem)
        {
            XName xnname = XName.Get("Name");
            XName xntype = XName.Get("Type");
            XName xnsize = XName.Get("Size");

            string name = xElem.Attribute(xnname).Value;
            string type = xElem.Attribute(xntype).Value;
            long size = 0;
            long.TryParse(xElem.Attribute(xnsize).Value, out size);

            _Name = name;
            _Type = type;
            _FileSize = size;

        }
    }

    /// <summary>
    /// Reads attributes rather than child elements, and stores the "File" attribute as FileName. An
    /// unparseable FileSize becomes 0 and an unparseable ModifiedDate becomes DateTime.MinValue,
    /// because TryParse writes the default value on failure.
    /// </summary>
    public class ModelExperienceFile
    {
        private string _Id;
        private string _Name;
        private string _Type;
        private string _FileName;
        private long _FileSize;
        private DateTime _ModifiedDate;

        public string Id { get { return _Id; } }
        public string Name { get { return _Name; } }
        public string Type { get { return _Type; } }
        public string FileName { get { return _FileName; } }
        public long FileSize { get { return _FileSize; } }
        public DateTime ModifiedDate { get { return _ModifiedDate; } }

        internal ModelExperienceFile(XElement xElem)
        {
            XName xnid = XName.Get("Id");
            XName xnname = XName.Get("Name");
            XName xntype = XName.Get("Type");
            XName xnfile = XName.Get("File");
            XName xnsize = XName.Get("FileSize");
            XName xndate = XName.Get("ModifiedDate");

            string id = xElem.Attribute(xnid).Value;
            string name = xElem.Attribute(xnname).Value;
            string type = xElem.Attribute(xntype).Value;
            string filename = xElem.Attribute(xnfile).Value;
            long filesize;
            long.TryParse(xElem.Attribute(xnsize).Value, out filesize);
            DateTime moddate;
            DateTime.TryParse(xElem.Attribute(xndate).Value, out moddate);

            _Id = id;
            _Name = name;
            _Type = type;
            _FileSize = filesize;
            _ModifiedDate = moddate;
            _FileName = filename;
        }
    }

    /// <summary>
    /// Every child element read here is required, and ModelCount must parse as a long or the
    /// constructor throws.
    /// </summary>
    public class ProjectListItem
    {
        private string _Id;
        private string _Name;
        private string _Description;
        private long _ModelCount;
        private ExternalServer.PermissionLevel _Permission;

        public string Id { get { return _Id; } }
        public string Name { get { return _Name; } }
        public string Description { get { return _Description; } }
        public long ModelCount { get { return _ModelCount; } }
        public ExternalServer.PermissionLevel Permission { get { return _Permission; } }

        internal ProjectListItem(XElement xElem)
        {
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            string desc = xElem.Element("Description").Value;
            long count = long.Parse(xElem.Element("ModelCount").Value);
            ExternalServer.PermissionLevel permission = ExternalServer.PermissionLevel.None;
            string permissionString = xElem.Element("Permission").Value;
            DotNetExtensions.TryParseEnum<ExternalServer.PermissionLevel>(permissionString, true, out permission);
            _Id = id;
            _Name = name;
            _Description = desc;
            _ModelCount = count;
            _Permission = permission;
        }
    }

    /// <summary>
    /// Unlike ModelListItem, FolderId is required here. External is optional: a missing element
    /// gives a null string, and bool.TryParse of null gives false. Only "true" or "false" in any
    /// letter case parse, so "1" also gives false.
    /// </summary>
    public class NonProcListItem
    {
        private string _Id;
        private string _Name;
        private long _FileSize;
        private string _Type;
        private DateTime _ModifiedDate;
        private string _Folder;
        private string _FolderId;
        private ExternalServer.PermissionLevel _Permission;
        private bool _External;

        public string Id { get { return _Id; } }
        public string Name { get { return _Name; } }
        public long FileSize { get { return _FileSize; } }
        public string Type { get { return _Type; } }
        public DateTime ModifiedDate { get { return _ModifiedDate; } }
        public string Folder { get { return _Folder; } }
        public string FolderId { get { return _FolderId; } }
        public ExternalServer.PermissionLevel Permission { get { return _Permission; } }
        public bool External { get { return _External; } }

        internal NonProcListItem(XElement xElem)
        {
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            long filesize= long.Parse(xElem.Element("FileSize").Value);
            string type = xElem.Element("Type").Value;
            DateTime moddate = DateTime.Parse(xElem.Element("ModifiedDate").Value);
            string folder = xElem.Element("Folder").Value;
            string folderId = xElem.Element("FolderId").Value;
            ExternalServer.PermissionLevel permission = ExternalServer.PermissionLevel.None;
            string permissionString = xElem.Element("Permission").Value;
            DotNetExtensions.TryParseEnum<ExternalServer.PermissionLevel>(permissionString, true, out permission);
            bool external = false;
            string externalString = (xElem.Element("External") != null ? xElem.Element("External").Value : null);
            bool.TryParse(externalString, out external);

            _Id = id;
            _Name = name;
            _FileSize = filesize;
            _Type = type;
            _ModifiedDate = moddate;
            _Folder = folder;
            _FolderId = folderId;
            _Permission = permission;
            _External = external;
        }
    }

    /// <summary>
    /// The FileSize comes from a child element named "Size". An unparseable Size gives 0 and an
    /// unparseable ModifiedDate gives DateTime.MinValue, but every element must exist.
    /// </summary>
    public class SliceOutputFile
    {
        private string _Id;
        private string _Name;
        private string _Type;
        private long _FileSize;
        private DateTime _ModifiedDate;
        private string _ModelId;

        public string Id { get { return _Id; } }
        public string Name { get { return _Name; } }
        public string Type { get { return _Type; } }
        public long FileSize { get { return _FileSize; } }
        public DateTime ModifiedDate { get { return _ModifiedDate; } }
        public string ModelId { get { return _ModelId; } }

        internal SliceOutputFile(XElement xElem)
        {
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            string type = xElem.Element("Type").Value;
            long size = 0;
            long.TryParse(xElem.Element("Size").Value, out size);
            DateTime mod;
            DateTime.TryParse(xElem.Element("ModifiedDate").Value, out mod);
            string modId = xElem.Element("ModelId").Value;

            _Id = id;
            _Name = name;
            _Type = type;
            _FileSize = size;
            _ModifiedDate = mod;
            _ModelId = modId;
        }
    }

    /// <summary>
    /// OptionsString is kept exactly as the element's text and is not parsed here.
    /// </summary>
    public class FileProcessingConfigListItem
    {
        private string _Id;
        private string _Name;
        private string _Description;
        private string _OptionsString;

        public string Id { get { return _Id; } }
        public string Name { get { return _Name; } }
        public string Description { get { return _Description; } }

        public string OptionsString { get { return _OptionsString; } }

        internal FileProcessingConfigListItem(XElement xElem)
        {
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            string desc = xElem.Element("Description").Value;
            string optionsString = xElem.Element("OptionsString").Value;
            
            _Id = id;
            _Name = name;
            _Description = desc;
            _OptionsString = optionsString;
        }
    }

    /// <summary>
    /// Reads the Name, Description and Id child elements. A missing element throws
    /// NullReferenceException on the .Value access.
    /// </summary>
    public class Role
    {
        public string Name { get; }
        public string Id { get; }
        public string Description{ get; }

        public Role(XElement xelem)
        {
            this.Name = (xelem.Element("Name").Value!=null) ? xelem.Element("Name").Value : "";
            this.Description = (xelem.Element("Description").Value != null) ? xelem.Element("Description").Value : "";
            this.Id = (xelem.Element("Id").Value != null) ? xelem.Element("Id").Value : "";
        }
    }

    /// <summary>
    /// Reads only the Name child element, which must be present.
    /// </summary>
    public class CadFormat
    {
        public string Name { get; }

        public CadFormat(XElement xelem)
        {
            this.Name = (xelem.Element("Name").Value != null) ? xelem.Element("Name").Value : "";
        }
    }
}
