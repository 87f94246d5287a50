/*
 * Defines the one-byte instruction codes and the memory area names the compiler uses.
 */
namespace WhiskerPlc.Compiler;

/// <summary>
/// With byte as the underlying type, each code is exactly one byte, and related codes share a high
/// nibble: for example, loads are 0x10 to 0x19 and stores are 0x20 to 0x27.
/// </summary>
public enum OpCode : byte
{
    /// <summary>
    /// Explicit values fix each code's byte, so reordering members in source does not change them.
    /// </summary>
    NOP        = 0x00,
    PUSH_CONST = 0x01,
    PUSH_CONST32 = 0x02,
    DUP        = 0x03,
    DROP       = 0x04,
    SWAP       = 0x05,

    LD_DI      = 0x10,
    LD_DQ      = 0x11,
    LD_AI      = 0x12,
    LD_AQ      = 0x13,
    LD_MB      = 0x14,
    LD_MW      = 0x15,
    LD_MD      = 0x16,
    LD_MR      = 0x17,
    LD_FB      = 0x18,
    LD_MW_BIT  = 0x19,

    ST_DQ      = 0x20,
    ST_AQ      = 0x21,
    ST_MB      = 0x22,
    ST_MW      = 0x23,
    ST_MD      = 0x24,
    ST_MR      = 0x25,
    ST_FB      = 0x26,
    ST_MW_BIT  = 0x27,

    AND        = 0x30,
    OR         = 0x31,
    XOR        = 0x32,
    NOT        = 0x33,

    ADD        = 0x40,
    SUB        = 0x41,
    MUL        = 0x42,
    DIV        = 0x43,
    MOD        = 0x44,
    NEG        = 0x45,

    EQ         = 0x50,
    NE         = 0x51,
    LT         = 0x52,
    LE         = 0x53,
    GT         = 0x54,
    GE         = 0x55,

    JMP        = 0x60,
    JZ         = 0x61,
    JNZ        = 0x62,
    CALL       = 0x63,
    RET        = 0x64,

    FB_CALL    = 0x70,
    FB_LD_IN   = 0x71,
    FB_ST_IN   = 0x72,
    FB_LD_OUT  = 0x73,
    FB_ST_OUT  = 0x74,

    // Floating-point opcodes
    FPUSH      = 0x80,
    FADD       = 0x81,
    FSUB       = 0x82,
    FMUL       = 0x83,
    FDIV       = 0x84,
    FNEG       = 0x85,
    FTOI       = 0x86,
    ITOF       = 0x87,
    FEQ        = 0x88,
    FNE        = 0x89,
    FLT        = 0x8A,
    FLE        = 0x8B,
    FGT        = 0x8C,
    FGE        = 0x8D,
    FLD_MW     = 0x8E,
    FST_MW     = 0x8F,
    
    // Type conversion
    CVT_ITF    = 0x90, // Int to Float conversion
    CVT_FTI    = 0x91, // Float to Int conversion

    /// <summary>
    /// HALT takes 0xFF, the highest byte value, apart from every group.
    /// </summary>
    HALT       = 0xFF
}

/// <summary>
/// Values are not given here, so DI is 0 and FbState is 10; inserting or reordering members shifts
/// every later number.
/// </summary>
public enum MemoryArea
{
    DI, DQ, AI, AQ,
    Mb, Mw, Md, Mf, Mr,
    Local, FbState
}
