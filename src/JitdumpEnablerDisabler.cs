/*
 * Turns a process's perf map on in JitDump mode, or off, through its diagnostics client.
 */
using Microsoft.Diagnostics.NETCore.Client;

namespace Jitdump.Dotnet;

class JitdumpEnablerDisabler : IJitdumpEnablerDisabler
{
    public void DisableJitdumps(IDiagnosticsClient client)
    {
        client.DisablePerfMap();
    }

    public void EnableJitdumps(IDiagnosticsClient client, string outputPath)
    {
        client.EnablePerfMap(PerfMapType.JitDump);
    }
}
