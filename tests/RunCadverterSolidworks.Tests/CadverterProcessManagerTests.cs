/*
 * Tests CadverterProcessManager, which reads an XML request file whose Process element holds
 * Filepath, ArgumentString, WorkingDir, ScreenFilepath and EnvironmentVariables, and queues the
 * request. StartWorkingProcessList then runs the queued program, writes its output into the screen
 * file, logs the return code and deletes the request. Each test instance gets its own temporary
 * folder and an in-memory log.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace RunCadverterSolidworks.Tests
{
    public class CadverterProcessManagerTests
    {
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly MemoryStream _log = new MemoryStream();

        /// <summary>
        /// AutoFlush lets the test read the log from the MemoryStream without disposing the writer.
        /// </summary>
        CadverterProcessManager Manager() => new CadverterProcessManager(new StreamWriter(_log) { AutoFlush = true }, _dir, 1);

        string Request(string body)
        {
            string path = Path.Combine(_dir, "request.txt");
            File.WriteAllText(path, "<Process>" + body + "</Process>");
            return path;
        }

        /// <summary>
        /// Walks up the parent folders from the test's base folder until the cad_run script is
        /// found; ProgramTests uses it as well.
        /// </summary>
        internal static string Stub()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); ; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "stubs", "cad_run", "bin", "cad_run.cmd");
                if (File.Exists(p)) return p;
            }
        }

        [Fact]
        public void RunsRequestedScriptIntoScreenFileAndDeletesRequest()
        {
            var cpm = Manager();
            string screen = Path.Combine(_dir, "screen.txt"), message = null;
            string request = Request($"<Filepath>{Stub()}</Filepath><ArgumentString>-part \"a b.sldprt\"</ArgumentString><WorkingDir>{_dir}</WorkingDir>"
                + $"<ScreenFilepath>{screen}</ScreenFilepath><EnvironmentVariables><Variable name=\"CAD_MODE\">batch</Variable></EnvironmentVariables>");

            Assert.True(cpm.ReadTextFileAddCadverterProcessToList(request, ref message), message);
            // The list is worked on a background thread so the test can poll its results, and the
            // thread does not keep the test process alive.
            new Thread(cpm.StartWorkingProcessList) { IsBackground = true }.Start();

            string output = "";
            // Polls for up to 100 rounds of 200 ms. FileShare.ReadWrite lets the test read the
            // screen file while the running process may still be writing to it.
            for (int i = 0; i < 100 && (File.Exists(request) || !output.Contains("done")); i++)
            {
                Thread.Sleep(200);
                using (var fs = new FileStream(screen, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    output = new StreamReader(fs).ReadToEnd();
            }
            Assert.False(File.Exists(request));
            // The quotes in the request's argument string are gone, so "a b.sldprt" arrives split
            // into words.
            Assert.Contains("arguments: -part a b.sldprt", output);
            Assert.Contains("working folder: " + _dir, output);
            Assert.Contains("cad_mode=batch", output.ToLowerInvariant()); // StringDictionary lower-cases names
            Assert.Contains("cad_run stand-in: done", output); // stderr
            Assert.DoesNotContain("\0", output);
            Assert.Contains("with return code 0", System.Text.Encoding.UTF8.GetString(_log.ToArray()));
        }

        [Fact]
        public void WaitsOutABriefLockOnTheRequest()
        {
            string message = null, request = Request("<Filepath>/bin/sh</Filepath>");
            // The request is held open exclusively for 1.5 seconds. The message shows the manager
            // still read it once the lock was released.
            var writer = new FileStream(request, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            new Thread(() => { Thread.Sleep(1500); writer.Dispose(); }).Start();
            Assert.False(Manager().ReadTextFileAddCadverterProcessToList(request, ref message));
            Assert.Contains("'/bin/sh' is not cadrun", message);
        }

        /// <summary>
        /// The rows cover a missing Filepath, a Filepath that is not cadrun, and a Variable with no
        /// name attribute.
        /// </summary>
        [Theory]
        [InlineData("<ArgumentString>x</ArgumentString>", "is null or whitespace")]
        [InlineData("<Filepath>/bin/sh</Filepath>", "'/bin/sh' is not cadrun")]
        [InlineData("<Filepath>/opt/cad/bin/cad_run.cmd</Filepath><EnvironmentVariables><Variable>x</Variable></EnvironmentVariables>", "Failed to parse")]
        public void RefusesBadRequests(string body, string expected)
        {
            string message = null;
            Assert.False(Manager().ReadTextFileAddCadverterProcessToList(Request(body), ref message));
            Assert.Contains(expected, message);
        }
    }
}
