/*
 * Describes a variable's type for the compiler: a base type, whether it spans an array range, and
 * the byte sizes derived from both. FromString maps a case-insensitive type name to a
 * BaseDataType, looks up its per-element size, and passes optional bounds to the private
 * constructor, which decides array-ness and computes TotalSize once. The static properties return
 * a new scalar instance on each access, for every base type except STRING. The Is* properties
 * classify the base type, and ToString renders arrays in ARRAY[..] OF form.
 */
using System;

namespace WhiskerPlc.Compiler;

/// <summary>
/// CODESYS-compatible data type that can represent scalars, strings, and arrays.
/// </summary>
public class DataType
{
    public BaseDataType BaseType { get; }
    public bool IsArray { get; }
    /// <summary>
    /// ArrayLo and ArrayHi keep whatever bounds were passed, even when IsArray is false; scalars
    /// built without bounds hold 0 and -1.
    /// </summary>
    public int ArrayLo { get; }
    public int ArrayHi { get; }
    public int ElementSize { get; }   // bytes per element (or for STRING, the fixed max length)
    public int TotalSize { get; }     // total bytes (element size * array size, or string max length)

    private DataType(BaseDataType baseType, int elementSize, int lo = 0, int hi = -1)
    {
        BaseType = baseType;
        ElementSize = elementSize;
        // An array exists only when hi >= lo, so the default bounds 0 and -1 make a scalar, and so
        // do any bounds with hi below lo.
        IsArray = hi >= lo;
        ArrayLo = lo;
        ArrayHi = hi;
        // Example: ARRAY[1..10] OF INT gives 2 * (10 - 1 + 1) = 20 bytes, and ARRAY[0..3] OF
        // STRING gives 4 * 256 = 1024 bytes.
        TotalSize = IsArray ? elementSize * (hi - lo + 1) : elementSize;
    }

    public static DataType FromString(string typeName, int? arrayLo = null, int? arrayHi = null)
    {
        var baseType = ParseBaseType(typeName);
        var elementSize = GetBaseTypeSize(baseType);

        // Both bounds are required; if only one is supplied it is ignored and a scalar is
        // returned.
        if (arrayLo.HasValue && arrayHi.HasValue)
        {
            return new DataType(baseType, elementSize, arrayLo.Value, arrayHi.Value);
        }
        return new DataType(baseType, elementSize);
    }

    // ---- New instances for common types ----
    public static DataType Bool => new(BaseDataType.BOOL, 1);
    public static DataType Byte => new(BaseDataType.BYTE, 1);
    public static DataType Word => new(BaseDataType.WORD, 2);
    public static DataType DWord => new(BaseDataType.DWORD, 4);
    public static DataType LWord => new(BaseDataType.LWORD, 8);
    public static DataType SInt => new(BaseDataType.SINT, 1);
    public static DataType Int => new(BaseDataType.INT, 2);
    public static DataType DInt => new(BaseDataType.DINT, 4);
    public static DataType LInt => new(BaseDataType.LINT, 8);
    public static DataType USInt => new(BaseDataType.USINT, 1);
    public static DataType UInt => new(BaseDataType.UINT, 2);
    public static DataType UDInt => new(BaseDataType.UDINT, 4);
    public static DataType ULInt => new(BaseDataType.ULINT, 8);
    public static DataType Real => new(BaseDataType.REAL, 4);
    public static DataType LReal => new(BaseDataType.LREAL, 8);
    public static DataType Time => new(BaseDataType.TIME, 4);

    /// <summary>
    /// Matching ignores case, so "int" and "Int" both give INT; any other name throws
    /// ArgumentException with that name in its message.
    /// </summary>
    private static BaseDataType ParseBaseType(string typeName) =>
        typeName.ToUpperInvariant() switch
        {
            "BOOL" => BaseDataType.BOOL,
            "BYTE" => BaseDataType.BYTE,
            "WORD" => BaseDataType.WORD,
            "DWORD" => BaseDataType.DWORD,
            "LWORD" => BaseDataType.LWORD,
            "SINT" => BaseDataType.SINT,
            "INT" => BaseDataType.INT,
            "DINT" => BaseDataType.DINT,
            "LINT" => BaseDataType.LINT,
            "USINT" => BaseDataType.USINT,
            "UINT" => BaseDataType.UINT,
            "UDINT" => BaseDataType.UDINT,
            "ULINT" => BaseDataType.ULINT,
            "REAL" => BaseDataType.REAL,
            "LREAL" => BaseDataType.LREAL,
            "TIME" => BaseDataType.TIME,
            "STRING" => BaseDataType.STRING,
            _ => throw new ArgumentException($"Unknown data type: {typeName}")
        };

    private static int GetBaseTypeSize(BaseDataType type) =>
        type switch
        {
            BaseDataType.BOOL => 1,
            BaseDataType.BYTE => 1,
            BaseDataType.WORD => 2,
            BaseDataType.DWORD => 4,
            BaseDataType.LWORD => 8,
            BaseDataType.SINT => 1,
            BaseDataType.INT => 2,
            BaseDataType.DINT => 4,
            BaseDataType.LINT => 8,
            BaseDataType.USINT => 1,
            BaseDataType.UINT => 2,
            BaseDataType.UDINT => 4,
            BaseDataType.ULINT => 8,
            BaseDataType.REAL => 4,
            BaseDataType.LREAL => 8,
            BaseDataType.TIME => 4,
            BaseDataType.STRING => 256, // fixed 256-byte string
            _ => throw new ArgumentException($"Unknown type: {type}")
        };

    public bool IsFloatingPoint =>
        BaseType is BaseDataType.REAL or BaseDataType.LREAL;

    /// <summary>
    /// Only the four signed integer types count, so REAL and LREAL report false here.
    /// </summary>
    public bool IsSigned =>
        BaseType is BaseDataType.SINT or BaseDataType.INT or BaseDataType.DINT or BaseDataType.LINT;

    /// <summary>
    /// Anything that is not floating point, BOOL or STRING counts, so the unsigned types, the
    /// bit-string types and TIME are all integers.
    /// </summary>
    public bool IsInteger =>
        !IsFloatingPoint
        && BaseType != BaseDataType.BOOL
        && BaseType != BaseDataType.STRING;

    public override string ToString()
    {
        if (IsArray)
        {
            // Example: INT with bounds 1 and 10 prints as ARRAY[1..10] OF INT; the element size is
            // not shown.
            return $"ARRAY[{ArrayLo}..{ArrayHi}] OF {BaseType}";
        }
        return BaseType.ToString();
    }
}
