/*
 * Declares option enums for the models; three carry a JSON string converter, so they serialize by
 * member name.
 */
using System.Text.Json.Serialization;

namespace WhiskerPlc.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CoilMode
{
    simple,
    set,
    reset,
    neg
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CmpOp
{
    EQ,
    NE,
    GT,
    GE,
    LT,
    LE
}

/// <summary>
/// Without that attribute, this enum and the three after it serialize as numbers by default.
/// </summary>
public enum EdgeType
{
    Rising,
    Falling,
    Both
}

public enum FbCodeKind
{
    st,
    lad,
    il,
    plcopen
}

public enum TaskType
{
    Cyclic,
    Event,
    Freewheel
}

public enum VariableClass
{
    VAR,
    VAR_RETAIN,
    VAR_PERSISTENT,
    CONST
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ContactMode
{
    NO,
    NC,
    P,
    N
}
