using System;
using System.IO;
using System.Net;
using System.Security;
using System.Runtime.InteropServices;
using System.Text;

namespace TDPManager.Experience
{
    /// <summary>
    /// Singleton implementation of the experience server model, meaning there
    /// is no way to make or have more than one of these.
    /// </summary>
    class ExperienceServerModel
    {
        #region Constructor

        private const string ExperienceEnvVar = "TDP_EXPERIENCE_URL";   //< Environment variable name.

        /// <summary>
        /// Created eagerly when the type is first used, so the environment variable is read once
        /// per process.
        /// </summary>
        private static ExperienceServerModel _instance = new ExperienceServerModel();   //< This is a singleton.
        private readonly CookieContainer _cookieJar = new CookieContainer();            //< For preserving cookies.
        private readonly string _webURL;                                                //< Web URL for connections.

        /// <summary>
        /// Sets the web URL from the environment if possible.
        /// </summary>
        private ExperienceServerModel()
        {
            _webURL = Environment.GetEnvironmentVariable(ExperienceEnvVar);
        }

        #endregion // Constructor

        #region Properties

        /// <summary>
        /// Getter to get the current singleton instance.
        /// </summary>
        public static ExperienceServerModel Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Prop that states if the mode is enabled for web.
        /// </summary>
        public bool IsEnabled
        {
            // Only checks that the URL variable is set; the URL itself is not validated until a
            // request is made.
            get { return !string.IsNullOrEmpty(_webURL); }
        }

        /// <summary>
        /// True if we are currently signed in. Determined by state of cookies.
        /// </summary>
        public bool IsSignedIn
        {
            // Any cookie counts as signed in; expiry is not checked here.
            get { return _cookieJar.Count > 0; }
        }

        #endregion // Properties

        #region Commands

        /// <summary>
        /// Calls back to the service with a sign-in and waits for a status with 
        /// a session cookie.
        /// </summary>
        /// <param name="name">User name to submit for sign in.</param>
        /// <param name="password">SecureString password.</param>
        /// <param name="reply">Reference as string. Receives status.</param>
        /// <returns>True if sign in was accepted by service or not.</returns>
        public bool SignIn(string name, SecureString password, out string reply)
        {
            IntPtr valuePtr = IntPtr.Zero;
            HttpWebRequest loginRequest = null;
            reply = null;

            try
            {
                // The password is copied to unmanaged memory so it can be zeroed in the finally
                // block.
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(password);
                loginRequest = WebRequest.Create(_webURL + "/SignIn") as HttpWebRequest;
                loginRequest.CookieContainer = _cookieJar;
                loginRequest.Method = "POST";
                loginRequest.Proxy = null;
                loginRequest.KeepAlive = false;
                loginRequest.ContentType = "application/x-www-form-urlencoded";

                StringBuilder inputBuilder = new StringBuilder();
                inputBuilder.AppendFormat("Email={0}&", System.Net.WebUtility.UrlEncode(name));
                // PtrToStringUni still creates a managed string copy of the password, which cannot
                // be wiped.
                inputBuilder.AppendFormat("Password={0}", System.Net.WebUtility.UrlEncode(Marshal.PtrToStringUni(valuePtr)));
                // Form encoding reduces the body to ASCII characters, so ASCII encoding loses
                // nothing.
                byte[] writeBytes = System.Text.Encoding.ASCII.GetBytes(inputBuilder.ToString());

                loginRequest.ContentLength = writeBytes.Length;
                using (Stream outStream = loginRequest.GetRequestStream())
                {
                    outStream.Write(writeBytes, 0, writeBytes.Length);
                }

                using (var loginResponse = loginRequest.GetResponse() as HttpWebResponse)
                {
                    // Cookies are parsed manually only when the container captured none from the
                    // response automatically.
                    if (_cookieJar.Count == 0)
                    {
                        string cookieString = loginResponse.Headers["set-cookie"];

                        if (cookieString != null)
                        {
                            // CookieContainer does not know how to parse response cookie string if it has more than one cookie.
                            // So, we are splitting this string into an array using comma, and move them one by one to the 
                            // cookie container for future use.
                            string[] cookies = cookieString.Split(',');
                            if (cookies.Length > 0)
                            {
                                Uri uri = new Uri(_webURL);
                                foreach (string cookie in cookies)
                                {
                                    try
                                    {
                                        _cookieJar.SetCookies(uri, cookie);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A later successful reply from the body overwrites this
                                        // message.
                                        reply = "Bad cookie: " + ex.Message;
                                    }
                                }
                            }
                        }
                    }
                    if (loginResponse.ContentLength > 0)
                    {
                        using (Stream inStream = loginResponse.GetResponseStream())
                        {
                            using (StreamReader inReader = new StreamReader(inStream))
                            {
                                reply = inReader.ReadToEnd();
                            }
                        }
                    }
                    else
                    {
                        // An empty body is reported as a failure message even though the result
                        // still depends only on whether cookies were set.
                        reply = String.Format("Call failed with {0}. Please try again later.", loginResponse.StatusDescription);
                    }
                }
            }
            finally
            {
                if (valuePtr != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
                // This clears the caller's SecureString, so the same instance cannot be reused for
                // a retry.
                password.Clear();
                if (loginRequest != null)
                {
                    loginRequest.Abort();
                    loginRequest = null;
                }
            }

            // Success is judged only by cookies, not by the HTTP status or the reply text.
            return _cookieJar.Count > 0;
        }

        /// <summary>
        /// Sign out any session.
        /// </summary>
        public void SignOut()
        {
            try
            {
                // With no cookies there is no session, so no request is sent.
                if (_cookieJar.Count == 0)
                    return;

                var logoutRequest = WebRequest.Create(_webURL + "/SignOut") as HttpWebRequest;

                logoutRequest.Accept = "application/xml";
                logoutRequest.Method = "POST";
                logoutRequest.CookieContainer = _cookieJar;
                logoutRequest.Proxy = null;
                logoutRequest.KeepAlive = false;
                logoutRequest.AutomaticDecompression = DecompressionMethods.None;

                using (var logoutResponse = logoutRequest.GetResponse())
                {
                    using (var inStream = logoutResponse.GetResponseStream())
                    {
                        using (var inReader = new StreamReader(inStream))
                        {
                            // The body is read and discarded only to complete the exchange.
                            inReader.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
                // Whatever, just stop trying.
            }
        }

        /// <summary>
        /// Uploads file as backend to the logged in user.
        /// </summary>
        /// <param name="fileName">File to upload.</param>
        /// <param name="result">Output of the server response as JSON string.</param>
        /// <returns>True if OK response returned.</returns>
        public bool Upload(string fileName, out string result)
        {
            bool upStatus = false;

            try
            {
                if (_cookieJar.Count == 0)
                {
                    result = "No authenticated user";
                    return false;
                }

                // The boundary is derived from the current tick count, so each upload uses a
                // different one; it must not appear in the file content.
                string bnd = @"----" + DateTime.Now.Ticks.ToString("x");
                HttpWebRequest createRequest = null;
                createRequest = WebRequest.Create(_webURL + "/models/upload") as HttpWebRequest;
                createRequest.Accept = "application/json, text/javascript, */*";
                createRequest.ContentType = "multipart/form-data; boundary=" + bnd;
                createRequest.Method = "POST";
                createRequest.CookieContainer = _cookieJar;
                createRequest.Proxy = null;
                createRequest.KeepAlive = false;
                createRequest.AutomaticDecompression = DecompressionMethods.None;

                // Each part opens with CRLF, dash dash, boundary; the closing form adds two
                // trailing dashes.
                byte[] beginBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + bnd + "\r\n");
                byte[] endBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + bnd + "--\r\n");

                byte[] buffer = new byte[8192];
                int dataSize = 0;

                using (var inStream = createRequest.GetRequestStream())
                {
                    byte[] writeBytes;
                    // First form field UploadFolder carries the literal value Self.
                    writeBytes = System.Text.Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"UploadFolder\"\r\n\r\nSelf");
                    inStream.Write(beginBytes, 0, beginBytes.Length);
                    inStream.Write(writeBytes, 0, writeBytes.Length);

                    writeBytes = System.Text.Encoding.UTF8.GetBytes(String.Format("Content-Disposition: form-data; name=\"files[]\"; filename=\"{0}\"\r\nContent-Type: application/octet-stream\r\n\r\n", Path.GetFileName(fileName)));
                    inStream.Write(beginBytes, 0, beginBytes.Length);
                    inStream.Write(writeBytes, 0, writeBytes.Length);

                    using (Stream outFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Streams the file in 8 KB chunks so large packages are never fully loaded
                        // in memory.
                        while ((dataSize = outFile.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            inStream.Write(buffer, 0, dataSize);
                        }
                    }

                    inStream.Write(endBytes, 0, endBytes.Length);
                }


                using (var createResponse = createRequest.GetResponse() as HttpWebResponse)
                {
                    // Only 200 counts as success; other 2xx codes return false even though the
                    // body is still read.
                    upStatus = (createResponse.StatusCode == System.Net.HttpStatusCode.OK);

                    using (var inStream = createResponse.GetResponseStream())
                    {
                        using (var inReader = new StreamReader(inStream))
                        {
                            result = inReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-success HTTP codes raise WebException from GetResponse and end up here with
                // upStatus still false.
                result = "Could not upload at this time: " + ex.Message;
            }

            return upStatus;
        }

        #endregion // Commands

    }
}
