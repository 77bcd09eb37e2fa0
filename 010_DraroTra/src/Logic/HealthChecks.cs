using System;

namespace DraroTra.Logic
{
    /// <summary>
    /// The TPM health checks that HealthAnalyser can run, as combinable flags.
    /// </summary>
    [Flags]
    public enum HealthChecks
    {
        TpmMasterExist = 1,
        TpmJobExist = 2,
        TpmMasterRunning = 4,
        TpmJobRunning = 8,
        SocketToTpm = 16,
        LoginToTpm = 32,
        ProcScriptInTpm = 64,
        ProcScriptInTpmUpToDate = 128,
        ProcDefinedInTpm = 256,
        ProcInTpmUserSet = 512,
        TpmJobOnline = 1024
    }
}
