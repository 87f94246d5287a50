/*
 * Lists data types by name; values follow declaration order from zero.
 */
namespace WhiskerPlc.Compiler;

public enum BaseDataType
{
    BOOL,
    BYTE,
    WORD,
    DWORD,
    LWORD,
    SINT,
    INT,
    DINT,
    LINT,
    USINT,
    UINT,
    UDINT,
    ULINT,
    REAL,
    LREAL,
    TIME,
    STRING
}
