/*
 * One user's session with the master server, opened per use rather than kept alive by a background
 * thread. Connect opens a socket to the first reachable IPv4 address, logs in and stores the
 * client ID the master returns; AreCredentialsValid then only checks that this ID is non-zero.
 * SendMessageString uses the same "S<length>:<text>" framing as SocketToMaster, with a smaller
 * buffer and a follow-up read for a header that arrives alone. Disconnect sends the logout and
 * end-of-talk messages before shutting the socket, and Dispose only releases the socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DraroTra.Logic.TpmSocket.Models;

namespace DraroTra.Logic.TpmSocket
{
    internal class UserSocketToMaster : IUserConnection
    {
        /// <summary>
        /// Smaller than SocketToMaster's buffer, so long replies take several reads.
        /// </summary>
        private const int BUFFER_SIZE = 1024;

        private readonly ISettings _settings;
        private readonly object _lockObj = new object();

        private string _userName;
        /// <summary>
        /// Set from the login reply; it is 0 when no numeric ID was received.
        /// </summary>
        private int _clientID;

        private IPAddress _masterAddress;
        private Socket _masterClient;

        public UserSocketToMaster(ISettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns false at once if a socket is already held. With no password it sends
        /// "remoteConnect&lt;user&gt;" and accepts a numeric client ID, or a blank but non-null
        /// reply that leaves _clientID at 0 so AreCredentialsValid reports false. With a password
        /// it sends "sendLogin&lt;user&gt;", and on "Passwrd OK" sends
        /// "sendPW&lt;user&gt;&lt;sep&gt;&lt;password&gt;" and expects a numeric ID.
        /// </summary>
        public bool Connect(string userName, string password)
        {
            if (_masterClient == null)
            {
                if (ConnectToMaster())
                {
                    _userName = userName;
                    var reply = SendMessageString((password == null ? "remoteConnect" : "sendLogin") + userName);
                    if (int.TryParse(reply, out _clientID))
                    {
                        return true;
                    }
                    else if (reply == "Passwrd OK")
                    {
                        reply = SendMessageString("sendPW" + userName + _settings.ItemSeparator + password);
                        if (!string.IsNullOrEmpty(reply) && int.TryParse(reply, out _clientID))
                        {
                            return true;
                        }
                    }
                    else if (password == null && reply != null && string.IsNullOrWhiteSpace(reply))
                    {
                        // For single user, no password
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Probes the link with a zero-byte send in non-blocking mode. Success or WSAEWOULDBLOCK
        /// counts as connected, any other socket error as not connected, and finally restores the
        /// original blocking mode.
        /// </summary>
        public bool IsSocketConnected()
        {
            bool part1 = false;
            if (_masterClient != null)
            {
                bool blockingState = _masterClient.Blocking;
                try
                {
                    byte[] tmp = new byte[1];
                    _masterClient.Blocking = false;
                    _masterClient.Send(tmp, 0, 0);
                    part1 = true;
                }
                catch (SocketException e)
                {
                    // 10035 == WSAEWOULDBLOCK
                    if (e.NativeErrorCode.Equals(10035))
                    {
                        part1 = true;
                    }
                    else if (e.ErrorCode == 10063)
                    {  // 10063 == WSAEPSHUTDOWN
                        part1 = false;
                    }
                }
                finally
                {
                    _masterClient.Blocking = blockingState;
                }
            }
            return part1;
        }

        public bool AreCredentialsValid()
        {
            bool result = false;
            if (this._clientID != 0)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sends the logout for the stored user name and the end-of-talk message, then shuts the
        /// socket down. With no socket, both sends return null and the Disconnect call is skipped.
        /// </summary>
        public void Disconnect()
        {
            SendMessageString("sendLogout" + _userName);
            SendMessageString("endTalk");
            _masterClient?.Disconnect(false);
        }

        /// <summary>
        /// Releases the socket without sending the logout messages, so Disconnect has to come first
        /// to log off the master.
        /// </summary>
        public void Dispose()
        {
            _masterClient?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sanitises and frames the message as in SocketToMaster.SendMessageString. Returns the
        /// text after the header, a reply not starting with 'S' in full, or null when there is no
        /// bound socket.
        /// </summary>
        public string SendMessageString(string message)
        {
            // Create entire String load
            message = string.Join("", message.Select(a => ((short)a >= 32 && (short)a < 128) ? a : '_').ToArray());
            if (_masterClient != null && _masterClient.IsBound)
            {
                byte[] b = new byte[BUFFER_SIZE];
                StringBuilder str = new StringBuilder();
                string reply;
                int l, got = 0, colon, size;
                var ms = System.Text.Encoding.UTF8.GetBytes($"S{message.Length}:{message}");
                lock (_lockObj)
                {
                    _masterClient.Send(ms, ms.Length, SocketFlags.None);
                    // Keeps reading until the "S<length>:" header and <length> bytes of text have
                    // arrived, however many Receive calls that takes, or the master closes the
                    // connection.
                    do
                    {
                        // Reading goes on only while the reply starts with 'S'; any other reply
                        // stops after the first read. Example: if the first read returns just
                        // "S10:", 0 bytes follow the colon, fewer than 10, so the loop reads
                        // again.
                        l = _masterClient.Receive(b, BUFFER_SIZE, SocketFlags.None);
                        str.Append(System.Text.Encoding.UTF8.GetString(b, 0, l));
                        got += l;
                        colon = str.ToString().IndexOf(':');
                    } while (l > 0 && str[0] == 'S' && (colon < 0 || int.TryParse(str.ToString(1, colon - 1), out size) && got - colon - 1 < size));

                    reply = str.ToString();
                    if (!string.IsNullOrWhiteSpace(reply) && reply.StartsWith("S"))
                    {
                        var pos = reply.IndexOf(':');
                        if (pos > 0)
                        {
                            if (int.TryParse(reply.Substring(1, pos - 1), out var len))
                            {
                                reply = reply.Substring(pos + 1);
                                // When the header came with no text but announced more than one
                                // character, the text is read in a second pass that stops at the
                                // first Receive returning fewer than BUFFER_SIZE bytes.
                                if (reply.Length == 0 && len > 1)
                                {
                                    str.Clear();
                                    do
                                    {
                                        l = _masterClient.Receive(b, BUFFER_SIZE, SocketFlags.None);
                                        str.Append(System.Text.Encoding.UTF8.GetString(b, 0, l));
                                    } while (l == BUFFER_SIZE);
                                    reply = str.ToString().TrimEnd('\x0');
                                }
                            }
                        }
                    }
                }
                // Trailing NUL characters are trimmed from any non-empty reply, including one that
                // did not start with 'S'.
                if (reply?.Length > 0)
                {
                    reply = reply.TrimEnd('\x0');
                }
                return reply;
            }
            return null;
        }

        /// <summary>
        /// Resolves the configured Host, or this machine's name when Host is null, and tries each
        /// IPv4 address on the settings port, keeping the first that connects together with its
        /// address. DNS errors are not caught here and reach the caller of Connect. Returns true
        /// only when a bound socket remains.
        /// </summary>
        private bool ConnectToMaster()
        {
            var hostEntry = Dns.GetHostEntry(_settings.Host ?? Dns.GetHostName());
            if (hostEntry == null)
                return false;

            IPAddress[] _addrList = hostEntry.AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();

            foreach (IPAddress _hostIP in _addrList)
            {
                try
                {
                    if (_masterClient == null)
                    {
                        _masterClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    }
                    // A failed connect throws SocketException, which clears the socket so the next
                    // address starts with a fresh one.
                    _masterClient.Connect(new IPEndPoint(_hostIP, _settings.Port));
                    if (_masterClient.Connected)
                    {
                        this._masterAddress = _hostIP;
                        break;
                    }
                    _masterClient = null;
                }
                catch (SocketException)
                {
                    _masterClient = null;
                }
            }

            if (_masterClient != null && _masterClient.IsBound)
            {
                return true;
            }
            return false;
        }
    }
}
