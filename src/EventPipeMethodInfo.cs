/*
 * Immutable method record with native address and size, name, module and token, where
 * ClrInstanceId, timestamp and event index default to zero.
 */
namespace Jitdump.Dotnet;

internal sealed record EventPipeMethodInfo(
    long MethodId,
    long ModuleId,
    int MethodToken,
    ulong NativeAddress,
    ulong NativeSize,
    string MethodName,
    long ReJitId,
    int MethodExtent,
    int ClrInstanceId = 0,
    double TimestampRelativeMsec = 0,
    int EventIndex = 0
);
