/*
 * Describes how one assembly's PDB was resolved. A portable PDB is read from the external PDB file
 * or, when embedded, from the assembly itself.
 */
namespace Jitdump.Dotnet;

internal sealed record PdbResolutionResult(
    string AssemblyPath,
    PdbResolutionStatus Status,
    string? PdbPath,
    string? ExpectedPdbPath,
    string Message)
{
    public bool HasPortablePdb => Status is PdbResolutionStatus.FoundExternal or PdbResolutionStatus.Embedded;

    public string? PortablePdbSourcePath => Status switch
    {
        PdbResolutionStatus.Embedded => AssemblyPath,
        PdbResolutionStatus.FoundExternal => PdbPath,
        _ => null,
    };
}
