/*
 * Describes a function block in YAML form. YamlDotNet aliases map each lower-case key onto these
 * properties, and every property starts with a default, so a file that omits a key still loads
 * with a usable value. FbFile is the root, and its Vars property groups variable lists by role.
 * The optional Code, Layout and Test sections stay null when the file leaves them out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace WhiskerPlc.Models;

/// <summary>
/// FB file root model.
/// This defines a function block that can be used in ladder logic.
/// </summary>
public class FbFile
{
    /// <summary>
    /// Defaults to "fb/1" when the file has no format key; nothing in this model checks the value.
    /// </summary>
    [YamlMember(Alias = "format")] public string Format { get; set; } = "fb/1";
    [YamlMember(Alias = "name")] public string Name { get; set; } = string.Empty;
    [YamlMember(Alias = "version")] public string Version { get; set; } = "1.0.0";
    [YamlMember(Alias = "namespace")] public string? Namespace { get; set; }
    /// <summary>
    /// Initialised to an empty FbVars, so a file without a vars section yields five empty lists
    /// rather than null.
    /// </summary>
    [YamlMember(Alias = "vars")] public FbVars Vars { get; set; } = new();
    [YamlMember(Alias = "code")] public FbCodeConfig? Code { get; set; }
    [YamlMember(Alias = "layout")] public FbLayoutConfig? Layout { get; set; }
    [YamlMember(Alias = "test")] public FbTestConfig? Test { get; set; }
}

/// <summary>
/// FB variable definitions.
/// </summary>
public class FbVars
{
    [YamlMember(Alias = "input")] public List<FbVarDefinition> Input { get; set; } = new();
    [YamlMember(Alias = "output")] public List<FbVarDefinition> Output { get; set; } = new();
    [YamlMember(Alias = "inout")] public List<FbVarDefinition> Inout { get; set; } = new();
    [YamlMember(Alias = "state")] public List<FbVarDefinition> State { get; set; } = new();
    [YamlMember(Alias = "temp")] public List<FbVarDefinition> Temp { get; set; } = new();
}

/// <summary>
/// FB variable definition.
/// </summary>
public class FbVarDefinition
{
    [YamlMember(Alias = "name")] public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A variable with no type key is read as BOOL.
    /// </summary>
    [YamlMember(Alias = "type")] public string Type { get; set; } = "BOOL";
    /// <summary>
    /// Typed as object so any YAML value can be held here; it is null when the key is absent.
    /// </summary>
    [YamlMember(Alias = "default")] public object? Default { get; set; }
    [YamlMember(Alias = "retain")] public bool Retain { get; set; } = false;
}

/// <summary>
/// FB code configuration (optional).
/// </summary>
public class FbCodeConfig
{
    [YamlMember(Alias = "kind")] public FbCodeKind Kind { get; set; } = FbCodeKind.lad;
    [YamlMember(Alias = "path")] public string Path { get; set; } = string.Empty;
}

/// <summary>
/// FB layout configuration (optional).
/// </summary>
public class FbLayoutConfig
{
    [YamlMember(Alias = "align")] public int Align { get; set; } = 4;
    [YamlMember(Alias = "explicit_offsets")] public bool ExplicitOffsets { get; set; } = false;
}

/// <summary>
/// FB test configuration (optional).
/// </summary>
public class FbTestConfig
{
    [YamlMember(Alias = "simulate_scan_ms")] public int SimulateScanMs { get; set; } = 10;
}
