/*
 * Runs the merge for one input directory. It pairs jitdump files with EventPipe traces by PID,
 * parses each pair's trace, collects the distinct loaded module paths from every parsed trace and
 * scans them once for PDBs. It then builds a source mapping model per pair and writes an enriched
 * jitdump copy. When a trace did not parse, no native range mapped, per-PID I/O failed, or a
 * jitdump had no trace, it instead writes the original jitdump with malformed .NET stub records
 * dropped. The shared PDB scan summary must exist before the per-pair loop, and a run succeeds
 * only if at least one output file was written.
 */
namespace Jitdump.Dotnet;

internal sealed class MergePipeline
{
    private readonly MergeInputDiscovery inputDiscovery;
    private readonly JitdumpFileReader jitdumpFileReader;
    private readonly EventPipeTraceReader eventPipeTraceReader;
    private readonly AssemblyPdbScanner assemblyPdbScanner;
    private readonly SourceMappingModelBuilder sourceMappingModelBuilder;
    private readonly EnrichedJitdumpFileWriter jitdumpFileWriter;

    /// <summary>
    /// The parameterless constructor creates a default instance of every stage. The internal one
    /// lets callers supply each stage themselves.
    /// </summary>
    public MergePipeline()
        : this(
            new MergeInputDiscovery(),
            new JitdumpFileReader(),
            new EventPipeTraceReader(),
            new AssemblyPdbScanner(),
            new SourceMappingModelBuilder(),
            new EnrichedJitdumpFileWriter())
    {
    }

    internal MergePipeline(
        MergeInputDiscovery inputDiscovery,
        JitdumpFileReader jitdumpFileReader,
        EventPipeTraceReader eventPipeTraceReader,
        AssemblyPdbScanner assemblyPdbScanner,
        SourceMappingModelBuilder sourceMappingModelBuilder,
        EnrichedJitdumpFileWriter jitdumpFileWriter)
    {
        this.inputDiscovery = inputDiscovery;
        this.jitdumpFileReader = jitdumpFileReader;
        this.eventPipeTraceReader = eventPipeTraceReader;
        this.assemblyPdbScanner = assemblyPdbScanner;
        this.sourceMappingModelBuilder = sourceMappingModelBuilder;
        this.jitdumpFileWriter = jitdumpFileWriter;
    }

    /// <summary>
    /// Static entry point that runs a pipeline built with the default stages.
    /// </summary>
    public static bool Run(string inputDirectory) =>
        new MergePipeline().RunCore(inputDirectory);

    internal bool RunCore(string inputDirectory)
    {
        Console.WriteLine($"Starting .NET jitdump merge input pipeline for {inputDirectory}");

        // A missing directory fails the run before discovery, and nothing is written.
        if (!Directory.Exists(inputDirectory))
        {
            Console.Error.WriteLine($"Merge input directory does not exist: {inputDirectory}");
            return false;
        }

        MergeInputDiscoveryResult discovery;
        Dictionary<int, EventPipeTraceSummary> eventPipeSummaries;
        string[] assemblyCandidates;
        AssemblyPdbScanSummary pdbScanSummary;

        try
        {
            // Only an InvalidOperationException from discovery becomes a failed run; other
            // exception types propagate to the caller.
            discovery = inputDiscovery.Discover(inputDirectory);
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return false;
        }

        Console.WriteLine($"Found jitdump files: {discovery.JitdumpFileCount}");
        Console.WriteLine($"Found EventPipe trace files: {discovery.EventPipeFileCount}");
        Console.WriteLine($"Matched PID count: {discovery.Pairs.Count}");

        // Unmatched jitdumps are only reported here. They still get fallback copies after the pair
        // loop.
        foreach (MergeInputJitdump unmatched in discovery.UnmatchedJitdumps)
        {
            Console.Error.WriteLine($"No matching EventPipe trace found for jitdump PID {unmatched.Pid}");
        }

        foreach (int pid in discovery.UnmatchedEventPipePids)
        {
            Console.Error.WriteLine($"No matching jitdump found for EventPipe PID {pid}");
        }

        // A summary is stored only for pairs whose trace parsed. A missing key in the loop below
        // therefore means parsing failed. If two pairs share a PID, the later one overwrites the
        // earlier one.
        eventPipeSummaries = new Dictionary<int, EventPipeTraceSummary>();
        foreach (MergeInputPair pair in discovery.Pairs)
        {
            try
            {
                EventPipeTraceSummary summary = eventPipeTraceReader.ReadSummary(pair.EventPipePath);
                // Ambiguous modules are reported, but the summary is still kept and used.
                if (summary.AmbiguousModuleCount > 0)
                {
                    Console.Error.WriteLine(
                        $"Skipped {summary.AmbiguousModuleCount} ambiguous EventPipe module identity/identities for PID {pair.Pid}.");
                }

                eventPipeSummaries[pair.Pid] = summary;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException)
            {
                // Only IO, access, format and invalid-operation exceptions are absorbed per PID.
                // That PID then gets a fallback copy later, while other exception types abort the
                // whole run.
                Console.Error.WriteLine(
                    $"Failed to parse EventPipe trace for PID {pair.Pid}: {ex.Message}. Skipping .NET source enrichment for this PID.");
            }
        }

        // Module paths are merged across all PIDs and deduplicated ordinally. For example, two
        // traces both listing one path yield one candidate, while paths differing only in letter
        // case stay separate.
        assemblyCandidates = eventPipeSummaries.Values
            .SelectMany(summary => summary.Modules)
            .Select(module => module.ModuleIlPath)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (assemblyCandidates.Length == 0)
        {
            Console.Error.WriteLine(
                "No loaded .NET module paths were found in EventPipe traces; source attribution cannot resolve PDBs.");
        }

        // The scan runs even when there are no candidates. Its single summary is passed to every
        // PID's model build below.
        pdbScanSummary = assemblyPdbScanner.Scan(assemblyCandidates);
        Console.WriteLine($"Scanned assembly candidates: {pdbScanSummary.AssemblyCandidateCount}");
        Console.WriteLine($"Loaded module path candidates from EventPipe: {assemblyCandidates.Length}");
        Console.WriteLine(
            $"Resolved PDBs: {pdbScanSummary.ExternalPdbFoundCount} external, " +
            $"{pdbScanSummary.EmbeddedPdbCount} embedded, " +
            $"{pdbScanSummary.MissingPdbCount} missing, " +
            $"{pdbScanSummary.RejectedPdbCount} rejected, " +
            $"{pdbScanSummary.NotManagedAssemblyCount} non-managed, " +
            $"{pdbScanSummary.NoDebugInfoCount} no debug info");
        Console.WriteLine(
            $"Read Portable PDB sequence points: {pdbScanSummary.SequencePointCount} sequence point(s), " +
            $"{pdbScanSummary.DocumentCount} document(s)");

        // The first counter includes fallback copies. The second counts only outputs that carry
        // source records, and the final checks use both.
        int enrichedOutputCount = 0;
        int sourceEnrichedOutputCount = 0;
        foreach (MergeInputPair pair in discovery.Pairs)
        {
            Console.WriteLine($"Matched PID {pair.Pid}:");
            Console.WriteLine($"  jitdump: {pair.JitdumpPath}");
            Console.WriteLine($"  eventpipe: {pair.EventPipePath}");
            // Computed before the try so the catch block can write its fallback to the same path.
            string outputPath = GetEnrichedOutputPath(inputDirectory, pair.JitdumpPath);

            try
            {
                // A jitdump warning is only logged, and processing of the pair continues.
                JitdumpCodeLoadReadResult jitdump = jitdumpFileReader.ReadCodeLoadRecords(pair.JitdumpPath);
                Console.WriteLine(
                    $"Parsed jitdump PID {pair.Pid}: {jitdump.RecordCount} record(s), {jitdump.CodeLoadRecordCount} code load record(s)");
                if (jitdump.Warning is not null)
                {
                    Console.Error.WriteLine(
                        $"Jitdump warning for PID {pair.Pid}: {jitdump.Warning}");
                }

                // No summary means the trace failed to parse earlier. The pair gets a fallback
                // copy, which adds 1 to the count only if the write succeeded.
                if (!eventPipeSummaries.TryGetValue(pair.Pid, out EventPipeTraceSummary eventPipeSummary))
                {
                    enrichedOutputCount += TryWriteOriginalJitdumpDroppingMalformedDotnetStubs(
                        pair.JitdumpPath,
                        outputPath,
                        pair.Pid,
                        "EventPipe trace could not be parsed, so no source records were added.")
                        ? 1
                        : 0;
                    continue;
                }

                Console.WriteLine(
                    $"Parsed EventPipe PID {pair.Pid}: {eventPipeSummary.Methods.Count} MethodLoadVerbose event(s), " +
                    $"{eventPipeSummary.IlNativeMaps.Count} MethodILToNativeMap entry/entries, " +
                    $"{eventPipeSummary.Modules.Count} module event(s)");
                // A truncated final block is only a warning; the events decoded before it are
                // still used.
                if (eventPipeSummary.IncompleteFinalBlock)
                {
                    Console.Error.WriteLine(
                        $"EventPipe trace for PID {pair.Pid} ended with an incomplete final block; decoded events were kept.");
                }

                // Combines this PID's jitdump code loads and EventPipe data with the PDB scan
                // shared across all PIDs.
                SourceMappingModel sourceMappingModel = sourceMappingModelBuilder.Build(
                    jitdump,
                    eventPipeSummary,
                    pdbScanSummary);
                SourceMappingSummary sourceMapping = sourceMappingModel.Summary;
                Console.WriteLine(
                    $"Built source mapping model for PID {pair.Pid}: {sourceMapping.JitdumpNativeRangeCount} jitdump native range(s), " +
                    $"{sourceMapping.EventPipeMethodsWithTokens} EventPipe method token(s), " +
                    $"{sourceMapping.EventPipeIlNativeMapEntries} EventPipe IL/native map entry/entries, " +
                    $"{sourceMapping.PdbMethodsWithSequencePoints} PDB method(s), " +
                    $"{sourceMapping.MethodsJoinedByModulePathAndToken} method(s) joined by module path+token, " +
                    $"{sourceMapping.NativeOffsetsMappedToSource} native offset(s) mapped to source, " +
                    $"{sourceMapping.NativeRangesMappedToSource} native range(s) mapped to source using EventPipe IL/native maps");
                LogUnmappedJitdumpRanges(pair.Pid, sourceMappingModel.UnmappedRanges);

                // With zero mapped ranges, the fallback copy is written instead of an enriched
                // copy with no debug info records.
                if (sourceMappingModel.NativeRanges.Count == 0)
                {
                    Console.Error.WriteLine(
                        $"No source mappings were produced for PID {pair.Pid}; writing original jitdump with malformed .NET stub records removed so jitted function names remain available.");
                    enrichedOutputCount += TryWriteOriginalJitdumpDroppingMalformedDotnetStubs(
                        pair.JitdumpPath,
                        outputPath,
                        pair.Pid,
                        "no source mappings were produced, so no source records were added.")
                        ? 1
                        : 0;
                    continue;
                }

                // If this write throws an IO or access exception, the catch below retries at the
                // same outputPath as a fallback copy. In that case only enrichedOutputCount can
                // rise.
                jitdumpFileWriter.WriteEnrichedCopy(pair.JitdumpPath, outputPath, sourceMappingModel);
                enrichedOutputCount++;
                sourceEnrichedOutputCount++;
                Console.WriteLine(
                    $"Wrote enriched jitdump for PID {pair.Pid}: {outputPath} " +
                    $"({sourceMappingModel.NativeRanges.Count} debug info record(s))");
            }
            catch (Exception ex) when (IsPerPidJitdumpException(ex))
            {
                // Only IO and access exceptions are handled per PID here. Any other exception from
                // reading, building or writing propagates out of the run.
                Console.Error.WriteLine(
                    $"Failed to process jitdump for PID {pair.Pid}: {ex.Message}. Writing original jitdump with malformed .NET stub records removed if possible.");
                enrichedOutputCount += TryWriteOriginalJitdumpDroppingMalformedDotnetStubs(
                    pair.JitdumpPath,
                    outputPath,
                    pair.Pid,
                    "source enrichment failed for this PID, so no source records were added.")
                    ? 1
                    : 0;
            }
        }

        // Jitdumps without a matching trace are copied after all pairs, each to the enriched path
        // derived from its own file name.
        foreach (MergeInputJitdump unmatched in discovery.UnmatchedJitdumps)
        {
            enrichedOutputCount += TryWriteOriginalJitdumpDroppingMalformedDotnetStubs(
                unmatched.JitdumpPath,
                GetEnrichedOutputPath(inputDirectory, unmatched.JitdumpPath),
                unmatched.Pid,
                "no matching EventPipe trace was found, so no source records were added.")
                ? 1
                : 0;
        }

        // Without any jitdump input the run fails, whatever the counters hold.
        if (discovery.JitdumpFileCount == 0)
        {
            return false;
        }

        // Reached when every enriched write and fallback copy failed.
        if (enrichedOutputCount == 0)
        {
            Console.Error.WriteLine("No enriched jitdumps were written.");
            return false;
        }

        // Only fallback copies were written, which is still reported as success.
        if (sourceEnrichedOutputCount == 0)
        {
            Console.Error.WriteLine(
                "No source-enriched jitdumps were written; wrote original jitdump data with malformed .NET stub records removed so jitted function names remain available.");
        }

        return true;
    }

    private static string GetEnrichedOutputPath(string inputDirectory, string jitdumpPath)
    {
        return MergeInputLayout.EnrichedJitdumpPath(inputDirectory, jitdumpPath);
    }

    /// <summary>
    /// Writes the jitdump with malformed .NET stub records dropped and logs the given reason. It
    /// returns false instead of throwing on IO or access failure, so callers add 1 or 0 to their
    /// count.
    /// </summary>
    private bool TryWriteOriginalJitdumpDroppingMalformedDotnetStubs(
        string jitdumpPath,
        string outputPath,
        int pid,
        string reason)
    {
        try
        {
            jitdumpFileWriter.WriteCopyDroppingMalformedDotnetStubs(jitdumpPath, outputPath);
            Console.Error.WriteLine(
                $"Wrote original jitdump with malformed .NET stub records removed for PID {pid} to {outputPath}; {reason}");
            return true;
        }
        catch (Exception ex) when (IsPerPidJitdumpException(ex))
        {
            Console.Error.WriteLine(
                $"Failed to write original jitdump with malformed .NET stub records removed for PID {pid}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The same filter decides which exceptions a single PID can absorb, both in the pair loop and
    /// in fallback writes.
    /// </summary>
    private static bool IsPerPidJitdumpException(Exception ex)
    {
        return ex is IOException or UnauthorizedAccessException;
    }

    /// <summary>
    /// Logs a total and then one line per reason. Groups are ordered by count, highest first, with
    /// ties in enum order. For example, 3 missing-PDB ranges and 1 missing-module-path range give
    /// the 3-range line first.
    /// </summary>
    private static void LogUnmappedJitdumpRanges(
        int pid,
        IReadOnlyList<UnmappedJitdumpNativeRange> unmappedRanges)
    {
        if (unmappedRanges.Count == 0)
        {
            return;
        }

        Console.Error.WriteLine(
            $"Source mapping skipped {unmappedRanges.Count} jitdump native range(s) for PID {pid} because required EventPipe/PDB data was missing.");

        foreach (var group in unmappedRanges.GroupBy(range => range.Reason).OrderByDescending(group => group.Count()).ThenBy(group => group.Key))
        {
            Console.Error.WriteLine(
                $"Source mapping skipped {group.Count()} range(s): {DescribeUnmappedReason(group.Key)}");
        }
    }

    /// <summary>
    /// Any enum value not listed maps to "unknown reason" instead of throwing.
    /// </summary>
    private static string DescribeUnmappedReason(UnmappedJitdumpNativeRangeReason reason)
    {
        return reason switch
        {
            UnmappedJitdumpNativeRangeReason.MissingExactEventPipeNativeRange =>
                "no exact EventPipe MethodLoadVerbose native range matched the jitdump range",
            UnmappedJitdumpNativeRangeReason.AmbiguousExactEventPipeNativeRange =>
                "the jitdump/EventPipe native range match was ambiguous, for example because native code memory was reused",
            UnmappedJitdumpNativeRangeReason.MissingEventPipeModulePath =>
                "EventPipe identified the method, but did not provide a unique loaded module path for it",
            UnmappedJitdumpNativeRangeReason.MissingPdbSequencePoints =>
                "EventPipe identified the exact loaded module and method, but no matching PDB sequence points were found",
            UnmappedJitdumpNativeRangeReason.MissingEventPipeIlNativeMap =>
                "EventPipe identified the method, but did not provide MethodILToNativeMap entries for that generated code",
            UnmappedJitdumpNativeRangeReason.MissingPdbLineForEventPipeIlOffsets =>
                "EventPipe IL/native maps existed, but their IL offsets did not match PDB source lines",
            _ => "unknown reason",
        };
    }
}
