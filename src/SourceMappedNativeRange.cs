/*
 * Immutable records that pair a jitdump code-load record with native addresses resolved to source
 * file, line and IL offset, or that hold the reason a range stayed unmapped.
 */
namespace Jitdump.Dotnet;

internal sealed record SourceMappedNativeRange(
    JitdumpCodeLoadRecord CodeLoadRecord,
    IReadOnlyList<SourceMappedNativeOffset> Offsets);

internal sealed record UnmappedJitdumpNativeRange(
    UnmappedJitdumpNativeRangeReason Reason);

internal sealed record SourceMappedNativeOffset(
    ulong NativeAddress,
    string SourceFile,
    int SourceLine,
    int IlOffset);
