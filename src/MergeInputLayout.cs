/*
 * Builds the folder and file paths the merge tool uses, all under external/jitdump-dotnet inside
 * the input directory.
 */
namespace Jitdump.Dotnet;

internal sealed record MergeInputPair(int Pid, string JitdumpPath, string EventPipePath);

internal sealed record MergeInputJitdump(int Pid, string JitdumpPath);

internal static class MergeInputLayout
{
    public static string OriginalJitdumpDirectory(string inputDirectory) =>
        Path.Combine(ToolDirectory(inputDirectory), "jitdumps-original");

    public static string EventPipeDirectory(string inputDirectory) =>
        Path.Combine(ToolDirectory(inputDirectory), "eventpipe");

    /// <summary>
    /// Only the file name of jitdumpPath is kept, so inputs in different folders with the same name
    /// map to one output path.
    /// </summary>
    public static string EnrichedJitdumpPath(string inputDirectory, string jitdumpPath) =>
        Path.Combine(ToolDirectory(inputDirectory), "jitdumps-enriched", Path.GetFileName(jitdumpPath));

    private static string ToolDirectory(string inputDirectory) =>
        Path.Combine(inputDirectory, "external", "jitdump-dotnet");
}
