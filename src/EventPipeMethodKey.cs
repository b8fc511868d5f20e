/*
 * Holds the same fields as the method info record minus timestamp and event index, so record
 * equality ignores those two.
 */
namespace Jitdump.Dotnet;

internal sealed record EventPipeMethodKey(
    long MethodId,
    long ModuleId,
    int MethodToken,
    ulong NativeAddress,
    ulong NativeSize,
    string MethodName,
    long ReJitId,
    int MethodExtent,
    int ClrInstanceId
);
