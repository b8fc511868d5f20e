/*
 * Reads every sequence point of a Portable PDB, stored either in a separate file or inside the
 * assembly. Each point becomes a SequencePointInfo keyed by assembly path, method token and IL
 * offset. Both public entry points obtain a MetadataReaderProvider and the assembly name, then
 * share ReadPortablePdb, which walks the method debug information rows. Streams and providers are
 * disposed before the result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace Jitdump.Dotnet;

internal sealed class PortablePdbSequencePointReader()
{
    /// <summary>
    /// There is no exception handling here, so a missing or malformed PDB or assembly throws to the
    /// caller. The result's SourcePath is the PDB path.
    /// </summary>
    public PdbSequencePointReadResult ReadExternalPdb(string assemblyPath, string pdbPath)
    {
        using FileStream stream = File.OpenRead(pdbPath);
        using var provider = MetadataReaderProvider.FromPortablePdbStream(stream);
        // A standalone PDB carries no assembly definition, so the name is read from the assembly
        // file.
        string assemblyName = ManagedAssemblyMetadata.ReadAssemblyName(assemblyPath);
        return ReadPortablePdb(provider, assemblyPath, assemblyName, pdbPath);
    }

    public PdbSequencePointReadResult ReadEmbeddedPdb(string assemblyPath)
    {
        using FileStream stream = File.OpenRead(assemblyPath);
        using PEReader peReader = new(stream);

        // Only the first embedded entry is read, since the loop returns inside.
        foreach (var entry in peReader.ReadDebugDirectory())
        {
            if (entry.Type != DebugDirectoryEntryType.EmbeddedPortablePdb)
            {
                continue;
            }

            using var provider = peReader.ReadEmbeddedPortablePdbDebugDirectoryData(entry);
            var assemblyMetadata = peReader.GetMetadataReader();
            string assemblyName = assemblyMetadata.GetString(assemblyMetadata.GetAssemblyDefinition().Name);
            // For embedded PDBs the assembly path also serves as the result's source path.
            return ReadPortablePdb(provider, assemblyPath, assemblyName, assemblyPath);
        }

        // When no embedded entry exists, the result is empty, with zero documents and a warning.
        return new PdbSequencePointReadResult(
            assemblyPath,
            Array.Empty<SequencePointInfo>(),
            0,
            "Assembly does not contain an embedded Portable PDB.");
    }

    private static PdbSequencePointReadResult ReadPortablePdb(
        MetadataReaderProvider provider,
        string assemblyPath,
        string assemblyName,
        string pdbSourcePath)
    {
        var metadataReader = provider.GetMetadataReader();
        var sequencePoints = new List<SequencePointInfo>();
        var documents = new HashSet<string>(StringComparer.Ordinal);
        int visibleSequencePointCount = 0;

        // MethodDebugInformation rows line up one-to-one with MethodDef rows, so a row number maps
        // straight to a method token; row 5 gives 0x06000005.
        foreach (var debugInformationHandle in metadataReader.MethodDebugInformation)
        {
            var methodDebugInformation = metadataReader.GetMethodDebugInformation(debugInformationHandle);
            int methodToken = metadataReader.GetToken(
                MetadataTokens.MethodDefinitionHandle(MetadataTokens.GetRowNumber(debugInformationHandle)));

            foreach (var sequencePoint in methodDebugInformation.GetSequencePoints())
            {
                // Hidden points are kept with an empty document and zero positions. They are not
                // counted as visible and add no document.
                if (sequencePoint.IsHidden)
                {
                    sequencePoints.Add(new SequencePointInfo(
                        assemblyPath,
                        methodToken,
                        sequencePoint.Offset,
                        string.Empty,
                        0,
                        0,
                        0,
                        0,
                        assemblyName,
                        IsHidden: true));
                    continue;
                }

                // A nil document on a point means the method's single document applies.
                DocumentHandle documentHandle = sequencePoint.Document.IsNil
                    ? methodDebugInformation.Document
                    : sequencePoint.Document;

                // Points with no document at either level are dropped without any record.
                if (documentHandle.IsNil)
                {
                    continue;
                }

                var document = metadataReader.GetDocument(documentHandle);
                string documentPath = metadataReader.GetString(document.Name);
                // The set uses ordinal comparison, so paths differing only in case count as
                // separate documents.
                documents.Add(documentPath);
                visibleSequencePointCount++;

                sequencePoints.Add(new SequencePointInfo(
                    assemblyPath,
                    methodToken,
                    sequencePoint.Offset,
                    documentPath,
                    sequencePoint.StartLine,
                    sequencePoint.StartColumn,
                    sequencePoint.EndLine,
                    sequencePoint.EndColumn,
                    assemblyName,
                    IsHidden: false));
            }
        }

        // The warning appears whenever no visible point exists, even if hidden points fill
        // SequencePoints.
        return new PdbSequencePointReadResult(
            pdbSourcePath,
            sequencePoints,
            documents.Count,
            visibleSequencePointCount == 0 ? "Portable PDB contains no visible sequence points." : null);
    }
}
