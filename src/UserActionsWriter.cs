using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace Jitdump.Dotnet;

/// <summary>
/// An immutable envelope for a user action written to the <c>--user-actions-file</c> output,
/// pairing an action with its time and process identifier. It is a value type, so equality is structural.
/// Which additional properties are present depends on the specific <see cref="Action"/> type carried inside it.
/// </summary>
/// <param name="Timestamp">The time of the action, expressed as an offset from coordinated universal time (UTC).</param>
/// <param name="Pid">The process identifier (PID) associated with the action.</param>
/// <param name="Action">The action itself, one of the classes derived from <see cref="UserActionBaseType"/>.</param>
public readonly record struct UserActionRecord(DateTimeOffset Timestamp, int Pid, UserActionBaseType Action);

public sealed class UserActionRecordFlatteningConverter : JsonConverter<UserActionRecord>
{
    public override UserActionRecord Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException("UserActionRecord is write-only.");
    }

    public override void Write(Utf8JsonWriter writer, UserActionRecord value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("timestamp");
        // The timestamp goes through the configured type info, so its format follows the
        // serializer options rather than a fixed string format.
        var timestampInfo = options.GetTypeInfo(typeof(DateTimeOffset));
        JsonSerializer.Serialize(writer, value.Timestamp, timestampInfo);
        // The runtime type name of the action becomes the code, so renaming an action class
        // changes the emitted output.
        writer.WriteString("code", value.Action.GetType().Name);
        writer.WritePropertyName("payload");
        writer.WriteStartObject();
        writer.WriteNumber("pid", value.Pid);
        var actionType = value.Action.GetType();
        var actionInfo = options.GetTypeInfo(actionType);
        // The action is serialized by its runtime type, not the base type, so derived properties
        // are included.
        var element = JsonSerializer.SerializeToElement(value.Action, actionInfo);
        // Flattening needs named properties, so an action that serializes as an array or scalar is
        // rejected.
        if (element.ValueKind is not JsonValueKind.Object)
        {
            throw new JsonException($"UserAction must serialize to a JSON object, got {element.ValueKind}.");
        }

        // Action properties are copied after pid into the same payload object, so an action
        // property named pid would appear twice.
        foreach (var property in element.EnumerateObject())
        {
            writer.WritePropertyName(property.Name);
            property.Value.WriteTo(writer);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }
}

public static class UserActionsWriter
{
    /// <summary>
    /// Writes one <see cref="UserActionRecord"/> as a compact JSON object (JSON Lines convention) followed by a newline,
    /// into <paramref name="output"/> (the <c>--user-actions-file</c> output).
    /// </summary>
    public static void WriteAsJson(Stream output, DateTimeOffset timestamp, int pid, UserActionBaseType action)
    {
        var options = new JsonSerializerOptions
        {
            TypeInfoResolver = JsonParserContext.Default,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        // The options are created fresh just above, so this check never finds an existing
        // converter here.
        if (!options.Converters.OfType<UserActionRecordFlatteningConverter>().Any())
        {
            options.Converters.Add(new UserActionRecordFlatteningConverter());
        }
        var record = new UserActionRecord(timestamp, pid, action);
        var recordInfo = options.GetTypeInfo(typeof(UserActionRecord));
        // Serialization writes no newline; the newline and the flush after it end each record as
        // one line.
        JsonSerializer.Serialize(output, record, recordInfo);
        output.WriteByte((byte)'\n');
        output.Flush();
    }
}
