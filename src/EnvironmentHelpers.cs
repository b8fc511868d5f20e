using System;
using System.Collections.Generic;
using System.IO;

namespace Jitdump.Dotnet;

public class EnvironmentHelpers
{
    private readonly IDiagnosticsClient _client;
    private IReadOnlyDictionary<string, string> _envDict;
    private Stream? _loggingStream = null;
    private int _pid;

    public EnvironmentHelpers(IDiagnosticsClient client, int pid, Stream? loggingStream)
    {
        _client = client;
        // The environment is captured once here; later checks see this snapshot unless refreshed.
        _envDict = _client.GetProcessEnvironment();
        _loggingStream = loggingStream;
        _pid = pid;
    }

    /// <summary>
    /// Checks that DOTNET_JitFramed is set to 1.
    /// Logs a MustSetJitFramedCompilationDisabled user action if the setting is not as expected.
    /// </summary>
    public void CheckDotnetJitFramed()
    {
        string jitFramed = _envDict.TryGetValue("DOTNET_JitFramed", out var value) ? value : "<not set>";
        // Any value other than exactly "1", including unset, produces the user action.
        if (jitFramed != "1")
            UserActionsWriter.WriteAsJson(_loggingStream, DateTimeOffset.UtcNow, _pid,
                new UserAction.MustSetJitFramedCompilationDisabled(jitFramed));
    }

    /// <summary>
    /// Set DOTNET_PerfMapJitDumpPath to outputPath if outputPath is not null or whitespace and the variable does not already name an existing directory
    /// </summary>
    /// <returns>true when the variable is set to outputPath, false otherwise</returns>
    public bool SetOutputDirectoryIfNotAlreadySet(string outputPath)
    {
        bool set = false;

        _envDict.TryGetValue("DOTNET_PerfMapJitDumpPath", out var outDir);
        // An existing directory already configured is left alone; a blank outputPath never
        // overwrites anything.
        if (!(!string.IsNullOrWhiteSpace(outDir) && Directory.Exists(outDir)) && !string.IsNullOrWhiteSpace(outputPath))
        {
            _client.SetEnvironmentVariable("DOTNET_PerfMapJitDumpPath", outputPath);
            set = true;
        }

        return set;
    }

    /// <summary>
    /// Writes the DOTNET_PerfMapJitDumpPath to the user actions and logging file
    /// </summary>
    public void WriteJitdumpPathToUserActions()
    {
        // Re-read so a path set earlier through this instance is reported rather than the stale
        // snapshot.
        _envDict = _client.GetProcessEnvironment();
        _envDict.TryGetValue("DOTNET_PerfMapJitDumpPath", out var envOutDir);
        // An empty or missing value means the runtime falls back to its temp directory.
        envOutDir = string.IsNullOrEmpty(envOutDir) ? GetTargetDefaultTempPath() : envOutDir;
        UserActionsWriter.WriteAsJson(_loggingStream, DateTimeOffset.UtcNow, _pid, new UserAction.JitdumpOutputDirectory(envOutDir));
    }

    /// <summary>
    /// The pid argument is unused; the client's own target process is changed.
    /// </summary>
    public void UnsetJitdumpOutputDirectory(int pid) =>
        _client.SetEnvironmentVariable("DOTNET_PerfMapJitDumpPath", "");

    public void RestorePerfMapOnlyCollection() =>
        _client.SetEnvironmentVariable("DOTNET_PerfMapEnabled", "3");

    public RuntimeJitdumpConfiguration GetRuntimeJitdumpConfiguration()
    {
        _envDict.TryGetValue("DOTNET_PerfMapEnabled", out var perfMapEnabled);
        return RuntimeJitdumpConfiguration.Parse(perfMapEnabled);
    }

    /// <summary>
    /// Mimics the runtime's logic for telling us where jitdumps will go in the target process.
    /// </summary>
    private string GetTargetDefaultTempPath()
    {
        // TMPDIR in the target takes precedence; otherwise this process's temp path is used as an
        // approximation.
        if (_envDict.TryGetValue("TMPDIR", out string? path) &&
            !string.IsNullOrWhiteSpace(path))
            return path;

        return System.IO.Path.GetTempPath();
    }

}
