/*
 * Pairs captured jitdump and EventPipe trace files by process ID. Each of two subdirectories of
 * the input directory is scanned for files whose names carry a PID, and PIDs found in both become
 * pairs. PIDs with only a jitdump or only a trace are reported separately, and all three lists are
 * sorted ascending. A missing input directory, or one PID matched by several files of the same
 * kind, throws.
 */
using System.Text.RegularExpressions;

namespace Jitdump.Dotnet;

internal sealed partial class MergeInputDiscovery
{
    public MergeInputDiscoveryResult Discover(string inputDirectory)
    {
        if (!Directory.Exists(inputDirectory))
        {
            throw new DirectoryNotFoundException(
                "Merge input directory does not exist: " + inputDirectory);
        }

        var jitdumpFiles = FindPidFiles(
            MergeInputLayout.OriginalJitdumpDirectory(inputDirectory),
            JitdumpFileNameRegex());
        var eventPipeFiles = FindPidFiles(
            MergeInputLayout.EventPipeDirectory(inputDirectory),
            EventPipeFileNameRegex());

        var pairs = jitdumpFiles.Keys
            .Intersect(eventPipeFiles.Keys)
            .Order()
            .Select(pid => new MergeInputPair(
                pid,
                jitdumpFiles[pid],
                eventPipeFiles[pid]))
            .ToArray();
        var unmatchedJitdumps = jitdumpFiles.Keys
            .Except(eventPipeFiles.Keys)
            .Order()
            .Select(pid => new MergeInputJitdump(pid, jitdumpFiles[pid]))
            .ToArray();
        var unmatchedEventPipePids = eventPipeFiles.Keys
            .Except(jitdumpFiles.Keys)
            .Order()
            .ToArray();

        // The two counts cover every matched file of each kind, paired or not.
        return new MergeInputDiscoveryResult(
            inputDirectory,
            jitdumpFiles.Count,
            eventPipeFiles.Count,
            pairs,
            unmatchedJitdumps,
            unmatchedEventPipePids);
    }

    private static Dictionary<int, string> FindPidFiles(
        string inputDirectory,
        Regex fileNameRegex)
    {
        var files = new Dictionary<int, string>();
        var duplicatePids = new SortedSet<int>();
        // A missing subdirectory yields no files rather than an error, unlike a missing input
        // directory in Discover.
        if (!Directory.Exists(inputDirectory))
        {
            return files;
        }

        foreach (var path in Directory.EnumerateFiles(
                     inputDirectory,
                     "*",
                     new EnumerationOptions { IgnoreInaccessible = true }))
        {
            var match = fileNameRegex.Match(Path.GetFileName(path));
            // TryParse fails on digit runs too large for int, so such files are ignored.
            if (!match.Success ||
                !int.TryParse(match.Groups["pid"].Value, out var pid))
            {
                continue;
            }

            // Different names can parse to one PID, such as jit-7.dump and jit-007.dump; every
            // such PID is gathered so that one exception lists them all.
            if (!files.TryAdd(pid, path))
            {
                duplicatePids.Add(pid);
            }
        }

        if (duplicatePids.Count > 0)
        {
            throw new InvalidOperationException(
                "Found duplicate captured file(s) for PID(s): " +
                string.Join(", ", duplicatePids) + ".");
        }

        return files;
    }

    /// <summary>
    /// Anchored at both ends, so names with any extra prefix or suffix do not match.
    /// </summary>
    [GeneratedRegex(@"^jit-(?<pid>\d+)\.dump$")]
    private static partial Regex JitdumpFileNameRegex();

    [GeneratedRegex(@"^eventpipe-(?<pid>\d+)\.nettrace$")]
    private static partial Regex EventPipeFileNameRegex();
}

internal sealed record MergeInputDiscoveryResult(
    string InputDirectory,
    int JitdumpFileCount,
    int EventPipeFileCount,
    IReadOnlyList<MergeInputPair> Pairs,
    IReadOnlyList<MergeInputJitdump> UnmatchedJitdumps,
    IReadOnlyList<int> UnmatchedEventPipePids);
