using YamlDotNet.Serialization;

namespace WhiskerPlc.Models;

/// <summary>
/// Root of the project YAML. Each key is the property's alias, and a key left out keeps the
/// initializer shown here.
/// </summary>
public class ProjectFile
{
    [YamlMember(Alias = "format")]
    public string Format { get; set; } = "plcproj/1";
    
    [YamlMember(Alias = "name")]
    public string Name { get; set; } = string.Empty;
    
    [YamlMember(Alias = "version")]
    public string Version { get; set; } = "0.1.0";
    
    [YamlMember(Alias = "target")]
    public TargetConfig Target { get; set; } = new();

    [YamlMember(Alias = "target_hdl")]
    public string? TargetHdl { get; set; }

    /// <summary>
    /// Null when "cip_server" is absent. WriteCipMap then records the tag server as disabled but
    /// still writes the map.
    /// </summary>
    [YamlMember(Alias = "cip_server")]
    public CipServerConfig? CipServer { get; set; }

    [YamlMember(Alias = "allow_undeclared")]
    public bool AllowUndeclared { get; set; }
}

public class CipServerConfig
{
    [YamlMember(Alias = "enabled")]
    public bool Enabled { get; set; }
}

/// <summary>
/// OutputWriter copies these only into app.meta.json. Its binary files come from BinaryWriter,
/// which always writes little-endian whatever Endian says.
/// </summary>
public class TargetConfig
{
    [YamlMember(Alias = "vm_abi")]
    public string VmAbi { get; set; } = "ilvm/1";
    
    [YamlMember(Alias = "word_size")]
    public int WordSize { get; set; } = 32;
    
    [YamlMember(Alias = "endian")]
    public string Endian { get; set; } = "little";
}

public class SymbolsFile
{
    [YamlMember(Alias = "format")]
    public string Format { get; set; } = "symbols/1";

    [YamlMember(Alias = "globals")]
    public List<SymbolDefinition> Globals { get; set; } = new();
}

/// <summary>
/// One global from symbols.yaml. The nullable *Raw flags keep "not set" apart from false, so the
/// defaults in ModbusExposed, CipExposed and CipWriteable can apply.
/// </summary>
public class SymbolDefinition
{
    [YamlMember(Alias = "name")]
    public string Name { get; set; } = string.Empty;

    [YamlMember(Alias = "class")]
    public VariableClass Class { get; set; }

    [YamlMember(Alias = "type")]
    public string Type { get; set; } = "BOOL";

    [YamlMember(Alias = "init")]
    public object? Init { get; set; }

    [YamlMember(Alias = "at")]
    public string? At { get; set; }

    [YamlMember(Alias = "address")]
    public string? Address { get; set; }

    [YamlMember(Alias = "description")]
    public string? Description { get; set; }

    [YamlMember(Alias = "msh")]
    public int? ModbusHr { get; set; }

    [YamlMember(Alias = "msc")]
    public int? ModbusCoil { get; set; }

    [YamlMember(Alias = "mse")]
    public bool? ModbusExposedRaw { get; set; }

    [YamlMember(Alias = "cse")]
    public bool? CipExposedRaw { get; set; }

    [YamlMember(Alias = "csw")]
    public bool? CipWriteableRaw { get; set; }

    /// <summary>
    /// The name to publish on CIP under. Optional.
    /// </summary>
    [YamlMember(Alias = "cipn")]
    public string? CipName { get; set; }

    /// <summary>
    /// The name of the TCP device this symbol is bound to. Omitted = the global I/O arena.
    /// </summary>
    [YamlMember(Alias = "atcp")]
    public string? ArenaTcpDevice { get; set; }

    /// <summary>
    /// Optional override for the source IP the TCP block is sent out of.
    /// </summary>
    [YamlMember(Alias = "atcpsa")]
    public string? ArenaTcpSourceAddress { get; set; }

    /// <summary>
    /// True for system-managed symbols rather than user-declared ones.
    /// </summary>
    [YamlMember(Alias = "system")]
    public bool System { get; set; } = false;

    /// <summary>
    /// Whether this arena-backed symbol is exposed on the Modbus TCP server.
    /// Unset in symbols.yaml means exposed so older authored symbols keep working.
    /// </summary>
    public bool ModbusExposed => ModbusExposedRaw ?? true;

    /// <summary>
    /// Whether this arena-backed symbol is exposed on the CIP server.
    /// Unset in symbols.yaml means exposed so older authored symbols keep working.
    /// </summary>
    public bool CipExposed => CipExposedRaw ?? true;

    /// <summary>
    /// Whether this arena-backed symbol accepts CIP writes. Unset means read-only.
    /// </summary>
    public bool CipWriteable => CipWriteableRaw ?? false;

    /// <summary>
    /// Convenience: the address string to actually use for arena binding,
    /// preferring <see cref="Address"/> over <see cref="At"/>.
    /// Returns null if neither is set.
    /// </summary>
    public string? EffectiveAddress => Address ?? At;
}

public class TasksFile
{
    [YamlMember(Alias = "format")]
    public string Format { get; set; } = "tasks/1";

    [YamlMember(Alias = "tasks")]
    public List<TaskDefinition> Tasks { get; set; } = new();
}

public class TaskDefinition
{
    [YamlMember(Alias = "name")]
    public string Name { get; set; } = string.Empty;

    [YamlMember(Alias = "type")]
    public TaskType Type { get; set; }

    /// <summary>
    /// Written to tasks.tbl as an unsigned 32-bit value, so a negative period wraps to a large
    /// number.
    /// </summary>
    [YamlMember(Alias = "period_ms")]
    public int PeriodMs { get; set; }

    /// <summary>
    /// Stored in a single byte in tasks.tbl: only 0-255 survive, and 300 is written as 44.
    /// </summary>
    [YamlMember(Alias = "priority")]
    public int Priority { get; set; } = 1;

    [YamlMember(Alias = "first_run")]
    public bool FirstRun { get; set; }

    [YamlMember(Alias = "event")]
    public EventConfig? Event { get; set; }

    [YamlMember(Alias = "programs")]
    public List<string> Programs { get; set; } = new();
}

/// <summary>
/// Read only for event tasks. Arena must be DI, DQ or MB, ignoring case and surrounding spaces, or
/// WriteTasksTable throws. Index and DebounceMs are each written as 16 bits.
/// </summary>
public class EventConfig
{
    [YamlMember(Alias = "index")]
    public int Index { get; set; }

    [YamlMember(Alias = "arena")]
    public string Arena { get; set; } = string.Empty;

    [YamlMember(Alias = "edge")]
    public EdgeType Edge { get; set; }

    [YamlMember(Alias = "debounce_ms")]
    public int DebounceMs { get; set; }
}
