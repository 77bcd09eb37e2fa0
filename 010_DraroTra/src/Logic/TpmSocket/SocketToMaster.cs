/*
 * Keeps one long-lived TCP connection to the master server and runs request/reply messages over
 * it, and opens separate short-lived sockets for file transfers. The constructor starts a
 * background thread that resolves the host and connects to the first reachable IPv4 address. That
 * thread checks again every five seconds and replaces the shared socket when it is missing or
 * disconnected. SendMessageString frames each message as "S<length>:<text>" and holds a lock
 * across the send and its reply. The transfer methods connect to the address the background thread
 * last reached, while SubmitJob uses its own UserSocketToMaster login session.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DraroTra.Logic.TpmSocket.Models;

namespace DraroTra.Logic.TpmSocket
{
    public class SocketToMaster : ISocketToMaster
    {
        /// <summary>
        /// Chunk size for message replies and streamed uploads and downloads.
        /// </summary>
        private const int BUFFER_SIZE = 8192;
        private const int MASTER_CONNECT_WAIT = 5000;    // wait 5 seconds before making another attempt at connecting to master if connection fails

        private readonly ISettings _settings;
        private readonly Thread _connectThread;
        /// <summary>
        /// Set by Dispose to stop the connect loop; the loop also waits on it as a sleep that
        /// shutdown can interrupt.
        /// </summary>
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Keeps one send-and-receive exchange on the shared socket from interleaving with another.
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// Written by the connect thread and read by the transfer methods. While it is still null,
        /// building the IPEndPoint throws, and those methods return false from their catch.
        /// </summary>
        private IPAddress _masterAddress;
        /// <summary>
        /// Replaced by the connect thread and cleared by SendMessageString when the master closes
        /// the link, so readers copy it to a local first.
        /// </summary>
        private Socket _masterClient;

        /// <summary>
        /// Reads the socket's Connected flag, which reflects the last operation on the socket
        /// rather than a fresh probe of the link.
        /// </summary>
        public bool IsConnected => _masterClient != null && _masterClient.Connected;

        /// <summary>
        /// The connect thread starts at once, so IsConnected can still be false right after
        /// construction.
        /// </summary>
        public SocketToMaster(ISettings settings)
        {
            _settings = settings;
            _connectThread = new Thread(ConnectToMaster);
            _connectThread.Start();
        }

        #region Dispose 
        /// <summary>
        /// Signals the connect loop and joins it before closing the socket, so the thread cannot
        /// install a new socket after the close.
        /// </summary>
        public void Dispose()
        {
            if (_connectThread != null && _connectThread.IsAlive)
            {
                _shutdownEvent.Set();
                _connectThread.Join();
            }

            _shutdownEvent.Dispose();
            if (_masterClient != null)
            {
                _masterClient.Close();
                _masterClient.Dispose();
            }
            GC.SuppressFinalize(this);
        }
        #endregion Dispose

        #region Master Connection Implementation
        /// <summary>
        /// Every character outside the range 32 to 127 is replaced by '_' before framing, so the
        /// length prefix counts characters and equals the UTF-8 byte count. For example, "héllo"
        /// becomes "h_llo" and is sent as "S5:h_llo".
        /// </summary>
        public string SendMessageString(string message)
        {
            // Create entire String load
            message = string.Join("", message.Select(a => ((short)a >= 32 && (short)a < 128) ? a : '_').ToArray());
            var client = _masterClient;
            // Returns null without sending anything when no socket is set or the socket is not
            // bound.
            if (client?.IsBound == true)
            {
                int l, len, colon;
                var b = new byte[BUFFER_SIZE];
                var got = new System.IO.MemoryStream();
                string reply;

                // Frame layout: 'S', the character count, ':', then the text.
                var ms = System.Text.Encoding.UTF8.GetBytes($"S{message.Length}:{message}");
                lock (_lockObj)
                {
                    client.Send(ms, ms.Length, SocketFlags.None);
                    // The reply comes in the same frame: reads until its header and <length> bytes
                    // of text have arrived, however many Receive calls that takes, or the master
                    // closes the connection.
                    do
                    {
                        // The loop keeps reading while no colon has arrived, or while the header
                        // parses and fewer than <length> bytes follow the colon; a non-numeric
                        // header stops it after the current read. Example: "S12:hello" has 5 bytes
                        // after the colon, fewer than 12, so another Receive follows.
                        l = client.Receive(b, BUFFER_SIZE, SocketFlags.None);
                        got.Write(b, 0, l);
                        reply = System.Text.Encoding.UTF8.GetString(got.ToArray());
                        colon = reply.IndexOf(':');
                    } while (l > 0 && (colon < 0 || int.TryParse(reply.Substring(1, colon - 1), out len) && got.Length - colon - 1 < len));
                    // A zero-byte read means the master closed the connection. The shared socket
                    // is cleared only if it is still this one, so the connect thread opens a new
                    // one on its next pass.
                    if (l == 0)
                    {
                        Interlocked.CompareExchange(ref _masterClient, null, client);
                        client.Close();
                    }
                }
                // Trailing NUL characters are dropped, then everything after the first colon is
                // returned, so "S2:42" yields "42". A reply with no colon is returned whole, and a
                // blank reply gives null.
                reply = reply.TrimEnd('\x0');
                if (!string.IsNullOrWhiteSpace(reply))
                    return reply.Substring(reply.IndexOf(':') + 1);
            }
            return null;
        }

        /// <summary>
        /// Logs in a separate UserSocketToMaster session as the submitting user with no password,
        /// which takes the remoteConnect path, and sends the submission. It returns the job number
        /// from the reply, -1 on a reply starting with ERROR, and 0 when the reply is not a number.
        /// A failed login throws ArgumentException instead.
        /// </summary>
        public int SubmitJob(JobSubmission jobSubmission)
        {
            var result = -1;

            using (var master = new UserSocketToMaster(_settings))
            {
                if (!master.Connect(jobSubmission.UserName, null))
                {
                    throw new ArgumentException("Failed to log on with user: " + jobSubmission.UserName);
                }

                // With ';' as the separator the message reads "putJobSubmission" followed directly
                // by "Proc;3;opts;5;<release time>;file.dat; ". No separator comes before the
                // first field, and the last field is a single space.
                var mcomm = "putJobSubmission" + string.Join(_settings.ItemSeparators, new [] 
                {
                    jobSubmission.ProcessName,
                    jobSubmission.OptionsID.ToString(),
                    jobSubmission.OptionsString,
                    jobSubmission.Priority.ToString(),
                    jobSubmission.ReleaseTime.ToString(),
                    jobSubmission.FileName,
                    " "
                });
                var line = master.SendMessageString(mcomm);
                if (line.StartsWith("ERROR"))
                {
                    result = -1;
                }
                else
                {
                    int.TryParse(line, out result);
                }
                // Logs out and ends the talk before the using block disposes the session.
                master.Disconnect();
            }
            return result;
        }

        /// <summary>
        /// Announces the upload with the job number and the file size in whole kilobytes, using
        /// integer division, so a 1500-byte file reports 1. It then sends the file raw on the port
        /// number the master replies with.
        /// </summary>
        public bool UploadJobFile(int jobNum, string fileName)
        {
            var fi = new System.IO.FileInfo(fileName);
            int fileSize = (int)(fi.Length / 1024);  // fileSize is the number of Ko

            string reply = SendMessageString("putJobUpload" + jobNum.ToString() + _settings.ItemSeparator.ToString() + fileSize.ToString());

            int uploadPort = -1;
            int.TryParse(reply, out uploadPort);

            if (uploadPort == -1)
            {
                return false;
            }

            try
            {
                using (var S_out = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // Makes up to ten connect attempts with a one-second pause between them. Any
                    // exception, including a refused connection, leaves through the empty catch
                    // and returns false.
                    for (int i = 0; !S_out.Connected && i < 10; i++)
                    {
                        S_out.Connect(new IPEndPoint(_masterAddress, uploadPort));
                        if (!S_out.Connected)
                            Thread.Sleep(1000);
                    }
                    if (S_out.Connected)
                    {
                        // SendFile streams the file as-is, and Shutdown then signals the master
                        // that the data has ended.
                        S_out.SendFile(fileName);
                        S_out.Shutdown(SocketShutdown.Both);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Uses the same connect loop as UploadJobFile but sends no announcement first. It copies
        /// the stream in BUFFER_SIZE chunks until Read returns 0, on a port the caller supplies.
        /// </summary>
        public bool UploadStreamToPort(int uploadPort, System.IO.Stream data)
        {
            try
            {
                using (var S_out = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    for (int i = 0; !S_out.Connected && i < 10; i++)
                    {
                        S_out.Connect(new IPEndPoint(_masterAddress, uploadPort));
                        if (!S_out.Connected)
                            Thread.Sleep(1000);
                    }
                    if (S_out.Connected)
                    {
                        var buffer = new byte[BUFFER_SIZE];
                        int l;
                        while ((l = data.Read(buffer, 0, BUFFER_SIZE)) > 0)
                        {
                            S_out.Send(buffer, l, SocketFlags.None);
                        }
                        S_out.Shutdown(SocketShutdown.Both);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads until at least size bytes have arrived. If the peer closes early, it returns false.
        /// </summary>
        public bool DownloadFileFromPort(int uploadPort, int size, string fileName)
        {
            try
            {
                using (Socket S_in = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    for (int i = 0; !S_in.Connected && i < 10; i++)
                    {
                        S_in.Connect(new IPEndPoint(_masterAddress, uploadPort));
                        if (!S_in.Connected)
                            Thread.Sleep(1000);
                    }
                    if (S_in.Connected)
                    {
                        var buffer = new byte[BUFFER_SIZE];
                        int l;
                        var bytesSoFar = 0;
                        // Creates the target directory if it is missing; FileMode.Create
                        // overwrites any existing file of that name.
                        var outDir = System.IO.Path.GetDirectoryName(fileName);

                        if (!System.IO.Directory.Exists(outDir))
                            System.IO.Directory.CreateDirectory(outDir);

                        using (var outFS = new System.IO.FileStream(fileName, System.IO.FileMode.Create))
                        {
                            while (bytesSoFar < size)
                            {
                                l = S_in.Receive(buffer, BUFFER_SIZE, SocketFlags.None);
                                if (l == 0)
                                    return false;
                                outFS.Write(buffer, 0, l);
                                bytesSoFar += l;
                            }                            
                        }

                        // Shutdown socket and release resources
                        S_in.Shutdown(SocketShutdown.Both);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Background thread loop: until shutdown is signalled, whenever the shared socket is
        /// missing or disconnected, it resolves the configured Host, or this machine's name when
        /// Host is null. It tries each IPv4 address on the settings port, keeps the first that
        /// connects, then sleeps five seconds or until shutdown.
        /// </summary>
        private void ConnectToMaster()
        {
            try
            {
                while (!_shutdownEvent.WaitOne(0))
                {
                    var current = _masterClient;
                    if (current == null || !current.Connected)
                    {
                        IPHostEntry hostEntry;
                        try
                        {
                            hostEntry = Dns.GetHostEntry(_settings.Host ?? Dns.GetHostName());
                        }
                        catch (SocketException)
                        {
                            // A DNS failure waits the retry interval and tries again rather than
                            // ending the thread.
                            _shutdownEvent.WaitOne(MASTER_CONNECT_WAIT);
                            continue;
                        }
                        // A null host entry ends the connect thread.
                        if (hostEntry == null)
                            return;
                        foreach (var ipAddress in hostEntry.AddressList)
                        {
                            if (_shutdownEvent.WaitOne(0))
                                break;

                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                            {
                                try
                                {
                                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                    socket.Connect(new IPEndPoint(ipAddress, _settings.Port));

                                    if (socket.Connected)
                                    {
                                        _masterAddress = ipAddress;
                                        _masterClient = socket;
                                        break;
                                    }

                                    _masterClient = null;
                                }
                                catch
                                {
                                    _masterClient = null;
                                }
                            }
                        }
                    }
                    // Serves both as the interval between checks and as the shutdown signal, since
                    // WaitOne returns early once Dispose sets the event.
                    _shutdownEvent.WaitOne(MASTER_CONNECT_WAIT);
                }
            }
            catch
            {
                // Any other exception ends the connect thread and leaves the shared socket
                // cleared.
                _shutdownEvent.WaitOne(0);
                _masterClient = null;
            }
        }
        #endregion Master Connection Implementation
    }
}
