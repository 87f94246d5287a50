using System;
using System.Collections.Generic;
using System.Linq;
using WhiskerPlc.Models;

namespace WhiskerPlc.Compiler;

public class LadderCodeGen
{
    private readonly SymbolTableBuilder _symbols;
    private int _labelCounter = 0;
    
    // Map VAR names to FB instances
    private readonly Dictionary<string, FbInstance> _fbInstances = new();

    // Names the program being scanned declares as FB instances
    private HashSet<string> _declaredFbInstances = new();
    
    // Current generated code
    private ILCodeBlock _code = new ILCodeBlock();
    private string _currentProgram = string.Empty;

    /// <summary>
    /// Maps common pin-name aliases onto the standard IEC block pins:
    /// IN on counters (CU/CD) and edge triggers (CLK), and the S/S1/R/R1
    /// spellings on the SR and RS bistables.
    /// </summary>
    private static string NormalizePinName(string name, string block)
    {
        // Names match case-insensitively. An unmapped name is returned as given, not upper-cased.
        string upper = name.ToUpperInvariant();
        string b = block.ToUpperInvariant();

        // Counters: IN is the usual alias for the count pin.
        if (b == "CTU" && upper == "IN")
            return "CU";
        if (b == "CTD" && upper == "IN")
            return "CD";

        // Edge triggers: IN is the usual alias for CLK.
        if (b == "R_TRIG" || b == "F_TRIG")
        {
            if (upper == "IN")
                return "CLK";
        }

        // SR (set-dominant) uses S1/R.
        if (b == "SR")
        {
            if (upper == "S")
                return "S1";
            if (upper == "R1")
                return "R";
        }

        // RS (reset-dominant) uses S/R1.
        if (b == "RS")
        {
            if (upper == "S1")
                return "S";
            if (upper == "R")
                return "R1";
        }

        return name;
    }
    
    // Track which FB instances are PYFB-typed and their assigned memory block base
    private readonly Dictionary<string, int> _pyfbBases = new();

    // Track DRUM instances and their allocated tables in %MD:
    // pattern table base, time table base and step count.
    private readonly Dictionary<string, (int PatBase, int StepBase, int N)> _drumTables = new();

    // Program names defined anywhere in this build. CALL targets must name a
    // known program. Empty when generating code without a project; then CALLs
    // are not validated here.
    public HashSet<string> KnownPrograms { get; } = new(StringComparer.Ordinal);

    public LadderCodeGen(SymbolTableBuilder symbols)
    {
        _symbols = symbols;
    }
    
    public ILCodeBlock Generate(LadderFile ladder)
    {
        _code = new ILCodeBlock { Name = ladder.Program };
        _currentProgram = ladder.Program;
        // Labels stay distinct across programs because NewLabel prefixes the program name.
        _labelCounter = 0;
        // Only the instance map is cleared per program. _pyfbBases and _drumTables persist across
        // Generate calls, keyed by the program-qualified instance name, so each such instance is
        // allocated once per generator.
        _fbInstances.Clear();
        
        // Create FB instances for all VARs
        foreach (var varDecl in ladder.Decl)
        {
            if (_symbols.FbTypes.ContainsKey(varDecl.Type.Base))
            {
                // Names are qualified by program, e.g. Main.T1, so equal VAR names in two programs
                // never pass the same name to CreateFbInstance.
                var fbInstance = _symbols.CreateFbInstance($"{ladder.Program}.{varDecl.Name}", varDecl.Type.Base);
                _fbInstances[varDecl.Name] = fbInstance;
            }
        }
        
        // Pre-seed symbols for any variable referenced in the rungs but not declared in VAR (e.g. SENSOR)
        CollectUndeclared(ladder);
        
        // Generate code for each network
        foreach (var network in ladder.Networks)
        {
            if (!string.IsNullOrEmpty(network.Comment))
            {
                // The note is emitted even for a network without a rung.
                _code.AddWithComment(OpCode.NOP, $"Network: {network.Comment}");
            }
            
            if (network.Rung != null)
            {
                // The rail value 1 gives the first element something to AND with. The rung leaves
                // exactly one value, which the DROP below removes so networks do not pile values
                // on the stack.
                _code.AddWithComment(OpCode.PUSH_CONST, "Power rail", 1); // Left power rail
                GenerateRung(network.Rung);
                _code.Add(OpCode.DROP); // Discard rung output
            }
        }
        
        _code.Add(OpCode.RET);
        return _code;
    }
    
    private void GenerateRung(RungNode node)
    {
        switch (node)
        {
            case SeqNode seq:
                GenerateSeq(seq);
                break;
            case ParNode par:
                GeneratePar(par);
                break;
            case ContactNode contact:
                GenerateContact(contact);
                break;
            case CoilNode coil:
                GenerateCoil(coil);
                break;
            case CmpNode cmp:
                GenerateCmp(cmp);
                break;
            case FbNode fb:
                GenerateFbCall(fb);
                break;
            case CallNode call:
                GenerateCall(call);
                break;
            case RetNode:
                GenerateRet();
                break;
        }
    }

    private void GenerateCall(CallNode call)
    {
        var target = call.Fn?.Trim() ?? string.Empty;
        if (target.Length == 0)
            throw new InvalidOperationException(
                $"Program '{_currentProgram}': a CALL names no function. " +
                $"Pick the function in the block's Properties panel.");
        // Ordinal comparison: a target that differs from the current program only in case passes
        // this check.
        if (string.Equals(target, _currentProgram, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Program '{_currentProgram}': CALL {target} calls the program it is in. A function " +
                $"cannot call itself.");
        // With KnownPrograms empty every name passes. The listed names are sorted for a stable
        // message.
        if (KnownPrograms.Count > 0 && !KnownPrograms.Contains(target))
            throw new InvalidOperationException(
                $"Program '{_currentProgram}': CALL {target} names a function that does not exist " +
                $"(programs in this build: {string.Join(", ", KnownPrograms.OrderBy(n => n))}).");

        string skipLabel = NewLabel($"skip_call_{target}");
        // DUP, JZ skip, then CALL target, then skip target
        _code.Add(OpCode.DUP);
        // JZ tests the DUP'd copy, so the rung value stays on the stack whether or not the call
        // runs. CALL runs only while the rung is true.
        _code.AddJump(OpCode.JZ, skipLabel);
        // The target is the label _block_ plus the program name, e.g. _block_Pump for CALL Pump.
        _code.AddJump(OpCode.CALL, $"_block_{target}", $"Call function {target}");
        _code.AddLabelTarget(skipLabel);
    }

    private void GenerateRet()
    {
        string skipLabel = NewLabel("skip_ret");
        // DUP, JZ skip, then DROP (discard RLO) and RET
        _code.Add(OpCode.DUP);
        _code.AddJump(OpCode.JZ, skipLabel);
        // RET leaves the program before the network's closing DROP runs, so the rung value is
        // discarded here instead.
        _code.AddWithComment(OpCode.DROP, "RET taken: discard rung value");
        _code.AddWithComment(OpCode.RET, "Return from program");
        _code.AddLabelTarget(skipLabel);
    }
    
    private void GenerateSeq(SeqNode seq)
    {
        // An empty series emits nothing. As a parallel branch it leaves the local TRUE pushed by
        // EmitParBranch, so that branch conducts.
        if (seq.Nodes.Count == 0)
        {
            // Empty series: nothing to emit.
            return;
        }
        
        for (int i = 0; i < seq.Nodes.Count; i++)
        {
            GenerateRung(seq.Nodes[i]);
            // Do NOT AND with coil or FB results
            if (!(seq.Nodes[i] is CoilNode || seq.Nodes[i] is FbNode || seq.Nodes[i] is CallNode || seq.Nodes[i] is RetNode))
            {
                // Contacts, compares and parallel blocks each push one value, and this AND folds
                // it into the rung value below. Coils, FB calls, CALL and RET leave the stack as
                // they found it, so an AND after them would pop one value too many.
                _code.Add(OpCode.AND);
            }
        }
    }
    
    private void GeneratePar(ParNode par)
    {
        if (par.Nodes.Count == 0)
        {
            // Empty parallel block: nothing to emit.
            return;
        }
        
        // The first branch RLO stands.
        EmitParBranch(par.Nodes[0]);
        
        for (int i = 1; i < par.Nodes.Count; i++)
        {
            // Each further branch is ORed with the result so far.
            EmitParBranch(par.Nodes[i]);
            // Branches X, Y, Z emit X Y OR Z OR, leaving one value for the enclosing series to
            // AND.
            _code.Add(OpCode.OR);
        }
    }

    /// <summary>
    /// Emits one parallel (OR) branch. A series branch is evaluated from a
    /// local TRUE rail so its first element has a value to AND with.
    /// </summary>
    private void EmitParBranch(RungNode child)
    {
        // A single contact branch pushes its own value. A series branch A,B becomes 1 A AND B AND,
        // so it too leaves exactly one value.
        if (child is SeqNode)
        {
            // Start the series branch from a local TRUE rail.
            _code.AddWithComment(OpCode.PUSH_CONST, "Par branch local TRUE", 1);
        }
        GenerateRung(child);
    }
    
    private void GenerateContact(ContactNode contact)
    {
        // Defensive check: if the AI generated a contact with no variable or instance
        if (string.IsNullOrEmpty(contact.Var))
        {
            // Pushing 0 makes the AND that follows turn the rung false.
            _code.AddWithComment(OpCode.PUSH_CONST, "Empty contact (AI error)", 0);
            return;
        }

        // If contact refers to an FB instance Q output
        if (_fbInstances.TryGetValue(contact.Var, out var fbInstance))
        {
            // Find Q or equivalent output
            var qOut = fbInstance.Type.OutputVars.FirstOrDefault(v => v.Name.Equals("Q", StringComparison.OrdinalIgnoreCase));
            // An instance without a Q output falls through and is resolved as an ordinary variable
            // by its name.
            if (qOut != null)
            {
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{contact.Var}.Q", fbInstance.InstanceIndex, qOut.Offset);
                
                switch (contact.Mode)
                {
                    case ContactMode.NC:
                        _code.AddWithComment(OpCode.NOT, $"NC {contact.Var}.Q");
                        break;
                    case ContactMode.P:
                        EmitEdgeDetection(contact.Var, risingEdge: true);
                        break;
                    case ContactMode.N:
                        EmitEdgeDetection(contact.Var, risingEdge: false);
                        break;
                }
                return;
            }
        }
        
        // Regular variable
        var (symbol, bitOverride) = _symbols.ResolveVariable(contact.Var, _currentProgram, allowCreate: true);
        if (symbol == null)
            throw new InvalidOperationException("Unknown variable: " + contact.Var);
        EmitLoad(symbol, bitOverride);
        
        switch (contact.Mode)
        {
            case ContactMode.NC:
                _code.AddWithComment(OpCode.NOT, $"NC contact {contact.Var}");
                break;
            case ContactMode.P:
                EmitEdgeDetection(contact.Var, risingEdge: true);
                break;
            case ContactMode.N:
                EmitEdgeDetection(contact.Var, risingEdge: false);
                break;
        }
    }
    
    private void GenerateCoil(CoilNode coil)
    {
        // Defensive check for empty coils
        if (string.IsNullOrEmpty(coil.Var))
        {
            // If it's empty, leave the rung value as it is
            _code.AddWithComment(OpCode.DUP, "Empty coil (AI error)");
            // DUP then DROP leaves the stack unchanged, so an unnamed coil passes the rung value
            // on.
            _code.Add(OpCode.DROP);
            return;
        }

        var (symbol, bitOverride) = _symbols.ResolveVariable(coil.Var, _currentProgram, allowCreate: true);
        if (symbol == null) throw new InvalidOperationException("Unknown variable: " + coil.Var);
        
        switch (coil.Mode)
        {
            case CoilMode.simple:
                // Every coil mode stores a copy, so the rung value stays for later elements.
                _code.Add(OpCode.DUP);
                EmitStore(symbol, bitOverride);
                break;
            case CoilMode.neg:
                _code.Add(OpCode.DUP);
                // The inverse is stored, but the original value passes on.
                _code.Add(OpCode.NOT);
                EmitStore(symbol, bitOverride);
                break;
            case CoilMode.set:
                string skipSetLabel = NewLabel("skip_set");
                _code.Add(OpCode.DUP);
                // Set and reset write only while the rung is true; when it is false the target
                // keeps its value.
                _code.AddJump(OpCode.JZ, skipSetLabel, "Skip set if false");
                _code.Add(OpCode.PUSH_CONST, 1);
                EmitStore(symbol, bitOverride);
                _code.AddLabelTarget(skipSetLabel);
                break;
            case CoilMode.reset:
                string skipResetLabel = NewLabel("skip_reset");
                _code.Add(OpCode.DUP);
                _code.AddJump(OpCode.JZ, skipResetLabel, "Skip reset if false");
                _code.Add(OpCode.PUSH_CONST, 0);
                EmitStore(symbol, bitOverride);
                _code.AddLabelTarget(skipResetLabel);
                break;
        }
    }
    
    private void GenerateCmp(CmpNode cmp)
    {
        if (string.IsNullOrWhiteSpace(cmp.In1) || string.IsNullOrWhiteSpace(cmp.In2))
        {
            // No instance is allocated; 0 makes the compare false.
            _code.AddWithComment(OpCode.PUSH_CONST, "Empty comparator operand", 0);
            return;
        }

        // Each compare gets its own CMP instance, named from the shared label counter, e.g.
        // _cmp_4.
        string cmpInstanceLabel = $"_cmp_{_labelCounter++}";
        var cmpInstance = _symbols.CreateFbInstance($"{_currentProgram}.{cmpInstanceLabel}", "CMP");
        _fbInstances[cmpInstanceLabel] = cmpInstance;

        // One float operand puts both in float mode. An int literal is then pushed as REAL bits
        // and an int variable is converted.
        bool floatMode = IsFloatOperand(cmp.In1) || IsFloatOperand(cmp.In2);

        // On CMP the enable input is the pin named IN.
        var varEN   = cmpInstance.Type.InputVars.First(v => v.Name == "IN");
        var varIN1  = cmpInstance.Type.InputVars.First(v => v.Name == "IN1");
        var varIN2  = cmpInstance.Type.InputVars.First(v => v.Name == "IN2");
        var varMode = cmpInstance.Type.InputVars.First(v => v.Name == "MODE");

        var outGT = cmpInstance.Type.OutputVars.First(v => v.Name == "GT");
        var outEQ = cmpInstance.Type.OutputVars.First(v => v.Name == "EQ");
        var outLT = cmpInstance.Type.OutputVars.First(v => v.Name == "LT");

        // Enable, both operands, then MODE = 1 when either operand is REAL
        // so the comparison is done in float rather than int32.
        _code.Add(OpCode.PUSH_CONST, 1); // EN
        _code.AddWithComment(OpCode.FB_ST_IN, $"{cmpInstanceLabel}.EN = 1", cmpInstance.InstanceIndex, varEN.Offset);
        
        EmitCmpOperand(cmp.In1, floatMode);
        _code.AddWithComment(OpCode.FB_ST_IN, $"{cmpInstanceLabel}.IN1 = {cmp.In1}", cmpInstance.InstanceIndex, varIN1.Offset);
        EmitCmpOperand(cmp.In2, floatMode);
        _code.AddWithComment(OpCode.FB_ST_IN, $"{cmpInstanceLabel}.IN2 = {cmp.In2}", cmpInstance.InstanceIndex, varIN2.Offset);
        _code.Add(OpCode.PUSH_CONST, floatMode ? 1 : 0); // MODE (0=int32,1=float)
        _code.AddWithComment(OpCode.FB_ST_IN, $"{cmpInstanceLabel}.MODE", cmpInstance.InstanceIndex, varMode.Offset);
        _code.AddWithComment(OpCode.FB_CALL, $"Inline {cmp.Op} compare", cmpInstance.Type.TypeIndex, cmpInstance.InstanceIndex);
        
        // Load the comparator output matching the operator
        switch (cmp.Op)
        {
            // NE is NOT EQ, GE is GT OR EQ, LE is LT OR EQ. Each case leaves one value.
            case CmpOp.EQ:
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{cmpInstanceLabel}.EQ", cmpInstance.InstanceIndex, outEQ.Offset);
                break;
            case CmpOp.NE:
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{cmpInstanceLabel}.EQ", cmpInstance.InstanceIndex, outEQ.Offset);
                _code.Add(OpCode.NOT);
                break;
            case CmpOp.GT:
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{cmpInstanceLabel}.GT", cmpInstance.InstanceIndex, outGT.Offset);
                break;
            case CmpOp.GE:
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{cmpInstanceLabel}.GT", cmpInstance.InstanceIndex, outGT.Offset);
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{cmpInstanceLabel}.EQ", cmpInstance.InstanceIndex, outEQ.Offset);
                _code.Add(OpCode.OR);
                break;
            case CmpOp.LT:
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{cmpInstanceLabel}.LT", cmpInstance.InstanceIndex, outLT.Offset);
                break;
            case CmpOp.LE:
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{cmpInstanceLabel}.LT", cmpInstance.InstanceIndex, outLT.Offset);
                _code.AddWithComment(OpCode.FB_LD_OUT, $"{cmpInstanceLabel}.EQ", cmpInstance.InstanceIndex, outEQ.Offset);
                _code.Add(OpCode.OR);
                break;
        }
    }

    /// <summary>
    /// True when the comparator operand must be compared as REAL: a float
    /// literal ("1.5") or a variable whose allocated slot is float-encoded
    /// (MR, MF, or MD whose declared type is REAL).
    /// </summary>
    private bool IsFloatOperand(string operand)
    {
        // A literal counts as REAL only if written with '.', 'e' or 'E': "1.0" is float, "1" is
        // int.
        if (TryParseNumericLiteral(operand, out _))
            return operand.Contains('.') || operand.Contains('e') || operand.Contains('E');
        // With allowCreate false, probing the type allocates nothing.
        var sym = _symbols.ResolveVariable(operand, _currentProgram, allowCreate: false).Symbol;
        return sym != null && IsFloatEncoded(sym);
    }

    /// <summary>
    /// Resolve a ladder operand name so the symbol table has it before code is emitted.
    /// </summary>
    private void TouchVariable(string name, DataType hint)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // Numeric literal - not allocatable but accepted by CMP as constant
        if (TryParseNumericLiteral(name, out _))
        {
            return;
        }

        // "_RLO" is current rung stack value - skip
        if (name == "_RLO")
        {
            return;
        }

        _symbols.ResolveVariable(name, _currentProgram, hint, allowCreate: true);
    }

    private static bool TryParseNumericLiteral(string s, out double value)
    {
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Emit one comparator operand: a numeric literal pushed as a constant
    /// (float bits in float mode, plain int otherwise), or a variable load
    /// converted to REAL when the comparison is float mode.
    /// </summary>
    private void EmitCmpOperand(string operand, bool floatMode)
    {
        if (TryParseNumericLiteral(operand, out var num))
        {
            if (floatMode)
            {
                EmitFloatConstToIStack(new NumberConstValue(num));
            }
            else
            {
                // The cast truncates toward zero. Values 0..65535 fit one PUSH_CONST operand.
                // Others go as low and high 16-bit halves: 70000 becomes 4464, 1, and -1 becomes
                // 0xFFFF, 0xFFFF.
                int intValue = (int)num;
                if (intValue >= 0 && intValue <= 65535)
                    _code.Add(OpCode.PUSH_CONST, intValue);
                else
                    _code.Add(OpCode.PUSH_CONST32, intValue & 0xFFFF, (intValue >> 16) & 0xFFFF);
            }
            return;
        }

        // The creation hint follows the mode: REAL in float mode, DINT otherwise.
        var (symbol, bitOverride) = _symbols.ResolveVariable(
            operand, _currentProgram, floatMode ? DataType.Real : DataType.DInt, allowCreate: true);
        if (symbol == null) throw new InvalidOperationException($"Unknown variable: {operand}");
        EmitLoad(symbol, bitOverride);
        // Float-encoded variables already carry REAL bits; only int slots get CVT_ITF.
        if (floatMode && !IsFloatEncoded(symbol))
            _code.AddWithComment(OpCode.CVT_ITF, $"int->float {operand}");
    }
    
    private void GenerateFbCall(FbNode fb)
    {
        // Create or get FB instance
        if (!_fbInstances.TryGetValue(fb.Inst, out var instance))
        {
            if (_symbols.FbTypes.TryGetValue(fb.Block, out var fbType))
            {
                instance = _symbols.CreateFbInstance($"{_currentProgram}.{fb.Inst}", fb.Block);
                _fbInstances[fb.Inst] = instance;
            }
            else
            {
                throw new InvalidOperationException($"Unknown function block type: {fb.Block}");
            }
        }
        
        // SCALE/PID are always float. The other compute blocks ride float
        // mode when any of their float-coercible source pins resolves to a
        // float-encoded variable, so REAL process values flow through
        // instead of being truncated to int32.
        bool floatFb = fb.Block == "SCALE" || fb.Block == "PID";
        // Pin names are matched here exactly as written: case-sensitive and before alias
        // normalization. Resolving a source may create its symbol without the pin's type hint,
        // before the typed resolution in the pin loop.
        if (!floatFb && fb.Block is "CMP" or "SEL" or "MUX" or "ROC" or "MATH" or "HYST" or "LIMIT" or "TOTALIZER" or "FILTER")
        {
            foreach (var pin in fb.Pins)
            {
                if (pin is FbSourcePin fs && IsFloatCoerciblePin(fb.Block, fs.Name) && fs.Source != "_RLO")
                {
                    var s = _symbols.ResolveVariable(fs.Source, _currentProgram, allowCreate: true).Symbol;
                    if (s != null && IsFloatEncoded(s))
                        floatFb = true;
                }
            }
        }

        // MATH: when IN2 is wired neither to a variable nor to a constant,
        // default it to 0 so a unary operation sees a defined operand.
        if (fb.Block == "MATH")
        {
            if (!fb.Pins.Any(p => p is FbSourcePin fs && fs.Name.Equals("IN2", StringComparison.OrdinalIgnoreCase))
                && !fb.Pins.Any(p => p is FbConstPin fc && fc.Name.Equals("IN2", StringComparison.OrdinalIgnoreCase)))
            {
                // The author didn't specify IN2.
                var varIN2Info = instance.Type.InputVars.FirstOrDefault(v => v.Name.Equals("IN2", StringComparison.OrdinalIgnoreCase));
                if (varIN2Info != null)
                {
                    // Integer 0 is also the bit pattern of REAL 0.0, so this default is right in
                    // both int and float mode.
                    _code.AddWithComment(OpCode.PUSH_CONST, "0 -> MATH.IN2 (default for unary op)", 0);
                    _code.AddWithComment(OpCode.FB_ST_IN, $"{fb.Inst}.IN2 = 0", instance.InstanceIndex, varIN2Info.Offset);
                }
            }
        }
        
        // Set input pins
        foreach (var pin in fb.Pins)
        {
            if (pin is FbSourcePin sourcePin)
            {
                // Canonical pin name for pin aliases (CTU/CTD IN, R_TRIG/F_TRIG IN, SR/RS S/R)
                string pinName = NormalizePinName(sourcePin.Name, fb.Block);
                var inputVar = instance.Type.InputVars.FirstOrDefault(v => v.Name.Equals(pinName, StringComparison.OrdinalIgnoreCase));
                if (inputVar == null)
                    throw new InvalidOperationException($"Unknown input pin: {sourcePin.Name} on {fb.Block}");
                
                // DUP keeps the rung value on the stack; the FB_ST_IN below consumes the copy.
                if (sourcePin.Source == "_RLO")
                {
                    // DUP RLO (current rung result)
                    _code.AddWithComment(OpCode.DUP, $"RLO -> {fb.Inst}.{sourcePin.Name}");
                }
                else
                {
                    // The pin's declared type is the creation hint for a variable first seen here.
                    var (symbol, bitOverride) = _symbols.ResolveVariable(sourcePin.Source, _currentProgram, inputVar.DataType, allowCreate: true);
                    if (symbol == null) throw new InvalidOperationException($"Unknown variable: {sourcePin.Source}");
                    EmitLoad(symbol, bitOverride);
                    // Mixed int+float auto-promote: a float-mode block fed an
                    // int32 variable (ladder feeding AI_IN into SCALE IN_VAL)
                    // converts at its own pin rather than requiring the author
                    // to add a CONVERT step. A float-encoded variable already
                    // carries REAL bits and passes through untouched.
                    if (floatFb && IsFloatCoerciblePin(fb.Block, sourcePin.Name) && !IsFloatEncoded(symbol))
                        _code.AddWithComment(OpCode.CVT_ITF, $"int->float {sourcePin.Source}");
                }
                
                _code.AddWithComment(OpCode.FB_ST_IN, $"{fb.Inst}.{sourcePin.Name} = {sourcePin.Source}", instance.InstanceIndex, inputVar.Offset);
            }
            else if (pin is FbConstPin constPin)
            {
                string constPinName = NormalizePinName(constPin.Name, fb.Block);
                var inputVar = instance.Type.InputVars.FirstOrDefault(v => v.Name.Equals(constPinName, StringComparison.OrdinalIgnoreCase));
                if (inputVar == null)
                    throw new InvalidOperationException($"Unknown input pin: {constPin.Name} on {fb.Block}");
                
                // Only number constants on float pins are sent as REAL bits. Bool and time
                // constants go through EmitConstant with the pin's declared type.
                if (floatFb && IsFloatCoerciblePin(fb.Block, constPin.Name) && constPin.Const is NumberConstValue)
                    EmitFloatConstToIStack(constPin.Const); // float mode: push the REAL bit pattern
                else
                    EmitConstant(constPin.Const, inputVar.DataType);
                _code.AddWithComment(OpCode.FB_ST_IN, $"{fb.Inst}.{constPin.Name} = const", instance.InstanceIndex, inputVar.Offset);
            }
        }
        
        // PYFB: allocate a unique block of %MD slots for this instance and write the base into the BASE pin
        if (fb.Block == "PYFB")
        {
            // BASE, TBL, TTBL, N and the float MODE are written after the wired pins, so they
            // replace anything wired to those pins.
            EmitPyfbBase(fb, instance);
        }

        // DRUM: allocate this instance's tables in %MD and wire the
        // three pins TBL/TTBL/N.
        if (fb.Block == "DRUM")
        {
            EmitDrumTables(fb, instance);
        }

        // Float mode: set MODE = 1 on the compute blocks that have a MODE pin.
        if (floatFb && fb.Block is "CMP" or "SEL" or "MUX" or "ROC" or "MATH" or "HYST" or "LIMIT" or "TOTALIZER" or "FILTER")
        {
            // SCALE and PID are not in this list, so no MODE is written for them. Blocks without a
            // MODE pin are skipped.
            var modeVar = instance.Type.InputVars.FirstOrDefault(v => v.Name.Equals("MODE", StringComparison.OrdinalIgnoreCase));
            if (modeVar != null)
            {
                _code.Add(OpCode.PUSH_CONST, 1);
                _code.AddWithComment(OpCode.FB_ST_IN, $"{fb.Inst}.MODE = 1 (float)", instance.InstanceIndex, modeVar.Offset);
            }
        }

        // Call the FB
        _code.AddWithComment(OpCode.FB_CALL, $"Call {fb.Block} instance {fb.Inst}", instance.Type.TypeIndex, instance.InstanceIndex);
        
        // Load outputs to destinations
        var sinkPins = fb.Pins.OfType<FbSinkPin>().ToList();
        
        if (sinkPins.Count > 0)
        {
            // Stateless compute blocks skip their output writes when EN is
            // off, so the destination variables keep their previous values.
            bool isStateless = IsStatelessComputeFb(fb.Block);
            string? endLabel = null;
            if (isStateless)
            {
                // Input offset 0 is read as the block's enable. When it is 0 every destination
                // keeps its previous value. Stateful blocks always write their outputs.
                _code.AddWithComment(OpCode.FB_LD_IN, $"Check {fb.Inst}.EN", instance.InstanceIndex, 0);
                endLabel = NewLabel($"skip_out_{fb.Inst}");
                _code.AddJump(OpCode.JZ, endLabel, $"Skip output if {fb.Inst} disabled");
            }

            foreach (var sink in sinkPins)
            {
                // Output pin names are not alias-normalized.
                var outputVar = instance.Type.OutputVars.FirstOrDefault(v => v.Name.Equals(sink.Name, StringComparison.OrdinalIgnoreCase));
                if (outputVar == null)
                    throw new InvalidOperationException($"Unknown output pin: {sink.Name} on {fb.Block}");
                
                _code.AddWithComment(OpCode.FB_LD_OUT, $"Load {fb.Inst}.{sink.Name}", instance.InstanceIndex, outputVar.Offset);
                
                var (symbol, bitOverride) = _symbols.ResolveVariable(sink.Sink, _currentProgram, outputVar.DataType, allowCreate: true);
                if (symbol == null) throw new InvalidOperationException($"Unknown variable: {sink.Sink}");
                EmitStore(symbol, bitOverride);
            }

            if (endLabel != null) _code.AddLabelTarget(endLabel);
        }
    }
    
    private void EmitLoad(Symbol symbol, int? bitOverride = null)
    {
        string comment = bitOverride.HasValue ? $"Load {symbol.Name}.{bitOverride}" : $"Load {symbol.Name}";
        
        // A bit override addresses one bit of a DI, DQ, Mb or Mw slot. Any other area throws.
        if (bitOverride.HasValue)
        {
            switch (symbol.Area)
            {
                case MemoryArea.DI: _code.AddWithComment(OpCode.LD_DI, comment, symbol.Offset, bitOverride.Value); break;
                case MemoryArea.DQ: _code.AddWithComment(OpCode.LD_DQ, comment, symbol.Offset, bitOverride.Value); break;
                case MemoryArea.Mb: _code.AddWithComment(OpCode.LD_MB, comment, symbol.Offset, bitOverride.Value); break;
                case MemoryArea.Mw: _code.AddWithComment(OpCode.LD_MW_BIT, comment, symbol.Offset, bitOverride.Value); break;
                default: throw new NotSupportedException($"Bit indexing not supported for {symbol.Area}");
            }
            return;
        }

        switch (symbol.Area)
        {
            case MemoryArea.DI: _code.AddWithComment(OpCode.LD_DI, comment, symbol.Offset, symbol.BitOffset); break;
            case MemoryArea.DQ: _code.AddWithComment(OpCode.LD_DQ, comment, symbol.Offset, symbol.BitOffset); break;
            case MemoryArea.AI: _code.AddWithComment(OpCode.LD_AI, comment, symbol.Offset); break;
            case MemoryArea.AQ: _code.AddWithComment(OpCode.LD_AQ, comment, symbol.Offset); break;
            case MemoryArea.Mb: _code.AddWithComment(OpCode.LD_MB, comment, symbol.Offset, symbol.BitOffset); break;
            case MemoryArea.Mw: _code.AddWithComment(OpCode.LD_MW, comment, symbol.Offset); break;
            case MemoryArea.Md: _code.AddWithComment(OpCode.LD_MD, comment, symbol.Offset); break;
            // MF and MR both use LD_MR.
            case MemoryArea.Mf:
            case MemoryArea.Mr: _code.AddWithComment(OpCode.LD_MR, comment, symbol.Offset); break;
            default: throw new NotSupportedException($"Cannot load from {symbol.Area}");
        }
    }
    
    private void EmitStore(Symbol symbol, int? bitOverride = null)
    {
        string comment = bitOverride.HasValue ? $"Store {symbol.Name}.{bitOverride}" : $"Store {symbol.Name}";

        if (bitOverride.HasValue)
        {
            switch (symbol.Area)
            {
                case MemoryArea.DQ: _code.AddWithComment(OpCode.ST_DQ, comment, symbol.Offset, bitOverride.Value); break;
                case MemoryArea.Mb: _code.AddWithComment(OpCode.ST_MB, comment, symbol.Offset, bitOverride.Value); break;
                case MemoryArea.Mw: _code.AddWithComment(OpCode.ST_MW_BIT, comment, symbol.Offset, bitOverride.Value); break;
                default: throw new NotSupportedException($"Bit indexing store not supported for {symbol.Area}");
            }
            return;
        }

        // DI and AI have no store case, so writing to them throws.
        switch (symbol.Area)
        {
            case MemoryArea.DQ: _code.AddWithComment(OpCode.ST_DQ, comment, symbol.Offset, symbol.BitOffset); break;
            case MemoryArea.AQ: _code.AddWithComment(OpCode.ST_AQ, comment, symbol.Offset); break;
            case MemoryArea.Mb: _code.AddWithComment(OpCode.ST_MB, comment, symbol.Offset, symbol.BitOffset); break;
            case MemoryArea.Mw: _code.AddWithComment(OpCode.ST_MW, comment, symbol.Offset); break;
            case MemoryArea.Md: _code.AddWithComment(OpCode.ST_MD, comment, symbol.Offset); break;
            case MemoryArea.Mf:
            case MemoryArea.Mr: _code.AddWithComment(OpCode.ST_MR, comment, symbol.Offset); break;
            default: throw new NotSupportedException($"Cannot store to {symbol.Area}");
        }
    }
    
    private void EmitConstant(ConstValue value, DataType targetType)
    {
        switch (value)
        {
            case BoolConstValue b:
                _code.Add(OpCode.PUSH_CONST, b.Value ? 1 : 0);
                break;
            case NumberConstValue n:
                if (targetType.IsFloatingPoint)
                {
                    // Float-typed pins take the full single-precision bit pattern as one FPUSH
                    // operand. The double is narrowed to float first.
                    int floatBits = BitConverter.SingleToInt32Bits((float)n.Value);
                    _code.Add(OpCode.FPUSH, floatBits);
                }
                else
                {
                    // The range test runs on the double before the cast. So 1.5 becomes PUSH_CONST
                    // 1, and -2 is split into halves 0xFFFE, 0xFFFF.
                    if (n.Value >= 0 && n.Value <= 65535)
                        _code.Add(OpCode.PUSH_CONST, (int)n.Value);
                    else
                        _code.Add(OpCode.PUSH_CONST32, (int)n.Value & 0xFFFF, ((int)n.Value >> 16) & 0xFFFF);
                }
                break;
            case TimeConstValue t:
                // Times are milliseconds. 100 s is 100000 ms, which exceeds 65535 and is pushed as
                // halves 34464, 1.
                int tMs = (int)t.TimeMs;
                if (tMs >= 0 && tMs <= 65535)
                    _code.Add(OpCode.PUSH_CONST, tMs);
                else
                    _code.Add(OpCode.PUSH_CONST32, tMs & 0xFFFF, (tMs >> 16) & 0xFFFF);
                break;
            default:
                throw new NotSupportedException($"Unsupported constant type: {value.GetType().Name}");
        }
    }
    
    private void EmitEdgeDetection(string varName, bool risingEdge)
    {
        string trigType = risingEdge ? "R_TRIG" : "F_TRIG";
        // The counter makes each edge contact's instance name distinct, so every contact keeps its
        // own edge memory.
        string edgeInstanceLabel = $"_edge_{varName}_{_labelCounter++}";
        
        if (!_fbInstances.TryGetValue(edgeInstanceLabel, out var edgeInstance))
        {
            edgeInstance = _symbols.CreateFbInstance($"{_currentProgram}.{edgeInstanceLabel}", trigType);
            _fbInstances[edgeInstanceLabel] = edgeInstance;
        }
        
        // The value under test is taken from the stack into the first declared input, and the
        // first declared output is pushed, so the stack depth matches a plain contact.
        var inVar = edgeInstance.Type.InputVars[0];
        _code.Add(OpCode.FB_ST_IN, edgeInstance.InstanceIndex, inVar.Offset);
        _code.Add(OpCode.FB_CALL, edgeInstance.Type.TypeIndex, edgeInstance.InstanceIndex);
        
        var qVar = edgeInstance.Type.OutputVars[0];
        _code.Add(OpCode.FB_LD_OUT, edgeInstance.InstanceIndex, qVar.Offset);
    }
    
    /// <summary>
    /// Labels carry the program name and the counter, e.g. Main:skip_set_3, so they stay unique
    /// across programs although the counter restarts per Generate.
    /// </summary>
    private string NewLabel(string prefix) => $"{_currentProgram}:{prefix}_{_labelCounter++}";

    /// <summary>
    /// Scan a rung network for variable references without emitting code.
    /// Used by the Compiler to pre-seed symbols so that instructions
    /// referencing undeclared variables (e.g. SENSOR) don't fail with "Unknown variable".
    /// </summary>
    public void ScanForUndeclared(LadderFile ladder)
    {
        // Only the program name is set; the emitted code and the instance map are left as they
        // are.
        _currentProgram = ladder.Program;
        CollectUndeclared(ladder);
    }
    
    private void CollectUndeclared(LadderFile ladder)
    {
        // Rebuilt per program so contacts on its declared FB instances are not allocated as BOOL
        // variables.
        _declaredFbInstances = ladder.Decl.Where(d => _symbols.FbTypes.ContainsKey(d.Type.Base)).Select(d => d.Name).ToHashSet();
        foreach (var network in ladder.Networks)
        {
            if (network.Rung != null)
            {
                PreseedNode(network.Rung);
            }
        }
    }

    private void PreseedNode(RungNode node)
    {
        switch (node)
        {
            case SeqNode seq:
                foreach (var child in seq.Nodes)
                    PreseedNode(child);
                break;
            case ParNode par:
                foreach (var child in par.Nodes)
                    PreseedNode(child);
                break;
            case ContactNode contact:
                // A contact on an FB instance reads its Q output.
                if (!_declaredFbInstances.Contains(contact.Var))
                    TouchVariable(contact.Var, DataType.Bool);
                break;
            case CoilNode coil:
                TouchVariable(coil.Var, DataType.Bool);
                break;
            case CmpNode cmp:
                // Compare operands are hinted DINT. Literals and _RLO are skipped in
                // TouchVariable.
                TouchVariable(cmp.In1, DataType.DInt);
                TouchVariable(cmp.In2, DataType.DInt);
                break;
            case FbNode fb:
                // Resolve every wired variable with the declared type of its
                // pin: source pins from the type's inputs, sink pins from its outputs.
                if (!_symbols.FbTypes.TryGetValue(fb.Block, out var fbType))
                    break;

                foreach (var pin in fb.Pins)
                {
                    bool isOutput = pin is FbSinkPin;
                    string? src = pin switch
                    {
                        FbSourcePin fs when fs.Source != "_RLO" => fs.Source,
                        FbSinkPin fsk => fsk.Sink,
                        _ => null
                    };
                    // Empty and numeric sources are constants, not variables.
                    if (string.IsNullOrEmpty(src) || double.TryParse(src,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _))
                    {
                        continue;
                    }
                    var candidates = isOutput ? fbType.OutputVars : fbType.InputVars;
                    var info = candidates.FirstOrDefault(v =>
                        string.Equals(v.Name, pin.Name, StringComparison.OrdinalIgnoreCase));
                    // Pin names are compared as written. An aliased pin such as IN on CTU finds no
                    // entry, and its variable is left for GenerateFbCall to resolve.
                    if (info != null)
                    {
                        // Allocate with the pin's declared type.
                        _symbols.ResolveVariable(src, _currentProgram, info.DataType, allowCreate: true);
                    }
                }
                break;
        }
    }
    
    /// <summary>
    /// A slot is float-encoded when it is MR/MF, or MD whose declared
    /// type is floating point. EmitLoad/EmitStore access MR/MF via LD_MR/ST_MR.
    /// </summary>
    private static bool IsFloatEncoded(Symbol symbol) =>
        symbol.Area == MemoryArea.Mr
        || symbol.Area == MemoryArea.Mf
        || (symbol.Area == MemoryArea.Md && symbol.DataType.IsFloatingPoint);

    /// <summary>
    /// Allocates a unique %MD block for this PYFB instance (once), records its
    /// FUNC id and argument/result types, and stores the block base into the
    /// instance's BASE pin.
    /// </summary>
    private void EmitPyfbBase(FbNode fb, FbInstance instance)
    {
        // Allocation and the type record happen only on the first call of an instance. Later calls
        // reuse the base and ignore changed wiring. BASE is still written on every call.
        if (!_pyfbBases.TryGetValue(instance.Name, out int baseSlot))
        {
            baseSlot = _symbols.AllocatePyfbBlock(instance.Name);
            _pyfbBases[instance.Name] = baseSlot;

            // Record FUNC, the A1..A4 argument types and the OUT result type
            // while the pin wiring is known.
            var info = new SymbolTableBuilder.PyfbInstanceInfo { Inst = instance.Name, Base = baseSlot };
            foreach (var pin in fb.Pins)
            {
                switch (pin)
                {
                    case FbConstPin funcPin when funcPin.Name.Equals("FUNC", StringComparison.OrdinalIgnoreCase):
                        // A non-numeric FUNC gives id 0.
                        info.FuncId = funcPin.Const is NumberConstValue fn ? (int)fn.Value : 0;
                        break;
                    // A1..A4 map to slots 0..3, e.g. a3 goes to 2. A0 and A5 fall outside the
                    // range and are not recorded.
                    case FbSourcePin { Name.Length: 2 } sn when
                        (sn.Name[0] is 'A' or 'a') && char.IsDigit(sn.Name[1])
                        && sn.Name[1] - '1' is >= 0 and <= 3:
                    {
                        // An argument's type follows its resolved symbol;
                        // unresolved ones default to DINT.
                        var argSym = _symbols.ResolveVariable(sn.Source, _currentProgram, DataType.DInt, allowCreate: true).Symbol;
                        info.ArgTypes[sn.Name[1] - '1'] = argSym is null ? "DINT" : PyfbTypeName(argSym);
                        break;
                    }
                    case FbConstPin { Name.Length: 2 } cn when
                        (cn.Name[0] is 'A' or 'a') && char.IsDigit(cn.Name[1])
                        && cn.Name[1] - '1' is >= 0 and <= 3:
                        info.ArgTypes[cn.Name[1] - '1'] = "DINT";
                        break;
                    case FbSinkPin sk when
                        sk.Name.Equals("OUT", StringComparison.OrdinalIgnoreCase):
                    {
                        var resSym = _symbols.ResolveVariable(sk.Sink, _currentProgram, DataType.DInt, allowCreate: true).Symbol;
                        info.ResType = resSym is null ? "DINT" : PyfbTypeName(resSym);
                        break;
                    }
                }
            }

            _symbols.PyfbInstances.Add(info);
        }

        var baseVar = instance.Type.InputVars.First(v => v.Name == "BASE");
        EmitConstant(new NumberConstValue(baseSlot), baseVar.DataType);
        _code.AddWithComment(OpCode.FB_ST_IN, $"{fb.Inst}.BASE = %MD{baseSlot}", instance.InstanceIndex, baseVar.Offset);
    }

    /// <summary>
    /// Allocates this DRUM instance's pattern and time tables in %MD (once,
    /// at most 64 steps) and stores their bases and the step count into the
    /// TBL/TTBL/N pins.
    /// </summary>
    private void EmitDrumTables(FbNode fb, FbInstance instance)
    {
        // Tables are allocated once per instance; the first call's table is kept.
        if (!_drumTables.TryGetValue(instance.Name, out var tables))
        {
            var pat = fb.Tbl?.Pat ?? new List<int>();
            var ptime = fb.Tbl?.T ?? new List<int>();
            // The step count is the longer list, capped at 64. For example, 3 patterns and 5 times
            // give 5 steps, with patterns 3 and 4 set to 0. No table gives 0 steps.
            int count = Math.Min(Math.Max(pat.Count, ptime.Count), 64);
            var patterns = new int[count];
            var times = new int[count];
            for (int i = 0; i < count; i++)
            {
                patterns[i] = i < pat.Count ? pat[i] : 0;
                // Negative step times are clamped to 0.
                times[i] = i < ptime.Count ? Math.Max(0, ptime[i]) : 0;
            }

            tables = _symbols.AllocateDrumTables(instance.Name, patterns, times);
            _drumTables[instance.Name] = tables;
        }

        void StoreConst(string pinName, int value, string comment)
        {
            var pinVar = instance.Type.InputVars.First(v => v.Name == pinName);
            EmitConstant(new NumberConstValue(value), pinVar.DataType);
            _code.AddWithComment(OpCode.FB_ST_IN, $"{fb.Inst}.{pinName} = {comment}", instance.InstanceIndex, pinVar.Offset);
        }

        StoreConst("TBL", tables.PatBase, $"%MD{tables.PatBase}");
        StoreConst("TTBL", tables.StepBase, $"%MD{tables.StepBase}");
        StoreConst("N", tables.N, $"{tables.N} steps");
    }

    private static string PyfbTypeName(Symbol sym)
    {
        // Float-encoded slots are REAL whatever their declared type. Otherwise the type name
        // decides, defaulting to DINT.
        if (IsFloatEncoded(sym)) return "REAL";
        var t = sym.DataType.ToString().ToUpperInvariant();
        return t.Contains("BOOL") ? "BOOL" : (t.Contains("REAL") ? "REAL" : "DINT");
    }

    /// <summary>
    /// Compute blocks whose outputs are only written back to their
    /// destinations while the block is enabled.
    /// </summary>
    private static bool IsStatelessComputeFb(string blockName) => blockName switch
    {
        "SCALE" or "LIMIT" or "MATH" or "PACK" or "SEL" or "CMP" or "MUX" or "ROC" or "UNPACK" or "FILTER" => true,
        _ => false
    };

    /// <summary>
    /// True for the FB pins that auto-promote to float - the analog and
    /// comparison operands only. Mode/discrete pins (CMP MODE, SEL condition,
    /// MUX selector) stay int32.
    /// </summary>
    private static bool IsFloatCoerciblePin(string blockName, string pinName) => blockName switch
    {
        "CMP" => pinName is "IN1" or "IN2",
        "MATH" => pinName is "IN1" or "IN2",
        "LIMIT" => pinName is "MN" or "IN_VAL" or "MX",
        "SEL" => pinName is "IN0" or "IN1",
        "MUX" => pinName is "IN0" or "IN1" or "IN2" or "IN3" or "IN4" or "IN5" or "IN6" or "IN7",
        "SCALE" => pinName is "IN_VAL" or "IN_LO" or "IN_HI" or "OUT_LO" or "OUT_HI",
        "HYST" => pinName is "IN_VAL" or "ON_LEVEL" or "OFF_LEVEL",
        "TOTALIZER" => pinName is "RATE",
        "FILTER" => pinName is "IN_VAL" or "TC",
        "ROC" => pinName is "IN_VAL",
        "PID" => pinName is "SP" or "PV" or "KP" or "KI_TI" or "KD_TD" or "CV_MAN" or "CV_MAX" or "CV_MIN",
        _ => false,
    };

    /// <summary>
    /// Pushes a float literal onto the integer stack as its IEEE bit pattern,
    /// split into two 16-bit halves of a 32-bit constant.
    /// </summary>
    private void EmitFloatConstToIStack(ConstValue value)
    {
        int floatBits;
        // Callers pass only number constants here; other kinds emit nothing.
        switch (value)
        {
            case NumberConstValue n:
                floatBits = BitConverter.SingleToInt32Bits((float)n.Value);
                // 1.5 has bits 0x3FC00000 and is pushed as 0x0000, 0x3FC0, low half first.
                _code.Add(OpCode.PUSH_CONST32, floatBits & 0xFFFF, (floatBits >> 16) & 0xFFFF);
                break;
            case BoolConstValue b:
                floatBits = BitConverter.SingleToInt32Bits(b.Value ? 1f : 0f);
                _code.Add(OpCode.PUSH_CONST32, floatBits & 0xFFFF, (floatBits >> 16) & 0xFFFF);
                break;
        }
    }
}
