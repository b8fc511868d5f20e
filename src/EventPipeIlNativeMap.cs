/*
 * Immutable record of one IL-to-native offset pair for a method, its ReJitId and its extent.
 */
namespace Jitdump.Dotnet;

internal sealed record EventPipeIlNativeMap(
    long MethodId,
    long ReJitId,
    int MethodExtent,
    int IlOffset,
    int NativeOffset,
    int ClrInstanceId = 0
);
