/*
 * Converts function block pins and constant values between LAD v2 JSON and the model's pin and
 * constant subclasses. A pin's kind is decided by which property it carries, checked in the order
 * source, sink, const, so the first match wins. For example, an object with both source and sink
 * becomes a source pin. A constant is true, false, a number read as double, or an object holding
 * time_ms (a 64-bit integer) or string. The two Write methods produce these same shapes, so output
 * can be read back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WhiskerPlc.Models;

/// <summary>
/// Custom JSON converter for FbPin polymorphic deserialization from LAD v2 format.
/// </summary>
public class FbPinConverter : JsonConverter<FbPin>
{
    public override FbPin? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null pin is returned as null instead of raising an error.
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        // Read the JSON object
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        
        // Determine which type of pin this is based on properties
        if (!root.TryGetProperty("name", out var nameElement))
            throw new JsonException("FbPin must have 'name' property");
        
        // A name that is present but null becomes an empty string. A missing name throws above.
        var name = nameElement.GetString() ?? string.Empty;
        
        // Check for source pin
        if (root.TryGetProperty("source", out var sourceElement))
        {
            return new FbSourcePin
            {
                Name = name,
                Source = sourceElement.GetString() ?? string.Empty
            };
        }
        
        // Check for sink pin
        if (root.TryGetProperty("sink", out var sinkElement))
        {
            return new FbSinkPin
            {
                Name = name,
                Sink = sinkElement.GetString() ?? string.Empty
            };
        }
        
        // Check for const pin
        if (root.TryGetProperty("const", out var constElement))
        {
            // Parse the const value (could be bool, number, or object)
            var constValue = ParseConstValue(constElement);
            return new FbConstPin
            {
                Name = name,
                Const = constValue
            };
        }
        
        throw new JsonException("FbPin must have 'source', 'sink', or 'const' property");
    }
    
    private static ConstValue ParseConstValue(JsonElement element)
    {
        // Strings, arrays and null are rejected, so a pin such as `"const": "5"` fails the load.
        return element.ValueKind switch
        {
            JsonValueKind.True => new BoolConstValue(true),
            JsonValueKind.False => new BoolConstValue(false),
            JsonValueKind.Number => new NumberConstValue(element.GetDouble()),
            JsonValueKind.Object => ParseConstObject(element),
            _ => throw new JsonException($"Unsupported const value kind: {element.ValueKind}")
        };
    }
    
    private static ConstValue ParseConstObject(JsonElement element)
    {
        // time_ms is checked before string, so an object with both becomes a time constant.
        // GetInt64 throws if the value is fractional or out of range.
        if (element.TryGetProperty("time_ms", out var timeMs))
            return new TimeConstValue(timeMs.GetInt64());
        
        if (element.TryGetProperty("string", out var stringValue))
            return new StringConstValue(stringValue.GetString() ?? string.Empty);
        
        throw new JsonException("Unknown const object type");
    }
    
    public override void Write(Utf8JsonWriter writer, FbPin value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Name is always written first, and then only the one property that marks the pin's kind.
        writer.WriteString("name", value.Name);
        
        switch (value)
        {
            case FbSourcePin sourcePin:
                writer.WriteString("source", sourcePin.Source);
                break;
            case FbSinkPin sinkPin:
                writer.WriteString("sink", sinkPin.Sink);
                break;
            case FbConstPin constPin:
                writer.WritePropertyName("const");
                WriteConstValue(writer, constPin.Const);
                break;
        }
        
        writer.WriteEndObject();
    }
    
    private static void WriteConstValue(Utf8JsonWriter writer, ConstValue value)
    {
        switch (value)
        {
            case BoolConstValue boolVal:
                // These shapes mirror ParseConstValue, so a written constant reads back as the
                // same subclass.
                writer.WriteBooleanValue(boolVal.Value);
                break;
            case NumberConstValue numVal:
                writer.WriteNumberValue(numVal.Value);
                break;
            case TimeConstValue timeVal:
                writer.WriteStartObject();
                writer.WriteNumber("time_ms", timeVal.TimeMs);
                writer.WriteEndObject();
                break;
            case StringConstValue strVal:
                writer.WriteStartObject();
                writer.WriteString("string", strVal.Value);
                writer.WriteEndObject();
                break;
        }
    }
}

/// <summary>
/// Custom JSON converter for ConstValue polymorphic deserialization.
/// </summary>
public class ConstValueConverter : JsonConverter<ConstValue>
{
    public override ConstValue? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The reader sits on the value's first token. Scalars are read in place, while objects are
        // parsed whole so the reader ends past them.
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return new BoolConstValue(true);
            case JsonTokenType.False:
                return new BoolConstValue(false);
            case JsonTokenType.Number:
                return new NumberConstValue(reader.GetDouble());
            case JsonTokenType.StartObject:
                using (var doc = JsonDocument.ParseValue(ref reader))
                {
                    var root = doc.RootElement;
                    // The key order matches ParseConstObject: time_ms wins over string.
                    if (root.TryGetProperty("time_ms", out var timeMs))
                        return new TimeConstValue(timeMs.GetInt64());
                    
                    if (root.TryGetProperty("string", out var stringValue))
                        return new StringConstValue(stringValue.GetString() ?? string.Empty);
                }
                // Reached only when the object has neither key, after the parsed document has been
                // disposed.
                throw new JsonException("Unknown const object type");
            default:
                throw new JsonException($"Unsupported const value token: {reader.TokenType}");
        }
    }
    
    public override void Write(Utf8JsonWriter writer, ConstValue value, JsonSerializerOptions options)
    {
        // The output shapes are the same as FbPinConverter.WriteConstValue, so both paths produce
        // identical JSON for a constant.
        switch (value)
        {
            case BoolConstValue boolVal:
                writer.WriteBooleanValue(boolVal.Value);
                break;
            case NumberConstValue numVal:
                writer.WriteNumberValue(numVal.Value);
                break;
            case TimeConstValue timeVal:
                writer.WriteStartObject();
                writer.WriteNumber("time_ms", timeVal.TimeMs);
                writer.WriteEndObject();
                break;
            case StringConstValue strVal:
                writer.WriteStartObject();
                writer.WriteString("string", strVal.Value);
                writer.WriteEndObject();
                break;
        }
    }
}
