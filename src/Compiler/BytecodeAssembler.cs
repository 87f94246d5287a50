/*
 * Turns lists of IL instructions into a flat byte array in two passes, and assigns each code block
 * the byte offset where it starts. In the first pass, Assemble walks the blocks in order, records
 * each label's byte offset in _labels, and lets EmitInstruction write each opcode and its operands
 * as little-endian 16-bit words. When an operand names a jump label, a zero placeholder is written
 * and its position is queued in _pendingRelocations. In the second pass, every queued placeholder
 * is overwritten with the label's resolved address. GetInstructionSize gives the byte size of each
 * opcode without emitting anything.
 */
using WhiskerPlc.Models;

namespace WhiskerPlc.Compiler;

/// <summary>
/// Assembler for converting IL instructions to bytecode.
/// </summary>
public class BytecodeAssembler
{
    /// <summary>
    /// Output buffer; its current Count is the byte offset of the next instruction to be emitted.
    /// </summary>
    private readonly List<byte> _bytecode = new();
    /// <summary>
    /// Maps a label name to the byte offset of the first byte of its instruction, including the
    /// synthetic `_block_&lt;Name&gt;` entries.
    /// </summary>
    private readonly Dictionary<string, int> _labels = new();
    /// <summary>
    /// Each entry holds the offset of a two-byte placeholder and the label that must be written
    /// there once every label is known.
    /// </summary>
    private readonly List<(int Position, string Target)> _pendingRelocations = new();

    /// <summary>
    /// Assembles the given code blocks into a single bytecode array. Each
    /// block's <see cref="ILCodeBlock.EntryPoint"/> is set to the byte offset
    /// at which its body begins; labelled JMP/CALL operands resolve against
    /// the same byte addresses.
    /// </summary>
    public byte[] Assemble(IEnumerable<ILCodeBlock> codeBlocks)
    {
        // The three collections are shared per instance and cleared here, so one assembler can run
        // many times, but calls must not overlap.
        _bytecode.Clear();
        _labels.Clear();
        _pendingRelocations.Clear();

        // Code-block boundaries are addressed by `_block_<Name>` so the
        // assembler can set EntryPoint for each one. First pass: emit
        // bytecode and record block offsets. Second: back-patch every
        // JMP / CALL operand against the now-complete label table.
        foreach (var codeBlock in codeBlocks)
        {
            _labels["_block_" + codeBlock.Name] = _bytecode.Count;
            // The block's entry point equals the offset of its first instruction, so a label on
            // that instruction resolves to the same address.
            codeBlock.EntryPoint = _bytecode.Count;
            foreach (var instr in codeBlock.Instructions)
            {
                if (!string.IsNullOrEmpty(instr.Label))
                {
                    // Records the offset before EmitInstruction grows the buffer, so the label
                    // points at the instruction's opcode word. Example: a label on an instruction
                    // after a 4-byte PUSH_CONST at offset 0 is bound to 4.
                    if (!_labels.TryAdd(instr.Label, _bytecode.Count))
                    {
                        throw new InvalidOperationException(
                            $"Label '{instr.Label}' is defined twice (program '{codeBlock.Name}')");
                    }
                }
                EmitInstruction(instr);
            }
        }

        // All blocks have been emitted at this point, so a jump can target a label defined later
        // or in another block. Any missing name stops assembly here.
        foreach (var (offset, target) in _pendingRelocations)
        {
            if (!_labels.TryGetValue(target, out var targetAddr))
                throw new InvalidOperationException($"Unresolved label: {target}");
            // The address is stored low byte first, matching EmitWord. Example: a target at 0x0104
            // becomes bytes 0x04, 0x01.
            _bytecode[offset] = (byte)(targetAddr & 0xFF);
            _bytecode[offset + 1] = (byte)((targetAddr >> 8) & 0xFF);
        }
        
        return _bytecode.ToArray();
    }

    /// <summary>
    /// Assembles a single code block.
    /// </summary>
    public byte[] AssembleSingle(ILCodeBlock codeBlock) => Assemble(new[] { codeBlock });
    
    private void EmitInstruction(ILInstruction instr)
    {
        // Every opcode takes a full 16-bit word, so even an instruction with no operands is 2
        // bytes long, as GetInstructionSize reports.
        EmitWord((byte)instr.OpCode);
        
        switch (instr.OpCode)
        {
            // No operands
            case OpCode.NOP:
            case OpCode.DUP:
            case OpCode.DROP:
            case OpCode.SWAP:
            case OpCode.AND:
            case OpCode.OR:
            case OpCode.XOR:
            case OpCode.NOT:
            case OpCode.ADD:
            case OpCode.SUB:
            case OpCode.MUL:
            case OpCode.DIV:
            case OpCode.MOD:
            case OpCode.NEG:
            case OpCode.EQ:
            case OpCode.NE:
            case OpCode.LT:
            case OpCode.LE:
            case OpCode.GT:
            case OpCode.GE:
            case OpCode.RET:
            case OpCode.FADD:
            case OpCode.FSUB:
            case OpCode.FMUL:
            case OpCode.FDIV:
            case OpCode.FNEG:
            case OpCode.FTOI:
            case OpCode.ITOF:
            case OpCode.FEQ:
            case OpCode.FNE:
            case OpCode.FLT:
            case OpCode.FLE:
            case OpCode.FGT:
            case OpCode.FGE:
            case OpCode.CVT_ITF:
            case OpCode.CVT_FTI:
            case OpCode.HALT:
                break;

            // Single 16-bit operand
            case OpCode.PUSH_CONST:
            case OpCode.LD_AI:
            case OpCode.LD_AQ:
            case OpCode.LD_MW:
            case OpCode.LD_MD:
            case OpCode.LD_MR:
            case OpCode.ST_AQ:
            case OpCode.ST_MW:
            case OpCode.ST_MD:
            case OpCode.ST_MR:
            case OpCode.FLD_MW:
            case OpCode.FST_MW:
                // The cast keeps the low 16 bits of the operand.
                EmitWord((ushort)instr.Operands[0]);
                break;
                
            // Bit and FB operations: two 16-bit operands
            case OpCode.LD_DI:
            case OpCode.LD_DQ:
            case OpCode.LD_MB:
            case OpCode.LD_FB:
            case OpCode.LD_MW_BIT:
            case OpCode.ST_DQ:
            case OpCode.ST_MB:
            case OpCode.ST_FB:
            case OpCode.ST_MW_BIT:
            case OpCode.FB_CALL:
            case OpCode.FB_LD_IN:
            case OpCode.FB_ST_IN:
            case OpCode.FB_LD_OUT:
            case OpCode.FB_ST_OUT:
                EmitWord((ushort)instr.Operands[0]);
                EmitWord((ushort)instr.Operands[1]);
                break;

            // 32-bit value as two 16-bit words
            case OpCode.PUSH_CONST32:
            case OpCode.FPUSH:
                EmitWord((ushort)instr.Operands[0]);
                // A 32-bit value given as two operands is emitted as written. A single operand is
                // split into its low word and then bits 16–31. Example: 0x12345678 becomes words
                // 0x5678, 0x1234, which are bytes 78 56 34 12.
                if (instr.Operands.Count > 1)
                {
                    EmitWord((ushort)instr.Operands[1]);
                }
                else
                {
                    // Split single operand into two parts
                    EmitWord((ushort)((instr.Operands[0] >> 16) & 0xFFFF));
                }
                break;

            // JMP/JZ/JNZ/CALL - labelled targets are patched at Assemble() time;
            // numeric-only operands are emitted inline.
            case OpCode.JMP:
            case OpCode.JZ:
            case OpCode.JNZ:
            case OpCode.CALL:
                // A named target takes priority over any numeric operand. Its placeholder position
                // is taken before the zero word is written, so it points at the operand, not the
                // opcode.
                if (!string.IsNullOrEmpty(instr.JumpTarget))
                {
                    _pendingRelocations.Add((_bytecode.Count, instr.JumpTarget));
                    EmitWord(0);
                }
                else if (instr.Operands.Count > 0)
                {
                    EmitWord((ushort)instr.Operands[0]);
                }
                else
                {
                    // With neither a target nor an operand, the jump still takes its 4 bytes,
                    // which keeps the layout in line with GetInstructionSize.
                    EmitWord(0);
                }
                break;

            default:
                throw new NotSupportedException($"Unknown opcode: {instr.OpCode}");
        }
    }

    private void EmitByte(byte b) => _bytecode.Add(b);
    private void EmitWord(ushort w)
    {
        _bytecode.Add((byte)(w & 0xFF));
        _bytecode.Add((byte)((w >> 8) & 0xFF));
    }
    private void EmitDWord(uint dw)
    {
        EmitWord((ushort)(dw & 0xFFFF));
        EmitWord((ushort)((dw >> 16) & 0xFFFF));
    }
    
    /// <summary>
    /// Gets the instruction size in bytes.
    /// </summary>
    public static int GetInstructionSize(OpCode opCode)
    {
        // The sizes here have to match what EmitInstruction writes: 2 bytes for the opcode plus 2
        // per operand word. Otherwise any offset computed from them would disagree with label
        // addresses.
        return opCode switch
        {
            // No operands - 2 bytes
            OpCode.NOP or OpCode.DUP or OpCode.DROP or OpCode.SWAP or
            OpCode.AND or OpCode.OR or OpCode.XOR or OpCode.NOT or
            OpCode.ADD or OpCode.SUB or OpCode.MUL or OpCode.DIV or OpCode.MOD or OpCode.NEG or
            OpCode.EQ or OpCode.NE or OpCode.LT or OpCode.LE or OpCode.GT or OpCode.GE or OpCode.RET or
            OpCode.FADD or OpCode.FSUB or OpCode.FMUL or OpCode.FDIV or OpCode.FNEG or
            OpCode.FTOI or OpCode.ITOF or
            OpCode.FEQ or OpCode.FNE or OpCode.FLT or OpCode.FLE or OpCode.FGT or OpCode.FGE or
            OpCode.CVT_ITF or OpCode.CVT_FTI or OpCode.HALT => 2,
            
            // Single 16-bit operand - 4 bytes
            OpCode.PUSH_CONST or OpCode.LD_AI or OpCode.LD_AQ or OpCode.LD_MW or OpCode.LD_MD or OpCode.LD_MR or
            OpCode.ST_AQ or OpCode.ST_MW or OpCode.ST_MD or OpCode.ST_MR or
            OpCode.JMP or OpCode.JZ or OpCode.JNZ or OpCode.CALL or
            OpCode.FLD_MW or OpCode.FST_MW => 4,
            
            // Bit operations and FB operands - 6 bytes (2 words)
            OpCode.LD_DI or OpCode.LD_DQ or OpCode.LD_MB or OpCode.LD_FB or OpCode.LD_MW_BIT or
            OpCode.ST_DQ or OpCode.ST_MB or OpCode.ST_FB or OpCode.ST_MW_BIT or
            OpCode.FB_CALL or OpCode.FB_LD_IN or OpCode.FB_ST_IN or OpCode.FB_LD_OUT or OpCode.FB_ST_OUT or
            OpCode.FPUSH => 6,
            
            // Two 16-bit operands - 6 bytes
            OpCode.PUSH_CONST32 => 6,
            
            _ => throw new NotSupportedException($"Unknown opcode: {opCode}")
        };
    }
}
