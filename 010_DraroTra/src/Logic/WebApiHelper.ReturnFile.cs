using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DraroTra.Logic
{
    public static partial class WebApiHelper
    {
        /// <summary>
        /// Answers a request for a file on disk: 404 when it is missing, 304 when the client's
        /// If-None-Match holds the file's ETag (made from its size and write time), headers only
        /// for HEAD, 206 for a satisfiable Range and otherwise the whole file. A non-null
        /// attachmentFileName is sent as the download name. customHttpHeaders are added as they are.
        /// </summary>
        public static HttpResponseMessage ReturnFileAsHttpResponse(HttpRequestMessage request, FileInfo filepath, string attachmentFileName,
            CacheControlHeaderValue cacheControlHeader, MediaTypeHeaderValue mediaType, Dictionary<string, string> customHttpHeaders)
        {
            FileInfo file = filepath;
            CacheControlHeaderValue cacheControl = cacheControlHeader;
            MediaTypeHeaderValue contentType = mediaType;
            Dictionary<string, string> additionalHeaders = customHttpHeaders;
            if (file == null || !file.Exists)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // The tag is the file's length and write ticks in hex, e.g. a 4096-byte file gives
            // "\"1000-…\"". It changes whenever the size or write time changes.
            var entityTag = new EntityTagHeaderValue(string.Format("\"{0:x}-{1:x}\"", file.Length, file.LastWriteTimeUtc.Ticks));

            HttpResponseMessage response;
            // "*" matches any existing file. Tags are compared as whole quoted strings.
            if (request.Headers.IfNoneMatch.Any(t => t.Tag == entityTag.Tag || t.Tag == "*"))
            {
                response = new HttpResponseMessage(HttpStatusCode.NotModified);
            }
            else
            {
                // FileShare.Read lets other readers open the file meanwhile. The stream belongs to
                // the content and is disposed with the response.
                Stream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                RangeHeaderValue range = request.Headers.Range;
                // A HEAD request with a Range header gets the whole-file headers, not a 206.
                if (range != null && request.Method != HttpMethod.Head)
                {
                    try
                    {
                        // ByteRangeStreamContent throws when no requested range overlaps the file.
                        // CreateErrorResponse then answers 416.
                        response = new HttpResponseMessage(HttpStatusCode.PartialContent)
                        {
                            Content = new ByteRangeStreamContent(stream, range, contentType ?? new MediaTypeHeaderValue("application/octet-stream"))
                        };
                    }
                    catch (InvalidByteRangeException ex)
                    {
                        // No content owns the stream yet, so it has to be closed here.
                        stream.Dispose();
                        return request.CreateErrorResponse(ex);
                    }
                }
                else
                {
                    response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(stream) };
                    response.Content.Headers.ContentType = contentType ?? new MediaTypeHeaderValue("application/octet-stream");
                    response.Content.Headers.ContentLength = file.Length;
                    if (request.Method == HttpMethod.Head)
                    {
                        // Headers of the whole file, with no body.
                        stream.Dispose();
                        // The headers are kept so their type can be copied onto the empty body
                        // that replaces them.
                        var headers = response.Content.Headers;
                        response.Content = new ByteArrayContent(new byte[0]);
                        response.Content.Headers.ContentType = headers.ContentType;
                        response.Content.Headers.ContentLength = file.Length;
                    }
                }
                response.Headers.AcceptRanges.Add("bytes");
                if (!string.IsNullOrEmpty(attachmentFileName))
                {
                    response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = attachmentFileName };
                }
                response.Content.Headers.LastModified = file.LastWriteTimeUtc;
            }

            // The ETag is sent on 304 as well, so the client keeps a tag to revalidate with.
            response.Headers.ETag = entityTag;
            if (cacheControl != null)
            {
                response.Headers.CacheControl = cacheControl;
            }
            if (additionalHeaders != null)
            {
                foreach (KeyValuePair<string, string> header in additionalHeaders)
                {
                    // Headers that only fit content, such as Content-Language, are refused by the
                    // response headers and go to the content. On a 304 there is no content, so
                    // they are dropped.
                    if (!response.Headers.TryAddWithoutValidation(header.Key, header.Value) && response.Content != null)
                    {
                        response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }
            return response;
        }
    }
}
