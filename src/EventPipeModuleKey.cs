/*
 * Pair of ClrInstanceId and ModuleId, where record value equality compares both fields.
 */
namespace Jitdump.Dotnet;

internal sealed record EventPipeModuleKey(int ClrInstanceId, long ModuleId);
