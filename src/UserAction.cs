namespace Jitdump.Dotnet;

/// <summary>
/// Common base for every instruction the tool reports to the user about runtime settings.
/// </summary>
public abstract record UserActionBaseType;

public abstract class UserAction
{
  /// <summary>
  /// Reported when DOTNET_JitFramed does not hold "1"; currentValue carries what the process had.
  /// </summary>
  public sealed record MustSetJitFramedCompilationDisabled(string currentValue) : UserActionBaseType
  {
    public string currentValue { get; init;  } = currentValue;
    public string expectedValue => "1";
    public string environmentVariable => "DOTNET_JitFramed";
  }

  /// <summary>
  /// Tells the user which directory DOTNET_PerfMapJitDumpPath should point at.
  /// </summary>
  public sealed record JitdumpOutputDirectory(string outputDirectory) : UserActionBaseType
  {
    public string  outputDirectory { get; init; } = outputDirectory;

    /// <summary>
    /// All jitdumps are written to the output directory given to this tool.
    /// </summary>
    public string environmentVariable => "DOTNET_PerfMapJitDumpPath";
  }
}
