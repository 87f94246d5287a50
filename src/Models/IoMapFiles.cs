/*
 * Models the YAML that lists IO points and the devices and serial ports they read from. IoMapFile
 * holds optional serial port settings keyed by name, an optional device list, and four lists of
 * IoPoint for digital and analog inputs and outputs. Each point's optional IoSource gives a device
 * string, a register table, an address and optional bit, poll and mask values. IoDevice repeats
 * the serial settings as nullable fields and exposes Resolved properties that substitute the same
 * defaults IoPort uses, plus helpers that classify its type text and PLC family.
 */
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace WhiskerPlc.Models;

/// <summary>
/// IO mapping file root model.
/// </summary>
public class IoMapFile
{
    [YamlMember(Alias = "format")] public string Format { get; set; } = "iomap/1";
    
    /// <summary>
    /// Null, not empty, when the file has no ports key, and the same holds for Devices below, so
    /// both need a null check before use.
    /// </summary>
    [YamlMember(Alias = "ports")] 
    public Dictionary<string, IoPort>? Ports { get; set; }
    
    [YamlMember(Alias = "devices")] 
    public List<IoDevice>? Devices { get; set; }
    
    [YamlMember(Alias = "digital_inputs")] public List<IoPoint> DigitalInputs { get; set; } = new();
    [YamlMember(Alias = "digital_outputs")] public List<IoPoint> DigitalOutputs { get; set; } = new();
    [YamlMember(Alias = "analogs_in")] public List<IoPoint> AnalogsIn { get; set; } = new();
    [YamlMember(Alias = "analogs_out")] public List<IoPoint> AnalogsOut { get; set; } = new();
}

/// <summary>
/// Serial port configuration.
/// </summary>
public class IoPort
{
    [YamlMember(Alias = "type")] public string Type { get; set; } = "rtu";
    /// <summary>UART index.</summary>
    [YamlMember(Alias = "uart")] public int? Uart { get; set; }
    [YamlMember(Alias = "baud")] public int Baud { get; set; } = 9600;
    [YamlMember(Alias = "parity")] public string Parity { get; set; } = "none";
    /// <summary>
    /// The YAML keys here are camelCase (stopBits, dataBits), unlike the snake_case keys used for
    /// the point lists.
    /// </summary>
    [YamlMember(Alias = "stopBits")] public int StopBits { get; set; } = 1;
    [YamlMember(Alias = "dataBits")] public int DataBits { get; set; } = 8;
}

/// <summary>
/// IO device configuration.
/// </summary>
public class IoDevice
{
    [YamlMember(Alias = "name")] public string Name { get; set; } = string.Empty;
    [YamlMember(Alias = "port")] public string? PortRef { get; set; }
    [YamlMember(Alias = "type")] public string? Type { get; set; }
    /// <summary>UART index — same indexing as <see cref="IoPort.Uart"/>.</summary>
    [YamlMember(Alias = "uart")] public int? Uart { get; set; }
    [YamlMember(Alias = "baud")] public int? Baud { get; set; }
    [YamlMember(Alias = "parity")] public string? Parity { get; set; }
    [YamlMember(Alias = "stopBits")] public int? StopBits { get; set; }
    [YamlMember(Alias = "dataBits")] public int? DataBits { get; set; }
    [YamlMember(Alias = "slaveId")] public int SlaveId { get; set; } = 1;
    [YamlMember(Alias = "ip")] public string? Ip { get; set; }
    [YamlMember(Alias = "tcpPort")] public int TcpPort { get; set; } = 502;
    [YamlMember(Alias = "timeout")] public int Timeout { get; set; } = 1000;
    [YamlMember(Alias = "retries")] public int Retries { get; set; } = 3;
    [YamlMember(Alias = "tls")] public bool Tls { get; set; }

    /// <summary>
    /// Case-insensitive match against two spellings; a null Type gives false, as string.Equals does
    /// when only one argument is null.
    /// </summary>
    internal bool IsArenaTcp =>
        string.Equals(Type, "arenatcp", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Type, "arena_tcp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same two-spelling, case-insensitive test as IsArenaTcp, applied to the EtherNet/IP type
    /// names.
    /// </summary>
    internal bool IsEthernetIp =>
        string.Equals(Type, "ethernetip", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Type, "ethernet_ip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// EtherNet/IP PLC type classification.
    /// </summary>
    [YamlMember(Alias = "plc_type")] public string? PlcType { get; set; }

    /// <summary>
    /// CIP path override for EtherNet/IP devices.
    /// </summary>
    [YamlMember(Alias = "cip_path")] public string? CipPath { get; set; }

    /// <summary>
    /// Polling interval in milliseconds for EtherNet/IP devices.
    /// </summary>
    [YamlMember(Alias = "poll_ms")] public int PollMs { get; set; }

    /// <summary>
    /// Maps PlcType to a one-byte family number after trimming and lower-casing it. " Micro850 "
    /// becomes "micro850" and yields 1, and "SLC" yields 3. Null, blank or any unlisted name falls
    /// through to 0.
    /// </summary>
    internal byte PlcFamilyCode => (PlcType ?? "").Trim().ToLowerInvariant() switch
    {
        "micro800" or "micro820" or "micro830" or "micro850" or "micro870" => 1,
        "micrologix" => 2,
        "slc500" or "slc" => 3,
        "plc5" => 4,
        "logixpccc" => 5,
        "omron" => 6,
        _ => 0
    };

    /// <summary>
    /// Each Resolved property returns the YAML value when set and otherwise the same default IoPort
    /// declares. A device without its own serial settings therefore reads as rtu, 9600 baud, no
    /// parity, 1 stop bit and 8 data bits.
    /// </summary>
    internal string ResolvedType => Type ?? "rtu";
    internal int ResolvedBaud => Baud ?? 9600;
    internal string ResolvedParity => Parity ?? "none";
    internal int ResolvedStopBits => StopBits ?? 1;
    internal int ResolvedDataBits => DataBits ?? 8;

    /// <summary>
    /// YamlIgnore keeps these three offsets out of the file in both directions; they stay 0 until
    /// something outside the YAML load assigns them.
    /// </summary>
    [YamlIgnore] internal ushort HealthCommOkOffset { get; set; }
    [YamlIgnore] internal ushort HealthCommAgeOffset { get; set; }
    [YamlIgnore] internal ushort HealthErrorTypeOffset { get; set; }
}

/// <summary>
/// IO point configuration.
/// </summary>
public class IoPoint
{
    [YamlMember(Alias = "name")] public string Name { get; set; } = string.Empty;
    [YamlMember(Alias = "src")] public IoSource? Source { get; set; }
    [YamlMember(Alias = "enabled")] public bool Enabled { get; set; } = true;
}

/// <summary>
/// IO source configuration.
/// </summary>
public class IoSource
{
    [YamlMember(Alias = "device")] public string Device { get; set; } = string.Empty;
    [YamlMember(Alias = "type")] public string Type { get; set; } = "int16";
    [YamlMember(Alias = "table")] public string Table { get; set; } = "holding";
    [YamlMember(Alias = "addr")] public int Address { get; set; }
    /// <summary>
    /// Null when the file gives no bit, which keeps "no bit" distinct from bit 0.
    /// </summary>
    [YamlMember(Alias = "bit")] public int? Bit { get; set; }
    [YamlMember(Alias = "poll")] public int? PollMs { get; set; }
    [YamlMember(Alias = "mask")] public int? Mask { get; set; }
}
