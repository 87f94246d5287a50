/*
 * Models ladder programs stored as JSON and read or written with System.Text.Json. A LadderFile
 * holds declarations and a list of networks, each with one rung tree built from RungNode
 * subclasses: seq and par nodes nest further nodes, and the rest are leaves such as contacts,
 * coils, comparisons, calls, returns and function block invocations. RungNodeConverter selects the
 * subclass by the "t" discriminator. Read buffers each object, picks a private DTO by the "t" text
 * and converts it, going back through the serializer for child nodes and pins, while Write emits
 * the matching shape. Pins and constants use their own converters, FbPinConverter and
 * ConstValueConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WhiskerPlc.Models;

/// <summary>
/// Ladder file root model (lad/2 format).
/// </summary>
public class LadderFile
{
    /// <summary>
    /// Defaults to "lad/2"; neither this model nor its converter checks the format text.
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; set; } = "lad/2";
    [JsonPropertyName("program")] public string Program { get; set; } = string.Empty;
    [JsonPropertyName("decl")] public List<VarDecl> Decl { get; set; } = new();
    [JsonPropertyName("networks")] public List<Network> Networks { get; set; } = new();
}

/// <summary>
/// Variable declaration.
/// </summary>
public class VarDecl
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("type")] public TypeSpec Type { get; set; } = new();
    /// <summary>
    /// Declared as object, so System.Text.Json fills it with a JsonElement holding whatever JSON
    /// value appears under init.
    /// </summary>
    [JsonPropertyName("init")] public object? Init { get; set; }
    [JsonPropertyName("at")] public string? At { get; set; }
}

/// <summary>
/// Type specification for ladder variables.
/// </summary>
public class TypeSpec
{
    [JsonPropertyName("base")] public string Base { get; set; } = "BOOL";
    [JsonPropertyName("array")] public ArrayBounds? Array { get; set; }
}

/// <summary>
/// Array bounds for ladder array types.
/// </summary>
public class ArrayBounds
{
    [JsonPropertyName("lo")] public int Lo { get; set; }
    [JsonPropertyName("hi")] public int Hi { get; set; }
}

/// <summary>
/// Ladder network element (rung).
/// </summary>
public class Network
{
    [JsonPropertyName("comment")] public string? Comment { get; set; }
    /// <summary>
    /// This attribute repeats the one on RungNode, and either way a rung object is routed through
    /// RungNodeConverter. A JSON null rung leaves this property null.
    /// </summary>
    [JsonPropertyName("rung")] [JsonConverter(typeof(RungNodeConverter))] public RungNode? Rung { get; set; }
}

/// <summary>
/// Base class for all rung nodes.
/// </summary>
[JsonConverter(typeof(RungNodeConverter))]
public abstract class RungNode
{
    /// <summary>
    /// Each subclass returns a fixed discriminator. The property is get-only, so reading JSON sets
    /// nothing through it, and the converter chooses the subclass from the "t" text instead.
    /// </summary>
    [JsonPropertyName("t")] public abstract string NodeType { get; }
}

/// <summary>
/// Seq node - sequential composition.
/// </summary>
public class SeqNode : RungNode
{
    public override string NodeType => "seq";
    /// <summary>
    /// Children in the order they appear in the JSON; the converter drops null entries.
    /// </summary>
    [JsonPropertyName("nodes")] public List<RungNode> Nodes { get; set; } = new();
}

/// <summary>
/// Par node - parallel composition.
/// </summary>
public class ParNode : RungNode
{
    public override string NodeType => "par";
    /// <summary>
    /// Children of the parallel composition as listed in the JSON; null entries are dropped by the
    /// converter.
    /// </summary>
    [JsonPropertyName("nodes")] public List<RungNode> Nodes { get; set; } = new();
}

/// <summary>
/// Contact node - input.
/// </summary>
public class ContactNode : RungNode
{
    public override string NodeType => "contact";
    [JsonPropertyName("var")] public string Var { get; set; } = string.Empty;
    [JsonPropertyName("mode")] public ContactMode Mode { get; set; }
}

/// <summary>
/// Coil node - output.
/// </summary>
public class CoilNode : RungNode
{
    public override string NodeType => "coil";
    [JsonPropertyName("var")] public string Var { get; set; } = string.Empty;
    [JsonPropertyName("mode")] public CoilMode Mode { get; set; }
}

/// <summary>
/// Comparison node.
/// </summary>
public class CmpNode : RungNode
{
    public override string NodeType => "cmp";
    [JsonPropertyName("op")] public CmpOp Op { get; set; }
    [JsonPropertyName("in1")] public string In1 { get; set; } = string.Empty;
    [JsonPropertyName("in2")] public string In2 { get; set; } = string.Empty;
}

/// <summary>
/// Call node.
/// </summary>
public class CallNode : RungNode
{
    public override string NodeType => "call";
    [JsonPropertyName("fn")] public string Fn { get; set; } = string.Empty;
}

/// <summary>
/// Return node.
/// </summary>
public class RetNode : RungNode
{
    public override string NodeType => "ret";
}

/// <summary>
/// FB node - function block invocation.
/// </summary>
public class FbNode : RungNode
{
    public override string NodeType => "fb";
    [JsonPropertyName("block")] public string Block { get; set; } = string.Empty;
    [JsonPropertyName("inst")] public string Inst { get; set; } = string.Empty;
    /// <summary>
    /// Each pin object is read through FbPinConverter, so the concrete pin subclass is decided by
    /// that converter.
    /// </summary>
    [JsonPropertyName("pins")] public List<FbPin> Pins { get; set; } = new();
    
    /// <summary>
    /// Optional drum table.
    /// </summary>
    [JsonPropertyName("tbl")] public DrumTable? Tbl { get; set; }
}

/// <summary>
/// Drum table definition.
/// </summary>
public class DrumTable
{
    /// <summary>Pattern values, one per step.</summary>
    [JsonPropertyName("pat")] public List<int> Pat { get; set; } = new();
    
    /// <summary>Time values, one per step.</summary>
    [JsonPropertyName("t")] public List<int> T { get; set; } = new();
}

/// <summary>
/// FB pin - connection or parameter.
/// </summary>
[JsonConverter(typeof(FbPinConverter))]
public abstract class FbPin
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Source pin - takes value from variable.
/// </summary>
public class FbSourcePin : FbPin
{
    [JsonPropertyName("source")] public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Sink pin - passes value to variable.
/// </summary>
public class FbSinkPin : FbPin
{
    [JsonPropertyName("sink")] public string Sink { get; set; } = string.Empty;
}

/// <summary>
/// Constant pin - literal value.
/// </summary>
public class FbConstPin : FbPin
{
    /// <summary>
    /// Starts as a false boolean constant, so a newly created pin does not hold a null constant.
    /// </summary>
    [JsonPropertyName("const")] [JsonConverter(typeof(ConstValueConverter))] public ConstValue Const { get; set; } = new BoolConstValue(false);
}

/// <summary>
/// Constant value types.
/// </summary>
public abstract class ConstValue
{
}

/// <summary>
/// Boolean constant.
/// </summary>
public class BoolConstValue : ConstValue
{
    public bool Value { get; }
    public BoolConstValue(bool value) => Value = value;
}

/// <summary>
/// Number constant.
/// </summary>
public class NumberConstValue : ConstValue
{
    public double Value { get; }
    public NumberConstValue(double value) => Value = value;
}

/// <summary>
/// Time constant.
/// </summary>
public class TimeConstValue : ConstValue
{
    public long TimeMs { get; }
    public TimeConstValue(long timeMs) => TimeMs = timeMs;
}

/// <summary>
/// String constant.
/// </summary>
public class StringConstValue : ConstValue
{
    public string Value { get; }
    public StringConstValue(string value) => Value = value;
}

/// <summary>
/// JSON converter for RungNode to handle the discriminated union properly.
/// </summary>
public class RungNodeConverter : JsonConverter<RungNode>
{
    /// <summary>
    /// Returns null for a JSON null token. Otherwise the whole object is buffered with
    /// JsonDocument.ParseValue, so the "t" property can be found wherever it sits among the keys
    /// before any typed read happens.
    /// </summary>
    public override RungNode? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        
        // An object without "t" is rejected with a JsonException rather than guessed at.
        if (!root.TryGetProperty("t", out var typeElement))
            throw new JsonException("RungNode must have 't' property");
        
        // GetString returns null for a JSON null and throws InvalidOperationException for a
        // non-string value such as a number; a null type reaches the default arm below.
        var type = typeElement.GetString();
        // The raw text is re-read by a DTO deserialize with the same options, so converters
        // registered in options also apply to the nested reads.
        var json = root.GetRawText();
        
        // Matching is exact and case-sensitive: "seq" is accepted, but "Seq" throws as an unknown
        // type. For example, {"t":"contact","var":"X"} goes to ContactNodeDto, keeps its default
        // mode text and becomes a ContactNode with Var X. A call node takes fn only when it is a
        // JSON string and otherwise gets an empty name. A ret node reads nothing beyond t.
        return type switch
        {
            "seq" => JsonSerializer.Deserialize<SeqNodeDto>(json, options)?.ToSeqNode(options),
            "par" => JsonSerializer.Deserialize<ParNodeDto>(json, options)?.ToParNode(options),
            "contact" => JsonSerializer.Deserialize<ContactNodeDto>(json, options)?.ToContactNode(),
            "coil" => JsonSerializer.Deserialize<CoilNodeDto>(json, options)?.ToCoilNode(),
            "cmp" => JsonSerializer.Deserialize<CmpNodeDto>(json, options)?.ToCmpNode(),
            "fb" => JsonSerializer.Deserialize<FbNodeDto>(json, options)?.ToFbNode(options),
            "call" => new CallNode { Fn = root.TryGetProperty("fn", out var fn) && fn.ValueKind == JsonValueKind.String ? fn.GetString() ?? string.Empty : string.Empty },
            "ret" => new RetNode(),
            _ => throw new JsonException($"Unknown RungNode type: {type}")
        };
    }

    /// <summary>
    /// Emits each listed subclass as an object holding its "t" discriminator and the same keys Read
    /// looks for. Enum fields are written by their ToString names, which Read's Enum.Parse accepts
    /// back because it ignores case.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, RungNode value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case SeqNode seq:
                writer.WriteStartObject();
                writer.WriteString("t", "seq");
                writer.WritePropertyName("nodes");
                // Serializing the List<RungNode> with the same options sends every child back
                // through this converter, which recurses down the tree.
                JsonSerializer.Serialize(writer, seq.Nodes, options);
                writer.WriteEndObject();
                break;
            case ParNode par:
                writer.WriteStartObject();
                writer.WriteString("t", "par");
                writer.WritePropertyName("nodes");
                JsonSerializer.Serialize(writer, par.Nodes, options);
                writer.WriteEndObject();
                break;
            case ContactNode contact:
                writer.WriteStartObject();
                writer.WriteString("t", "contact");
                writer.WriteString("var", contact.Var);
                writer.WriteString("mode", contact.Mode.ToString());
                writer.WriteEndObject();
                break;
            case CoilNode coil:
                writer.WriteStartObject();
                writer.WriteString("t", "coil");
                writer.WriteString("var", coil.Var);
                writer.WriteString("mode", coil.Mode.ToString());
                writer.WriteEndObject();
                break;
            case CmpNode cmp:
                writer.WriteStartObject();
                writer.WriteString("t", "cmp");
                writer.WriteString("op", cmp.Op.ToString());
                writer.WriteString("in1", cmp.In1);
                writer.WriteString("in2", cmp.In2);
                writer.WriteEndObject();
                break;
            case FbNode fb:
                writer.WriteStartObject();
                writer.WriteString("t", "fb");
                writer.WriteString("block", fb.Block);
                writer.WriteString("inst", fb.Inst);
                writer.WritePropertyName("pins");
                JsonSerializer.Serialize(writer, fb.Pins, options);
                // tbl is written only when present, so a node without a drum table round-trips
                // with Tbl still null.
                if (fb.Tbl is not null)
                {
                    writer.WritePropertyName("tbl");
                    JsonSerializer.Serialize(writer, fb.Tbl, options);
                }
                writer.WriteEndObject();
                break;
            case CallNode call:
                writer.WriteStartObject();
                writer.WriteString("t", "call");
                writer.WriteString("fn", call.Fn);
                writer.WriteEndObject();
                break;
            case RetNode:
                writer.WriteStartObject();
                writer.WriteString("t", "ret");
                writer.WriteEndObject();
                break;
        }
    }

    /// <summary>
    /// Children are captured as raw JsonElement values, so each one can be handed back to the
    /// serializer as a RungNode and dispatched by its own "t".
    /// </summary>
    private class SeqNodeDto
    {
        [JsonPropertyName("nodes")] public List<JsonElement> Nodes { get; set; } = new();

        public SeqNode ToSeqNode(JsonSerializerOptions options)
        {
            var node = new SeqNode();
            foreach (var nodeElement in Nodes)
            {
                // Deserializing as RungNode re-enters Read; a child that comes back null is
                // skipped, so the list holds no null entries.
                var child = JsonSerializer.Deserialize<RungNode>(nodeElement.GetRawText(), options);
                if (child is not null) node.Nodes.Add(child);
            }
            return node;
        }
    }

    private class ParNodeDto
    {
        [JsonPropertyName("nodes")] public List<JsonElement> Nodes { get; set; } = new();

        /// <summary>
        /// Handles children the same way as ToSeqNode but builds a ParNode instead.
        /// </summary>
        public ParNode ToParNode(JsonSerializerOptions options)
        {
            var node = new ParNode();
            foreach (var nodeElement in Nodes)
            {
                var child = JsonSerializer.Deserialize<RungNode>(nodeElement.GetRawText(), options);
                if (child is not null) node.Nodes.Add(child);
            }
            return node;
        }
    }

    private class ContactNodeDto
    {
        [JsonPropertyName("var")] public string Var { get; set; } = string.Empty;
        /// <summary>
        /// When mode is missing, the text "NO" is parsed. An unrecognised mode makes Enum.Parse
        /// throw, and the exception passes out of Read uncaught.
        /// </summary>
        [JsonPropertyName("mode")] public string Mode { get; set; } = "NO";

        public ContactNode ToContactNode() =>
            new() { Var = Var, Mode = Enum.Parse<ContactMode>(Mode, true) };
    }

    private class CoilNodeDto
    {
        [JsonPropertyName("var")] public string Var { get; set; } = string.Empty;
        /// <summary>
        /// A missing mode falls back to the text "simple", which is parsed case-insensitively like
        /// the contact mode.
        /// </summary>
        [JsonPropertyName("mode")] public string Mode { get; set; } = "simple";

        public CoilNode ToCoilNode() =>
            new() { Var = Var, Mode = Enum.Parse<CoilMode>(Mode, true) };
    }

    private class CmpNodeDto
    {
        /// <summary>
        /// A missing op falls back to "EQ". Enum.Parse also accepts numeric text, so "0" maps to
        /// whichever CmpOp member has the value 0.
        /// </summary>
        [JsonPropertyName("op")] public string Op { get; set; } = "EQ";
        [JsonPropertyName("in1")] public string In1 { get; set; } = string.Empty;
        [JsonPropertyName("in2")] public string In2 { get; set; } = string.Empty;

        public CmpNode ToCmpNode() =>
            new() { Op = Enum.Parse<CmpOp>(Op, true), In1 = In1, In2 = In2 };
    }

    private class FbNodeDto
    {
        [JsonPropertyName("block")] public string Block { get; set; } = string.Empty;
        [JsonPropertyName("inst")] public string Inst { get; set; } = string.Empty;
        [JsonPropertyName("pins")] public List<JsonElement> Pins { get; set; } = new();
        /// <summary>
        /// The drum table has no custom converter, so its pat and t lists are read as plain integer
        /// arrays.
        /// </summary>
        [JsonPropertyName("tbl")] public DrumTable? Tbl { get; set; }

        public FbNode ToFbNode(JsonSerializerOptions options)
        {
            // Block, Inst and Tbl are copied as read; only the pins need a second pass, because
            // each one is a polymorphic FbPin.
            var node = new FbNode { Block = Block, Inst = Inst, Tbl = Tbl };
            foreach (var pin in Pins)
            {
                // Each pin goes through FbPinConverter by way of the attribute on FbPin; null
                // results are dropped.
                var fbPin = JsonSerializer.Deserialize<FbPin>(pin.GetRawText(), options);
                if (fbPin is not null) node.Pins.Add(fbPin);
            }
            return node;
        }
    }
}
