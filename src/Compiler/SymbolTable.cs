using WhiskerPlc.Models;

namespace WhiskerPlc.Compiler;

/// <summary>A symbol in the symbol table.</summary>
public class Symbol
{
    public string Name { get; set; } = string.Empty;
    public string QualifiedName { get; set; } = string.Empty;
    public DataType DataType { get; set; } = DataType.Bool;
    public MemoryArea Area { get; set; }
    public int Offset { get; set; }
    public int BitOffset { get; set; }
    public bool IsRetain { get; set; }
    public bool IsSystemGenerated { get; set; }
    public object? InitialValue { get; set; }
    /// <summary>FB qualified name like "FB_Motor.M1", or null for base.</summary>
    public string? Scope { get; set; }

    /// <summary>
    /// With Offset 4 and BitOffset 2 this ends in ":4.2"; the bit part is printed for every type,
    /// not only Bool.
    /// </summary>
    public override string ToString() => $"{QualifiedName}: {DataType} @ {Area}:{Offset}.{BitOffset}";

    /// <summary>Slave Holding Register address, or null if not exposed.</summary>
    public int? ModbusHr { get; set; }
    /// <summary>Slave Coil address, or null if not exposed.</summary>
    public int? ModbusCoil { get; set; }

    /// <summary>Whether the variable is exposed as an EtherNet/IP CIP tag.</summary>
    public bool CipExposed { get; set; }
    /// <summary>
    /// Set independently of CipExposed; nothing here keeps it false for an unexposed tag.
    /// </summary>
    public bool CipWriteable { get; set; }
    /// <summary>CIP tag name.</summary>
    public string? CipName { get; set; }
}
