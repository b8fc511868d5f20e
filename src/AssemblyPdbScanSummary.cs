/*
 * Immutable tally of an assembly PDB scan: counts for each outcome, plus every collected sequence
 * point and document count.
 */
namespace Jitdump.Dotnet;

internal sealed record AssemblyPdbScanSummary(
    int AssemblyCandidateCount,
    int EmbeddedPdbCount,
    int ExternalPdbFoundCount,
    int MissingPdbCount,
    int RejectedPdbCount,
    int NotManagedAssemblyCount,
    int NoDebugInfoCount,
    int SequencePointCount,
    int DocumentCount,
    IReadOnlyList<SequencePointInfo> SequencePoints);
