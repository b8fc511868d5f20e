using Microsoft.Diagnostics.NETCore.Client;

namespace Jitdump.Dotnet;

/// <summary>
/// Outcome of parsing one code-load record: a full record, a stub with no code bytes, or an
/// unusable record.
/// </summary>
internal enum CodeLoadRecordStatus
{
  Parsed,
  DotnetStubWithoutCodeBytes,
  Invalid,
}

/// <summary>
/// Jitdump record ids used when reading and rewriting a jitdump file.
/// </summary>
internal enum JitdumpRecordType : uint
{
  CodeLoad = 0,
  CodeDebugInfo = 2,
}

/// <summary>
/// Abstraction over a runtime's diagnostics channel, so tests can replace the real connection.
/// </summary>
public interface IDiagnosticsClient
{
  IReadOnlyDictionary<string, string> GetProcessEnvironment();

  void SetEnvironmentVariable(string name, string value);

  void EnablePerfMap(PerfMapType type);

  void DisablePerfMap();
}

/// <summary>
/// Creates one client per pid; Injector calls it again for each enable and disable.
/// </summary>
public interface IDiagnosticsClientFactory
{
  IDiagnosticsClient CreateClient(int pid);
}

public interface IEnumerateFiles
{
  IEnumerable<string> EnumerateFiles();
}

public interface IEventPipeCollector
{
  void Start(int pid, string outputDirectory);

  void Stop(int pid);
}

/// <summary>
/// Applies and removes the settings that turn jitdump generation on in one runtime.
/// </summary>
public interface IJitdumpEnablerDisabler
{
  /// <summary>
  /// Sets all environment variables we use to control jitdump generation in the given runtime.
  /// </summary>
  /// <param name="client">The client to use to communicate with the runtime.</param>
  /// <param name="outputPath">The directory where jitdumps will be output to.</param>
  void EnableJitdumps(IDiagnosticsClient client, string outputPath);

  /// <summary>
  /// Removes the environment variables we use to control jitdump generation in the given runtime.
  /// </summary>
  /// <param name="client">The client to use to communicate with the runtime.</param>
  void DisableJitdumps(IDiagnosticsClient client);
}

/// <summary>
/// Outcome of looking up the debug symbols for an assembly.
/// </summary>
internal enum PdbResolutionStatus
{
  Embedded,
  FoundExternal,
  Missing,
  Rejected,
  NotManagedAssembly,
  NoDebugInfo,
}

/// <summary>
/// Why a jitdump native code range could not be mapped to a source line.
/// </summary>
internal enum UnmappedJitdumpNativeRangeReason
{
  MissingExactEventPipeNativeRange,
  AmbiguousExactEventPipeNativeRange,
  MissingEventPipeModulePath,
  MissingPdbSequencePoints,
  MissingEventPipeIlNativeMap,
  MissingPdbLineForEventPipeIlOffsets,
}
