using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("RunCadverterSolidworks")]
[assembly: ComVisible(false)]

// The Guid names the single-instance mutex (Program.SetupMutexAroundMain2)
[assembly: Guid("37435f1a-7045-42c1-8009-c6055be0ec5b")]
