/*
 * Records holding one flattened sequence point, with hidden points carrying empty positions, and
 * the outcome of reading a whole PDB.
 */
using System.Collections.Generic;

namespace Jitdump.Dotnet;

internal sealed record SequencePointInfo(
    string AssemblyPath,
    int MethodToken,
    int IlOffset,
    string DocumentPath,
    int StartLine,
    int StartColumn,
    int EndLine,
    int EndColumn,
    string? AssemblyName = null,
    bool IsHidden = false);

/// <summary>
/// SourcePath is the PDB file, or the assembly when the PDB was embedded.
/// </summary>
internal sealed record PdbSequencePointReadResult(
    string SourcePath,
    IReadOnlyList<SequencePointInfo> SequencePoints,
    int DocumentCount,
    string? Warning);
