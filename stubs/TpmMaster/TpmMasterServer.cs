// Stand-in for the TPM master server (plain stand-in): takes log-ins and job submissions, runs no job.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TpmMaster
{
    /// <summary>
    /// Speaks the master's framing: a request "S&lt;length&gt;:&lt;text&gt;" is answered "S&lt;length&gt;:&lt;reply&gt;".
    /// sendLogin answers "Passwrd OK", sendPW and remoteConnect a client id, putJobSubmission (fields split by ';')
    /// the next job id, kept in <see cref="Jobs"/>; putJobUpload opens a port that stores the job's file in the jobs folder.
    /// </summary>
    public sealed class TpmMasterServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string jobsDir;
        int nextJob, nextClient;
        public readonly List<string[]> Jobs = new List<string[]>();

        public TpmMasterServer(int port, string jobsDir)
        {
            this.jobsDir = jobsDir;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { try { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Talk(client)) { IsBackground = true }.Start(); } } catch (SocketException) { } }) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new TpmMasterServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("TPM master stand-in on 127.0.0.1:{0}; Enter stops.", args[0]);
                Console.ReadLine();
            }
        }

        void Talk(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var buffer = new byte[65536];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    string frame = Encoding.UTF8.GetString(buffer, 0, read);
                    string reply = Answer(frame.Substring(frame.IndexOf(':') + 1));
                    byte[] bytes = Encoding.UTF8.GetBytes("S" + reply.Length + ":" + reply);
                    stream.Write(bytes, 0, bytes.Length);
                    if (frame.EndsWith(":endTalk")) return;
                }
            }
        }

        string Answer(string message)
        {
            lock (Jobs)
            {
                if (message.StartsWith("sendLogin")) return "Passwrd OK";
                if (message.StartsWith("sendPW") || message.StartsWith("remoteConnect")) return (++nextClient).ToString();
                if (message.StartsWith("putJobSubmission"))
                {
                    var fields = message.Substring("putJobSubmission".Length).Split(';');
                    if (fields.Length < 6 || fields[0].Trim().Length == 0) return "ERROR missing process";
                    Jobs.Add(fields);
                    return (++nextJob).ToString();
                }
                if (message.StartsWith("putJobUpload"))
                {
                    string job = message.Substring("putJobUpload".Length).Split(';')[0];
                    var upload = new TcpListener(IPAddress.Loopback, 0);
                    upload.Start();
                    new Thread(() => Receive(upload, job)) { IsBackground = true }.Start();
                    return ((IPEndPoint)upload.LocalEndpoint).Port.ToString();
                }
                return "OK";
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
