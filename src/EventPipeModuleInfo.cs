/*
 * Immutable record pairing a module's ClrInstanceId and ModuleId with its IL path string.
 */
namespace Jitdump.Dotnet;

internal sealed record EventPipeModuleInfo(int ClrInstanceId, long ModuleId, string ModuleIlPath);
