/*
 * Collects debugging information for a set of assembly paths: PdbResolver matches each eligible
 * file to its PDB, and when a portable PDB is available, PortablePdbSequencePointReader reads its
 * sequence points, either from the assembly itself or from the separate file. Scan tallies how
 * each assembly resolved and gathers all sequence points into one AssemblyPdbScanSummary.
 */
namespace Jitdump.Dotnet;

internal sealed class AssemblyPdbScanner
{
    private readonly PdbResolver pdbResolver;
    private readonly PortablePdbSequencePointReader sequencePointReader;

    public AssemblyPdbScanner()
        : this(new PdbResolver(), new PortablePdbSequencePointReader())
    {
    }

    /// <summary>
    /// Takes the resolver and reader supplied by the caller; the public constructor passes new
    /// default instances.
    /// </summary>
    internal AssemblyPdbScanner(
        PdbResolver pdbResolver,
        PortablePdbSequencePointReader sequencePointReader)
    {
        this.pdbResolver = pdbResolver;
        this.sequencePointReader = sequencePointReader;
    }

    public AssemblyPdbScanSummary Scan(IEnumerable<string> assemblyPaths)
    {
        // Paths are filtered, deduplicated and sorted with ordinal comparison, so the scan order
        // and the gathered sequence points depend only on the set of paths given, not on their
        // order or repeats.
        var candidates = assemblyPaths
            .Where(IsAssemblyCandidate)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();

        var statusCounts = new Dictionary<PdbResolutionStatus, int>();
        var totalSequencePoints = 0;
        var totalDocuments = 0;
        var allSequencePoints = new List<SequencePointInfo>();

        foreach (var assemblyPath in candidates)
        {
            try
            {
                var resolution = this.pdbResolver.Resolve(assemblyPath);
                // Every candidate that resolves has its status counted here, including those
                // skipped next for lacking a portable PDB.
                statusCounts[resolution.Status] = statusCounts.GetValueOrDefault(resolution.Status) + 1;

                if (!resolution.HasPortablePdb)
                {
                    continue;
                }

                // Embedded status reads the PDB out of the assembly file, and any other portable
                // status uses the path the resolver found.
                var readResult = resolution.Status == PdbResolutionStatus.Embedded
                    ? sequencePointReader.ReadEmbeddedPdb(assemblyPath)
                    : sequencePointReader.ReadExternalPdb(assemblyPath, resolution.PdbPath);

                totalSequencePoints += readResult.SequencePoints.Count;
                totalDocuments += readResult.DocumentCount;
                allSequencePoints.AddRange(readResult.SequencePoints);
            }
            catch (Exception exception) when (
                exception is IOException
                or UnauthorizedAccessException
                or BadImageFormatException)
            {
                // A failure after Resolve has already counted its status is counted again as
                // Rejected, so status totals can exceed AssemblyCandidateCount.
                statusCounts[PdbResolutionStatus.Rejected] = statusCounts.GetValueOrDefault(PdbResolutionStatus.Rejected) + 1;
                // Only I/O, access and bad-image errors are caught and logged to standard error;
                // any other exception leaves Scan.
                Console.Error.WriteLine($"Skipping assembly candidate {assemblyPath}: {exception.Message}");
            }
        }

        // Statuses that never occurred report zero through GetValueOrDefault.
        return new AssemblyPdbScanSummary(
            AssemblyCandidateCount: candidates.Length,
            EmbeddedPdbCount: statusCounts.GetValueOrDefault(PdbResolutionStatus.Embedded),
            ExternalPdbFoundCount: statusCounts.GetValueOrDefault(PdbResolutionStatus.FoundExternal),
            MissingPdbCount: statusCounts.GetValueOrDefault(PdbResolutionStatus.Missing),
            RejectedPdbCount: statusCounts.GetValueOrDefault(PdbResolutionStatus.Rejected),
            NotManagedAssemblyCount: statusCounts.GetValueOrDefault(PdbResolutionStatus.NotManagedAssembly),
            NoDebugInfoCount: statusCounts.GetValueOrDefault(PdbResolutionStatus.NoDebugInfo),
            SequencePointCount: totalSequencePoints,
            DocumentCount: totalDocuments,
            SequencePoints: allSequencePoints);
    }

    /// <summary>
    /// Matching is by extension and ignores case, so App.DLL qualifies while app.dll.bak does not;
    /// File.Exists is false for directories and missing paths.
    /// </summary>
    private static bool IsAssemblyCandidate(string path)
        => File.Exists(path) &&
            (string.Equals(Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase));
}
