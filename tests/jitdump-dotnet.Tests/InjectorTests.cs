/*
 * Drives InjectorPID and InjectorLive against one in-memory fake that acts as diagnostics client
 * factory, EventPipe collector, jitdump enabler and file listing. It checks the exact ordered call
 * log that each attach and detach leaves behind. Environments seeds what each process reports, and
 * a pid with no entry behaves like a process that is not running. Disposing an injector is what
 * detaches it.
 */
using Jitdump.Dotnet.Injector;
using Microsoft.Diagnostics.NETCore.Client;
using Xunit;

namespace Jitdump.Dotnet.Tests;

public class InjectorTests
{
    /// <summary>
    /// Every runtime's environment and the calls made to it, in order, as "pid: call".
    /// </summary>
    private sealed class FakeRuntimes : IDiagnosticsClientFactory, IEventPipeCollector, IJitdumpEnablerDisabler, IEnumerateFiles
    {
        public Dictionary<int, Dictionary<string, string>> Environments { get; } = new();

        public List<string> Calls { get; } = new();

        public List<string> Files { get; } = new();

        /// <summary>
        /// When set, EnableJitdumps throws before any enable call is logged, so the rollback path
        /// can be checked.
        /// </summary>
        public bool FailEnable { get; set; }

        public IDiagnosticsClient CreateClient(int pid) => new Client(this, pid);

        public void Start(int pid, string outputDirectory) => Calls.Add($"{pid}: start {outputDirectory}");

        public void Stop(int pid) => Calls.Add($"{pid}: stop");

        public void EnableJitdumps(IDiagnosticsClient client, string outputPath)
        {
            if (FailEnable)
            {
                throw new ServerNotAvailableException("enable failed");
            }

            client.EnablePerfMap(PerfMapType.JitDump);
        }

        public void DisableJitdumps(IDiagnosticsClient client) => client.DisablePerfMap();

        public IEnumerable<string> EnumerateFiles() => Files;

        private sealed class Client(FakeRuntimes runtimes, int pid) : IDiagnosticsClient
        {
            /// <summary>
            /// Returns a copy, so a snapshot taken by the injector does not change when
            /// SetEnvironmentVariable later edits the stored dictionary. An unknown pid throws
            /// ServerNotAvailableException.
            /// </summary>
            public IReadOnlyDictionary<string, string> GetProcessEnvironment() =>
                runtimes.Environments.TryGetValue(pid, out var environment)
                    ? new Dictionary<string, string>(environment)
                    : throw new ServerNotAvailableException($"Process {pid} is not running.");

            public void SetEnvironmentVariable(string name, string value)
            {
                runtimes.Environments[pid][name] = value;
                runtimes.Calls.Add($"{pid}: set {name}={value}");
            }

            public void EnablePerfMap(PerfMapType type) => runtimes.Calls.Add($"{pid}: enable {type}");

            public void DisablePerfMap() => runtimes.Calls.Add($"{pid}: disable");
        }
    }

    [Fact]
    public void DetachUndoesExactlyWhatAttachChanged()
    {
        var runtimes = new FakeRuntimes();
        // DOTNET_PerfMapEnabled is absent. So attach sets the jitdump path to the output folder,
        // and detach clears it again by setting it to empty.
        runtimes.Environments[7] = new() { ["DOTNET_JitFramed"] = "1" };

        using (new InjectorPID("/out", runtimes, runtimes, Stream.Null, 7, runtimes))
        {
            Assert.Equal(["7: start /out", "7: set DOTNET_PerfMapJitDumpPath=/out", "7: enable JitDump"], runtimes.Calls);
            runtimes.Calls.Clear();
        }

        Assert.Equal(["7: stop", "7: set DOTNET_PerfMapJitDumpPath=", "7: disable"], runtimes.Calls);
    }

    [Fact]
    public void ExistingJitdumpDirectoryIsKeptAndPerfMapModeRestored()
    {
        var runtimes = new FakeRuntimes();
        var existing = Path.GetTempPath();
        // The existing path is a real folder, so it is kept rather than overwritten. Only the
        // PerfMapEnabled value of 3 is put back after disable.
        runtimes.Environments[7] = new() { ["DOTNET_PerfMapEnabled"] = "3", ["DOTNET_PerfMapJitDumpPath"] = existing };
        var userActions = new MemoryStream();

        using (new InjectorPID("/out", runtimes, runtimes, userActions, 7, runtimes))
        {
        }

        Assert.Equal(["7: start /out", "7: enable JitDump", "7: stop", "7: disable", "7: set DOTNET_PerfMapEnabled=3"], runtimes.Calls);
        // Each user action is one line. The first reports a current value that is not set, and the
        // second names the kept folder as the output directory.
        var lines = System.Text.Encoding.UTF8.GetString(userActions.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains("\"currentValue\":\"<not set>\"", lines[0]);
        Assert.Contains($"\"outputDirectory\":\"{existing}\"", lines[1]);
    }

    [Fact]
    public void RuntimeAlreadyWritingJitdumpsIsOnlyTurnedOffOnDetach()
    {
        var runtimes = new FakeRuntimes();
        // The surrounding spaces are ignored and the value is taken as 2. So neither the path nor
        // the perf map is touched on attach, and detach only stops collection and disables.
        runtimes.Environments[7] = new() { ["DOTNET_PerfMapEnabled"] = " 2 " };

        using (new InjectorPID("/out", runtimes, runtimes, Stream.Null, 7, runtimes))
        {
        }

        Assert.Equal(["7: start /out", "7: stop", "7: disable"], runtimes.Calls);
    }

    [Fact]
    public void FailedAttachRollsBackAndRethrows()
    {
        var runtimes = new FakeRuntimes { FailEnable = true };
        // The configured path does not exist, so attach replaces it with /out. When enable then
        // throws, the constructor undoes the steps in detach order, restores mode 3 and lets the
        // exception escape.
        runtimes.Environments[7] = new() { ["DOTNET_PerfMapEnabled"] = "3", ["DOTNET_PerfMapJitDumpPath"] = "/missing-dir" };

        Assert.Throws<ServerNotAvailableException>(() => new InjectorPID("/out", runtimes, runtimes, Stream.Null, 7, runtimes));

        Assert.Equal(
            ["7: start /out", "7: set DOTNET_PerfMapJitDumpPath=/out", "7: stop", "7: set DOTNET_PerfMapJitDumpPath=", "7: disable", "7: set DOTNET_PerfMapEnabled=3"],
            runtimes.Calls);
    }

    [Fact]
    public void LiveModeConfiguresOnlyNewRuntimesAndDetachesThoseThatAttached()
    {
        var runtimes = new FakeRuntimes();
        runtimes.Environments[1] = new();
        runtimes.Environments[3] = new();
        // Files named dotnet-diagnostic-{pid}-...-socket mark runtimes, and other files are
        // ignored. Pid 1 is already listed at construction and, without attach-all, is left alone.
        runtimes.Files.AddRange(["/tmp/dotnet-diagnostic-1-1-socket", "/tmp/other-file"]);

        var live = new InjectorLive("/out", runtimes, runtimes, runtimes, Stream.Null, false, runtimes);
        Assert.Empty(runtimes.Calls);

        // Pid 2 has no environment, so reading it fails and nothing is logged for it, not even a
        // start. Pid 3 is attached. The second poll adds no calls, so a runtime already seen is
        // not configured twice.
        runtimes.Files.AddRange(["/tmp/dotnet-diagnostic-2-1-socket", "/tmp/dotnet-diagnostic-3-1-socket"]);
        live.PollRuntimes();
        live.PollRuntimes();
        Assert.Equal(["3: start /out", "3: set DOTNET_PerfMapJitDumpPath=/out", "3: enable JitDump"], runtimes.Calls);

        runtimes.Calls.Clear();
        ((IDisposable)live).Dispose();
        Assert.Equal(["3: stop", "3: set DOTNET_PerfMapJitDumpPath=", "3: disable"], runtimes.Calls);
    }

    [Fact]
    public void LiveModeWithAttachAllConfiguresRuntimesAlreadyRunning()
    {
        var runtimes = new FakeRuntimes();
        runtimes.Environments[1] = new();
        runtimes.Files.Add("/tmp/dotnet-diagnostic-1-1-socket");

        // With attach-all true, the runtime listed at construction is configured right away,
        // without a poll.
        using var live = new InjectorLive("/out", runtimes, runtimes, runtimes, Stream.Null, true, runtimes);

        Assert.Contains("1: enable JitDump", runtimes.Calls);
    }
}
