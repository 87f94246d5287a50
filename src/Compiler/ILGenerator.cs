/*
 * Models emitted IL as blocks of instructions, each an opcode with integer operands plus an
 * optional comment, label and named jump target. ILCodeBlock appends instructions in order, so an
 * instruction's index in Instructions is its address, which CurrentAddress reports before the next
 * append.
 */
using System.Collections.Generic;

namespace WhiskerPlc.Compiler;

/// <summary>
/// A single Intermediate Language (IL) instruction.
/// </summary>
public class ILInstruction
{
    public OpCode OpCode { get; set; }
    public List<int> Operands { get; set; } = new();
    public string? Comment { get; set; }
    public string? Label { get; set; }
    public string? JumpTarget { get; set; }

    public ILInstruction(OpCode opCode, params int[] operands)
    {
        OpCode = opCode;
        Operands.AddRange(operands);
    }

    public override string ToString()
    {
        // Unlabelled lines get a four-space indent instead, so NOP with operands 1 and 2 and
        // comment x prints as "    NOP 1, 2 ; x".
        var label = Label != null ? $"{Label}: " : "    ";
        var opCode = OpCode.ToString();
        var operands = Operands.Count > 0 ? " " + string.Join(", ", Operands) : "";
        var comment = Comment != null ? $" ; {Comment}" : "";
        return $"{label}{opCode}{operands}{comment}";
    }
}

/// <summary>
/// A block of IL instructions representing a function or POU body.
/// </summary>
public class ILCodeBlock
{
    public string Name { get; set; } = string.Empty;
    public List<ILInstruction> Instructions { get; set; } = new();
    public int EntryPoint { get; set; }

    public void Add(OpCode opCode, params int[] operands)
    {
        Instructions.Add(new ILInstruction(opCode, operands));
    }

    public void AddWithComment(OpCode opCode, string comment, params int[] operands)
    {
        Instructions.Add(new ILInstruction(opCode, operands) { Comment = comment });
    }

    public void AddLabel(string label)
    {
        // The label goes on the last emitted instruction; on an empty block the call does nothing
        // and the label is lost, whereas AddLabelTarget appends a NOP that carries it.
        if (Instructions.Count > 0)
        {
            Instructions[^1].Label = label;
        }
    }

    public void AddJump(OpCode opCode, string targetLabel, string? comment = null)
    {
        // The target is stored by name in JumpTarget, not as an operand, and is not checked
        // against any existing label.
        Instructions.Add(new ILInstruction(opCode) { JumpTarget = targetLabel, Comment = comment });
    }

    public void AddLabelTarget(string label)
    {
        Instructions.Add(new ILInstruction(OpCode.NOP) { Label = label });
    }

    /// <summary>
    /// Equals the index the next appended instruction will take.
    /// </summary>
    public int CurrentAddress => Instructions.Count;
}
