/*
 * Sends GET, POST, PUT and DELETE requests, including URL-encoded and multipart form bodies,
 * through a caller-supplied HttpClient and reports how long each request took. Every public method
 * builds an HttpRequestMessage, attaches any body, and passes it to SendRequest. SendRequest
 * blocks on the asynchronous send and then buffers the whole response body, with each wait bounded
 * by the client's Timeout. The two ref TimeSpan arguments are outputs: the first receives the time
 * until headers arrived, and the second the time spent reading the body. A null return means one
 * of those waits ran out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace WindowsService {
    public static class HttpMessaging {
        public static HttpResponseMessage GetRequestToServer(HttpClient httpClient, String requestUrl,
            ref TimeSpan sendTime, ref TimeSpan waitTime) {
            HttpResponseMessage response = null;
            // The using block disposes the request once SendRequest returns. The response stays
            // usable because SendRequest has already buffered its body.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUrl)) {
                response = SendRequest(httpClient, request, ref sendTime, ref waitTime);
            }
            return response;
        }

        public static HttpResponseMessage PostRequestToServer(HttpClient httpClient, String requestUrl, HttpContent httpContent,
            ref TimeSpan sendTime, ref TimeSpan waitTime) {
            HttpResponseMessage response = null;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUrl)) {
                // Disposing the request also disposes its Content, so the caller's httpContent
                // cannot be sent again after this call returns.
                request.Content = httpContent;
                response = SendRequest(httpClient, request, ref sendTime, ref waitTime);
            }
            return response;
        }

        public static HttpResponseMessage PutRequestToServer(HttpClient httpClient, String requestUrl, HttpContent httpContent,
            ref TimeSpan sendTime, ref TimeSpan waitTime) {
            HttpResponseMessage response = null;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, requestUrl)) {
                // As in the POST method, the caller's content is disposed together with the
                // request.
                request.Content = httpContent;
                response = SendRequest(httpClient, request, ref sendTime, ref waitTime);
            }
            return response;
        }

        public static HttpResponseMessage DeleteRequestToServer(HttpClient httpClient, String requestUrl,
            ref TimeSpan sendTime, ref TimeSpan waitTime) {
            HttpResponseMessage response = null;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, requestUrl)) {
                response = SendRequest(httpClient, request, ref sendTime, ref waitTime);
            }
            return response;
        }

        public static HttpResponseMessage PostFormDataToServer(HttpClient httpClient, String requestUrl,
            List<KeyValuePair<string, string>> formData,
            ref TimeSpan sendTime, ref TimeSpan waitTime) {
            HttpResponseMessage response = null;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUrl)) {
                // Each key/value pair is URL-encoded into an application/x-www-form-urlencoded
                // body; for example, pairs (a,1) and (b,x y) become a=1&b=x+y.
                using (FormUrlEncodedContent content = new FormUrlEncodedContent(formData)) {
                    request.Content = content;
                    response = SendRequest(httpClient, request, ref sendTime, ref waitTime);
                }
            }
            return response;
        }

        public static HttpResponseMessage PostMultipartFormDataToServer(HttpClient httpClient, String requestUrl,
            String[] uploadFilePaths,
            List<KeyValuePair<string, string>> formData,
            ref TimeSpan sendTime, ref TimeSpan waitTime) {
            HttpResponseMessage response = null;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUrl)) {
                using (MultipartFormDataContent multipartContent = new MultipartFormDataContent()) {
                    // Either formData or uploadFilePaths may be null, and its parts are then
                    // skipped; with both null an empty multipart body is sent.
                    if (formData != null) {
                        foreach (KeyValuePair<string, string> data in formData) {
                            // Each text field becomes its own part, named after the key.
                            StringContent dataContent = new StringContent(data.Value);
                            multipartContent.Add(dataContent, data.Key);
                        }
                    }
                    List<FileStream> fileSafeHandles = new List<FileStream>();
                    if (uploadFilePaths != null) {
                        foreach (String uploadFilePath in uploadFilePaths) {
                            // FileShare.Read lets other readers open the file during the upload; a
                            // missing or locked file throws here, before anything is sent.
                            FileStream fileStream = new FileStream(uploadFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                            fileSafeHandles.Add(fileStream);
                            String uploadFile = Path.GetFileName(uploadFilePath);
                            StreamContent fileContent = new StreamContent(fileStream);
                            // Every file goes into a part named "file" that carries only the file
                            // name, not its directory, so several uploaded files share the same
                            // part name.
                            multipartContent.Add(fileContent, "file", uploadFile);
                        }
                    }
                    request.Content = multipartContent;
                    response = SendRequest(httpClient, request, ref sendTime, ref waitTime);
                    // Closes the opened file handles once the response has been buffered.
                    foreach (FileStream fileSafeHandle in fileSafeHandles) {
                        if (fileSafeHandle != null) {
                            fileSafeHandle.Close();
                        }
                    }
                }
            }
            return response;
        }

        public static HttpResponseMessage PostMultipartHttpContentToServer(HttpClient httpClient, String requestUrl,
            String[] contentNames, String[] contentFileNames, HttpContent[] contents,
            ref TimeSpan sendTime, ref TimeSpan waitTime) {
            HttpResponseMessage response = null;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUrl)) {
                using (MultipartFormDataContent multipartContent = new MultipartFormDataContent()) {
                    // contentNames, contentFileNames and contents are parallel arrays read by the
                    // same index, so the other two must be at least as long as contentNames. A
                    // null file name adds the part without a filename.
                    for (int i = 0; i < contentNames.Length; ++i) {
                        String contentName = contentNames[i];
                        String fileName = contentFileNames[i];
                        HttpContent content = contents[i];
                        if (fileName == null) multipartContent.Add(content, contentName);
                        else multipartContent.Add(content, contentName, fileName);
                    }
                    request.Content = multipartContent;
                    response = SendRequest(httpClient, request, ref sendTime, ref waitTime);
                }
            }
            return response;
        }

        public static HttpResponseMessage PutMultipartHttpContentToServer(HttpClient httpClient, String requestUrl,
            String[] contentNames, String[] contentFileNames, HttpContent[] contents,
            ref TimeSpan sendTime, ref TimeSpan waitTime) {
            HttpResponseMessage response = null;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, requestUrl)) {
                // Same as the POST variant but sent with PUT; the caller's contents are disposed
                // along with the multipart body.
                using (MultipartFormDataContent multipartContent = new MultipartFormDataContent()) {
                    for (int i = 0; i < contentNames.Length; ++i) {
                        String contentName = contentNames[i];
                        String fileName = contentFileNames[i];
                        HttpContent content = contents[i];
                        if (fileName == null) multipartContent.Add(content, contentName);
                        else multipartContent.Add(content, contentName, fileName);
                    }
                    request.Content = multipartContent;
                    response = SendRequest(httpClient, request, ref sendTime, ref waitTime);
                }
            }
            return response;
        }

        /// <summary>
        /// Uses ResponseHeadersRead, so the first wait ends as soon as headers arrive; the body is
        /// then buffered in a second wait with the same limit. With a 30-second Timeout the call
        /// can therefore take up to about 60 seconds in total. A faulted send or read surfaces as
        /// an AggregateException from Wait rather than as a null result.
        /// </summary>
        public static HttpResponseMessage SendRequest(HttpClient httpClient, HttpRequestMessage rm, ref TimeSpan responseTime,
            ref TimeSpan readResponseTime) {
            HttpResponseMessage response = null;
            DateTime timeResponseStart = DateTime.Now;
            System.Threading.Tasks.Task<HttpResponseMessage> t = httpClient.SendAsync(rm,
                    HttpCompletionOption.ResponseHeadersRead);
            bool waitSendSuccess = t.Wait(httpClient.Timeout);
            responseTime = DateTime.Now.Subtract(timeResponseStart);

            if (!waitSendSuccess) {
                readResponseTime = new TimeSpan(0);
                // Headers did not arrive in time, so readResponseTime is zeroed, null is returned
                // and no body read is attempted.
                return null;
            }
            DateTime timeReadResponseStart = DateTime.Now;
            // Buffering the body lets the response outlive the disposed request and keeps body
            // time separate from header time.
            bool waitReadSuccess = t.Result.Content.LoadIntoBufferAsync().Wait(httpClient.Timeout);
            readResponseTime = DateTime.Now.Subtract(timeReadResponseStart);

            if (!waitReadSuccess) {
                // On a read timeout the measured time is replaced with zero and the response is
                // disposed, so the caller receives only null.
                readResponseTime = new TimeSpan(0);
                t.Result.Dispose();
                return null;
            }
            response = t.Result;

            return response;
        }
    }
}
