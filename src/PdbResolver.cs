/*
 * Sorts an assembly file by where its Portable PDB lives: not a managed assembly, no debug info,
 * embedded, external and found, missing, or rejected. Resolve opens the PE image and scans its
 * debug directory. An embedded PDB entry wins over a portable CodeView entry. For a CodeView
 * entry, Resolve passes the recorded path, GUID and stamp to ResolveExternalPdb. That method looks
 * for a file of the same name beside the assembly and has PortablePdbMatches check the file's
 * 20-byte debug metadata ID against that GUID and stamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Jitdump.Dotnet;

internal sealed class PdbResolver()
{
    public PdbResolutionResult Resolve(string assemblyPath)
    {
        // Null, empty or whitespace-only paths throw instead of producing a result.
        if (string.IsNullOrWhiteSpace(assemblyPath))
        {
            throw new ArgumentException("Assembly path must not be empty.", nameof(assemblyPath));
        }

        // Only BadImageFormatException becomes a result here; errors opening the assembly itself,
        // such as a missing file, reach the caller.
        try
        {
            using FileStream stream = File.OpenRead(assemblyPath);
            using PEReader peReader = new(stream);

            if (!peReader.HasMetadata)
            {
                return new PdbResolutionResult(
                    assemblyPath,
                    PdbResolutionStatus.NotManagedAssembly,
                    null,
                    null,
                    "File does not contain .NET metadata.");
            }

            var debugEntries = peReader.ReadDebugDirectory();
            if (debugEntries.Length == 0)
            {
                return new PdbResolutionResult(
                    assemblyPath,
                    PdbResolutionStatus.NoDebugInfo,
                    null,
                    null,
                    "Assembly debug directory does not contain Portable PDB information.");
            }

            // Only the first portable CodeView entry is kept, because ??= ignores later ones.
            DebugDirectoryEntry? portableCodeView = null;
            foreach (var entry in debugEntries)
            {
                // An embedded entry returns at once, even if a CodeView entry came before it.
                if (entry.Type == DebugDirectoryEntryType.EmbeddedPortablePdb)
                {
                    return new PdbResolutionResult(
                        assemblyPath,
                        PdbResolutionStatus.Embedded,
                        null,
                        null,
                        "Assembly contains an embedded Portable PDB.");
                }

                if (entry.Type == DebugDirectoryEntryType.CodeView && entry.IsPortableCodeView)
                {
                    portableCodeView ??= entry;
                }
            }

            // Reached only when no embedded entry exists anywhere in the directory.
            if (portableCodeView is DebugDirectoryEntry codeViewEntry)
            {
                var codeView = peReader.ReadCodeViewDebugDirectoryData(codeViewEntry);
                // The stamp comes from the debug directory entry and later forms the last four
                // bytes of the expected PDB ID.
                return ResolveExternalPdb(assemblyPath, codeView.Path, codeView.Guid, codeViewEntry.Stamp);
            }

            // The directory had entries, but none of them was embedded or a portable CodeView
            // entry.
            return new PdbResolutionResult(
                assemblyPath,
                PdbResolutionStatus.NoDebugInfo,
                null,
                null,
                "Assembly debug directory does not contain Portable PDB information.");
        }
        catch (BadImageFormatException)
        {
            return new PdbResolutionResult(
                assemblyPath,
                PdbResolutionStatus.NotManagedAssembly,
                null,
                null,
                "File is not a valid PE image.");
        }
    }

    /// <summary>
    /// Only the file name of the recorded path is used, and the PDB is looked for in the assembly's
    /// own directory. For example, a recorded "/build/obj/App.pdb" with assembly "/app/App.dll"
    /// leads to "/app/App.pdb".
    /// </summary>
    private static PdbResolutionResult ResolveExternalPdb(
        string assemblyPath,
        string pdbPathFromAssembly,
        Guid expectedGuid,
        uint expectedStamp)
    {
        string pdbFileName = GetFileNameFromCodeViewPath(pdbPathFromAssembly);
        // A recorded path that ends in a separator gives an empty name.
        if (string.IsNullOrEmpty(pdbFileName))
        {
            return new PdbResolutionResult(
                assemblyPath,
                PdbResolutionStatus.Missing,
                null,
                pdbPathFromAssembly,
                "Assembly points to an external PDB, but the PDB name is empty.");
        }

        // GetFullPath resolves a relative assembly path against the current directory.
        // GetDirectoryName returns null for a root path, hence the fallback.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
        string pdbPath = Path.Combine(directory ?? Environment.CurrentDirectory, pdbFileName);
        if (!File.Exists(pdbPath))
        {
            return new PdbResolutionResult(
                assemblyPath,
                PdbResolutionStatus.Missing,
                null,
                pdbPath,
                "Expected PDB was not found: " + pdbPath);
        }

        if (!PortablePdbMatches(pdbPath, expectedGuid, expectedStamp, out string rejectionReason))
        {
            // Rejected results still report the found path in both path slots, so callers can show
            // which file failed.
            return new PdbResolutionResult(
                assemblyPath,
                PdbResolutionStatus.Rejected,
                pdbPath,
                pdbPath,
                "PDB exists but could not be validated: " + rejectionReason);
        }

        return new PdbResolutionResult(
            assemblyPath,
            PdbResolutionStatus.FoundExternal,
            pdbPath,
            pdbPath,
            "Resolved external PDB: " + pdbPath);
    }

    /// <summary>
    /// Every return sets rejectionReason, to an empty string on success. Format, I/O and access
    /// errors become false; other exceptions propagate.
    /// </summary>
    private static bool PortablePdbMatches(string pdbPath, Guid expectedGuid, uint expectedStamp, out string rejectionReason)
    {
        try
        {
            using FileStream stream = File.OpenRead(pdbPath);
            using MetadataReaderProvider provider = MetadataReaderProvider.FromPortablePdbStream(stream);
            var metadataReader = provider.GetMetadataReader();

            // The header is null when the metadata has no PDB stream; the ID must then be absent,
            // so the file is rejected.
            if (metadataReader.DebugMetadataHeader?.Id is not { } pdbId)
            {
                rejectionReason = "PDB does not contain a debug metadata ID.";
                return false;
            }

            if (!PortablePdbIdMatchesCodeView(pdbId, expectedGuid, expectedStamp))
            {
                rejectionReason = "PDB debug metadata ID does not match the assembly CodeView entry.";
                return false;
            }

            rejectionReason = string.Empty;
            return true;
        }
        catch (BadImageFormatException ex)
        {
            rejectionReason = "PDB is not a valid Portable PDB. " + ex.Message;
            return false;
        }
        catch (IOException ex)
        {
            rejectionReason = "PDB could not be read. " + ex.Message;
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            rejectionReason = "PDB could not be read. " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A Portable PDB ID is 20 bytes: the GUID in Guid.ToByteArray order, then the stamp in
    /// little-endian order. For example, stamp 0x12345678 must appear as 78 56 34 12 at indices 16
    /// to 19.
    /// </summary>
    internal static bool PortablePdbIdMatchesCodeView(IReadOnlyList<byte> pdbId, Guid expectedGuid, uint expectedStamp)
    {
        // Any other length is rejected, which also keeps the index reads below in range.
        if (pdbId.Count != 20)
        {
            return false;
        }

        var expectedGuidBytes = expectedGuid.ToByteArray();
        for (int i = 0; i < expectedGuidBytes.Length; i++)
        {
            if (pdbId[i] != expectedGuidBytes[i])
            {
                return false;
            }
        }

        return pdbId[16] == (byte)expectedStamp
            && pdbId[17] == (byte)(expectedStamp >> 8)
            && pdbId[18] == (byte)(expectedStamp >> 16)
            && pdbId[19] == (byte)(expectedStamp >> 24);
    }

    /// <summary>
    /// Both '/' and '\\' count as separators, so "C:\\obj\\a.pdb" and "/obj/a.pdb" both give
    /// "a.pdb". A path with no separator is returned whole.
    /// </summary>
    public static string GetFileNameFromCodeViewPath(string codeViewPath)
    {
        int separator = codeViewPath.LastIndexOfAny(['/', '\\']);
        return separator < 0 ? codeViewPath : codeViewPath[(separator + 1)..];
    }
}
