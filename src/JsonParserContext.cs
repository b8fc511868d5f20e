using System;
using System.Text.Json.Serialization;

namespace Jitdump.Dotnet;

[JsonSerializable(typeof(UserActionRecord))]
[JsonSerializable(typeof(UserAction.JitdumpOutputDirectory))]
[JsonSerializable(typeof(UserAction.MustSetJitFramedCompilationDisabled))]
[JsonSerializable(typeof(DateTimeOffset))]
public partial class JsonParserContext : JsonSerializerContext
{
}
