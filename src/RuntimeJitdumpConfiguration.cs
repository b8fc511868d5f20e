namespace Jitdump.Dotnet;

public sealed record RuntimeJitdumpConfiguration(string? RawValue, bool EmitsJitdump, bool EmitsPerfMap)
{
    /// <summary>
    /// Maps DOTNET_PerfMapEnabled to the artifacts that the active runtime is expected to emit.
    /// </summary>
    public static RuntimeJitdumpConfiguration Parse(string? value)
    {
        // Whitespace around the value is ignored; unrecognised values such as "4" or "yes" are
        // treated like "0", so neither artifact is expected.
        return value?.Trim() switch
        {
            null or "" or "0" => new RuntimeJitdumpConfiguration(value, false, false),
            "1" => new RuntimeJitdumpConfiguration(value, true, true),
            "2" => new RuntimeJitdumpConfiguration(value, true, false),
            "3" => new RuntimeJitdumpConfiguration(value, false, true),
            _ => new RuntimeJitdumpConfiguration(value, false, false)
        };
    }
}
