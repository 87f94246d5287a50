using WhiskerPlc.Models;

namespace WhiskerPlc.Compiler;

/// <summary>FB type definition info stored by the compiler.</summary>
public class FbTypeDefinition
{
    public string Name { get; set; } = string.Empty;
    public string? Namespace { get; set; }
    /// <summary>
    /// The lists start empty rather than null, so callers can append without a null check.
    /// </summary>
    public List<FbVarInfo> InputVars { get; set; } = [];
    public List<FbVarInfo> OutputVars { get; set; } = [];
    public List<FbVarInfo> InoutVars { get; set; } = [];
    public List<FbVarInfo> StateVars { get; set; } = [];
    public int StateSize { get; set; }
    /// <summary>Source definition of the FB type.</summary>
    public FbFile? SourceDefinition { get; set; }
    /// <summary>Index of this FB type.</summary>
    public int TypeIndex { get; set; }
}

public class FbVarInfo
{
    public string Name { get; set; } = string.Empty;
    public DataType DataType { get; set; } = DataType.Bool;
    public int Offset { get; set; } // Byte offset within FB state or data area
    public object? DefaultValue { get; set; }
}

/// <summary>An instantiated FB with its state in the base data area.</summary>
public class FbInstance
{
    public string Name { get; set; } = string.Empty;
    public FbTypeDefinition? Type { get; set; }
    public int StateOffset { get; set; } // Byte offset in Data[] for FB state block
    public int InstanceIndex { get; set; } // Index in FbInstances
}

/// <summary>A mapped I/O point: field device tag → base MW address.</summary>
public class IoPointMapping
{
    public string Name { get; set; } = string.Empty;   // Declaration name
    public int DeviceIndex { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public bool IsOutput { get; set; }                  // true = TO, false = FROM
    public byte MbTable { get; set; }
    /// <summary>
    /// Raw byte code, distinct from the DataType enum used by FbVarInfo and Symbol.
    /// </summary>
    public byte DataType { get; set; }
    public ushort MbAddress { get; set; }
    /// <summary>
    /// A new mapping covers one unit, not zero.
    /// </summary>
    public ushort MbCount { get; set; } = 1;
    /// <summary>
    /// Defaults to all sixteen bits set, so every bit passes until a narrower mask is assigned.
    /// </summary>
    public ushort Mask { get; set; } = 0xFFFF;
    public MemoryArea Arena { get; set; }
    /// <summary>
    /// Being a ushort, the offset is limited to 0–65535.
    /// </summary>
    public ushort ArenaOffset { get; set; }
    public byte BitOffset { get; set; }
    public ushort PollMs { get; set; }
}
