using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RunCadverterSolidworks.Tests
{
    public class ProgramTests
    {
        // The program as started by hand (its own App.config, relative folders under the start folder); a request
        // dropped into WatchDir after start reaches the manager through the program's watcher, inotify or Mono's managed one.
        [Theory]
        [InlineData(null)]
        [InlineData("1")]
        public void RunsRequestDroppedInAfterStart(string managedWatcher)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string screen = Path.Combine(dir, "screen.txt"), request = Path.Combine(dir, "run", "005", "watch", "a.txt");
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RunCadverterSolidworks.exe"))
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            if (managedWatcher != null) info.EnvironmentVariables["MONO_MANAGED_WATCHER"] = managedWatcher;
            using (var program = Process.Start(info))
                try
                {
                    while (!program.StandardOutput.ReadLine().StartsWith("Watching")) { }
                    Thread.Sleep(1000); // the program prints "Watching" just before it turns its watcher on
                    File.WriteAllText(request, $"<Process><Filepath>{CadverterProcessManagerTests.Stub()}</Filepath><ArgumentString>-pdf</ArgumentString>"
                        + $"<WorkingDir>{dir}</WorkingDir><ScreenFilepath>{screen}</ScreenFilepath></Process>");
                    for (int i = 0; i < 100 && File.Exists(request); i++) Thread.Sleep(200);
                    Assert.False(File.Exists(request));
                    Assert.Contains("arguments: -pdf", File.ReadAllText(screen));
                }
                finally { program.Kill(); }
        }
    }
}
