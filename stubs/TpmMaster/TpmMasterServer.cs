// Stand-in for the TPM master service (the conversion job server, which commands other machines): answers the web server's "S<length>:<text>" socket messages on 127.0.0.1, records the jobs submitted and reports their state; it runs no job.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TpmMaster
{
    /// <summary>
    /// sendLogin answers "Passwrd OK" and sendPW or remoteConnect a client id; putJobSubmission (fields split by ';', from a
    /// logged-on user) the next job id, kept in <see cref="Jobs"/>; putJobUpload a port that stores the job's file in the jobs
    /// folder; getJobDetails the job's fields, its state "Submitted" until <see cref="Finish"/> reports it processed.
    /// </summary>
    public sealed class TpmMasterServer : IDisposable
    {
        public sealed class Job
        {
            public int Id, OptionsId, Priority;
            public string Process, Options, FileName, Status = "Submitted", Details = "";
            public long Submitted, Processed;
        }

        readonly TcpListener listener;
        readonly string jobsDir;
        int nextClient;
        public readonly List<Job> Jobs = new List<Job>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Listens on 127.0.0.1:port (0: any free port); the web server finds it through TPM_PORT_SERVER=port@127.0.0.1.</summary>
        public TpmMasterServer(int port, string jobsDir)
        {
            this.jobsDir = jobsDir;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { try { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Talk(client)) { IsBackground = true }.Start(); } } catch (SocketException) { } catch (ObjectDisposedException) { } }) { IsBackground = true }.Start();
        }

        /// <summary>TpmMaster.exe [port [jobs folder]]: serves until stopped (port 7007, the web server's default; folder TpmJobs).</summary>
        public static void Main(string[] args)
        {
            using (var master = new TpmMasterServer(args.Length > 0 ? int.Parse(args[0]) : 7007, args.Length > 1 ? args[1] : "TpmJobs"))
            {
                Console.WriteLine("TPM master stand-in on 127.0.0.1:{0}", master.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>What a job server reports when the job ends: its status and details, processed now.</summary>
        public void Finish(int id, string status, string details)
        {
            lock (Jobs)
            {
                var job = Jobs.Single(j => j.Id == id);
                job.Status = status;
                job.Details = details;
                job.Processed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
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
                        pending.Append(Encoding.UTF8.GetString(buffer, 0, read));
                        for (string message; (message = NextFrame(pending)) != null;)
                        {
                            string reply = Answer(message, ref user);
                            byte[] bytes = Encoding.UTF8.GetBytes("S" + reply.Length + ":" + reply);
                            stream.Write(bytes, 0, bytes.Length);
                            if (message == "endTalk") return;
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        // One whole "S<length>:<text>" frame off the front of what has arrived, or null while it is incomplete.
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
            lock (Jobs)
            {
                if (message.StartsWith("sendLogin")) { user = message.Substring("sendLogin".Length); return "Passwrd OK"; }
                if (message.StartsWith("remoteConnect")) user = message.Substring("remoteConnect".Length);
                if (message.StartsWith("sendPW") || message.StartsWith("remoteConnect")) return (++nextClient).ToString();
                if (message.StartsWith("sendLogout") || message == "endTalk") return "OK";
                if (message.StartsWith("putJobSubmission"))
                {
                    var f = message.Substring("putJobSubmission".Length).Split(';');
                    if (user == null) return "ERROR not logged on";
                    if (f.Length < 6 || f[0].Trim().Length == 0 || !int.TryParse(f[1], out int optionsId) || !int.TryParse(f[3], out int priority)) return "ERROR bad job submission";
                    var job = new Job { Id = Jobs.Count + 1, Process = f[0], OptionsId = optionsId, Options = f[2], Priority = priority, FileName = f[5], Submitted = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                    Jobs.Add(job);
                    Console.WriteLine("job {0}: {1} {2} {3}", job.Id, job.Process, job.FileName, job.Options);
                    return job.Id.ToString();
                }
                if (message.StartsWith("putJobUpload"))
                {
                    string job = message.Substring("putJobUpload".Length).Split(';')[0];
                    var upload = new TcpListener(IPAddress.Loopback, 0);
                    upload.Start();
                    new Thread(() => Receive(upload, job)) { IsBackground = true }.Start();
                    return ((IPEndPoint)upload.LocalEndpoint).Port.ToString();
                }
                if (message.StartsWith("getJobDetails"))
                {
                    var job = Jobs.FirstOrDefault(j => j.Id.ToString() == message.Substring("getJobDetails".Length));
                    if (job == null) return "ERROR unknown job";
                    return string.Join(";", job.Id, job.Process, job.FileName, job.OptionsId, job.Submitted, job.Priority, job.Status, job.Details, job.Processed, 0);
                }
                return "ERROR not served by the stand-in";
            }
        }

        void Receive(TcpListener upload, string job)
        {
            using (var client = upload.AcceptTcpClient())
            using (var file = File.Create(Path.Combine(Directory.CreateDirectory(Path.Combine(jobsDir, job)).FullName, "upload.zip")))
                client.GetStream().CopyTo(file);
            upload.Stop();
        }

        public void Dispose() { listener.Stop(); }
    }
}
