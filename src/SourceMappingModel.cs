/*
 * Immutable records for a source-mapping result: a summary of integer counts, the mapped native
 * ranges and the unmapped ones with their reasons, plus a build result that carries the same two
 * lists without the summary.
 */
namespace Jitdump.Dotnet;

internal sealed record SourceMappingSummary(
    int JitdumpNativeRangeCount,
    int EventPipeMethodsWithTokens,
    int EventPipeIlNativeMapEntries,
    int PdbMethodsWithSequencePoints,
    int MethodsJoinedByModulePathAndToken,
    int NativeOffsetsMappedToSource,
    int NativeRangesMappedToSource);

internal sealed record SourceMappingModel(
    SourceMappingSummary Summary,
    IReadOnlyList<SourceMappedNativeRange> NativeRanges,
    IReadOnlyList<UnmappedJitdumpNativeRange> UnmappedRanges);

internal sealed record SourceMappingBuildResult(
    IReadOnlyList<SourceMappedNativeRange> NativeRanges,
    IReadOnlyList<UnmappedJitdumpNativeRange> UnmappedRanges);
