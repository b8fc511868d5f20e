/*
 * Opens a PE file and returns the simple name from its assembly definition, throwing
 * BadImageFormatException when the file has no managed metadata.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Jitdump.Dotnet;

internal static class ManagedAssemblyMetadata
{
    public static string ReadAssemblyName(string assemblyPath)
    {
        using var fileStream = File.OpenRead(assemblyPath);
        using var peReader = new PEReader(fileStream);
        if (!peReader.HasMetadata)
        {
            throw new BadImageFormatException("Assembly does not contain managed metadata.", assemblyPath);
        }

        var reader = peReader.GetMetadataReader();
        var assemblyDefinition = reader.GetAssemblyDefinition();
        // Only the name string, without version or culture.
        return reader.GetString(assemblyDefinition.Name);
    }
}
