// Stand-in for the TPM master service: answers the web server's socket messages ("S<length>:<text>") on 127.0.0.1, logs users on and records submitted jobs; it runs no conversion.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TpmMaster
{
    public sealed class TpmMasterStandIn : IDisposable
    {
        /// <summary>A job as putJobSubmission sends it: process; options id; options; priority; release time; file.</summary>
        public sealed class Job { public int Id; public string Process, Options, FileName, UserName; }

        readonly TcpListener listener;
        int nextClient, nextJob;
        public readonly ConcurrentQueue<Job> Jobs = new ConcurrentQueue<Job>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Listens on 127.0.0.1 (port 0: any free port); the web server finds it through TPM_PORT_SERVER=port@127.0.0.1.</summary>
        public TpmMasterStandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Stop(); }

        void Accept()
        {
            try { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Talk(client)) { IsBackground = true }.Start(); } }
            catch (SocketException) { } catch (ObjectDisposedException) { }
        }

        void Talk(TcpClient client)
        {
            string user = null;
            using (client)
            using (var stream = client.GetStream())
            {
                var pending = new StringBuilder();
                var buffer = new byte[8192];
                int read;
                try
                {
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        pending.Append(Encoding.ASCII.GetString(buffer, 0, read));
                        string message;
                        while ((message = NextFrame(pending)) != null)
                        {
                            string reply = Answer(message, ref user);
                            byte[] bytes = Encoding.ASCII.GetBytes($"S{reply.Length}:{reply}");
                            stream.Write(bytes, 0, bytes.Length);
                            if (message == "endTalk") return;
                        }
                    }
                }
                catch (System.IO.IOException) { }
            }
        }

        static string NextFrame(StringBuilder pending)
        {
            string s = pending.ToString();
            int colon = s.IndexOf(':');
            if (!s.StartsWith("S") || colon < 0 || !int.TryParse(s.Substring(1, colon - 1), out int length) || s.Length < colon + 1 + length) return null;
            pending.Remove(0, colon + 1 + length);
            return s.Substring(colon + 1, length);
        }

        string Answer(string message, ref string user)
        {
            foreach (var logon in new[] { "sendLogin", "remoteConnect" })
                if (message.StartsWith(logon)) { user = message.Substring(logon.Length); return Interlocked.Increment(ref nextClient).ToString(); }
            if (message.StartsWith("sendPW")) return Interlocked.Increment(ref nextClient).ToString();
            if (message.StartsWith("sendLogout") || message == "endTalk") return "OK";
            if (message.StartsWith("putJobSubmission") && user != null)
            {
                string[] f = message.Substring("putJobSubmission".Length).Split(';');
                if (f.Length < 6) return "ERROR bad job submission";
                var job = new Job { Id = Interlocked.Increment(ref nextJob), Process = f[0], Options = f[2], FileName = f[5], UserName = user };
                Jobs.Enqueue(job);
                Console.WriteLine($"job {job.Id}: {job.Process} {job.FileName} {job.Options}");
                return job.Id.ToString();
            }
            return "ERROR not served by the stand-in";
        }

        /// <summary>TpmMaster.exe [port]: serves until stopped (port 7007, the web server's default).</summary>
        public static void Main(string[] args)
        {
            using (var master = new TpmMasterStandIn(args.Length > 0 ? int.Parse(args[0]) : 7007))
            {
                Console.WriteLine($"TPM master stand-in on 127.0.0.1:{master.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
