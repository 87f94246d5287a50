using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WhiskerPlc.Loader;
using WhiskerPlc.Models;

namespace WhiskerPlc.Compiler;

/// <summary>
/// Builds the symbol table from IO maps and symbol declarations
/// </summary>
public class SymbolTableBuilder
{
    /// <summary>
    /// Symbol names are case-insensitive, so "Motor" and "motor" are one entry. A later assignment
    /// under the same name replaces the earlier symbol.
    /// </summary>
    private readonly Dictionary<string, Symbol> _symbols = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FbTypeDefinition> _fbTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FbInstance> _fbInstances = [];
    private readonly List<IoDevice> _ioDevices = [];
    private readonly List<IoPointMapping> _ioPointMappings = [];
    private readonly Dictionary<string, DataType> _undeclared = new(StringComparer.OrdinalIgnoreCase);

    // EtherNet/IP PLC tag paths (distinct). An EIP mapping's MbAddress is its index here.
    public List<string> EipStrings { get; } = [];
    
    // Memory allocation offsets
    private int _diOffset;
    private int _dqOffset;
    private int _aiOffset;
    private int _aqOffset;
    private int _mbOffset;
    private int _mwOffset;
    private int _mdOffset;
    private int _mfOffset;
    private int _fbStateOffset;
    
    // Track highest fixed-address slot used (for AT addresses)
    private int _mwMaxSlot = -1;
    private int _mdMaxSlot = -1;
    private int _mfMaxSlot = -1;
    private int _mbMaxBit = -1;

    // Slots already taken (explicit AT addresses and auto-allocations).
    // Gap-filling allocation (see NextFreeMb/Mw/Md/Mf below) skips them.
    private readonly HashSet<int> _usedMb = [];
    private readonly HashSet<int> _usedMw = [];
    private readonly HashSet<int> _usedMd = [];
    private readonly HashSet<int> _usedMf = [];

    /// <summary>Record an explicitly addressed slot so auto-allocation skips it and the arena size covers it.</summary>
    private void MarkUsed(MemoryArea area, int offset, int bitOffset)
    {
        switch (area)
        {
            case MemoryArea.Mb:
                // Mb is tracked by absolute bit: %MX1.5 marks 13.
                _usedMb.Add(offset * 8 + bitOffset);
                _mbMaxBit = Math.Max(_mbMaxBit, offset * 8 + bitOffset);
                break;
            case MemoryArea.Mw:
                _usedMw.Add(offset);
                _mwMaxSlot = Math.Max(_mwMaxSlot, offset);
                break;
            case MemoryArea.Md:
                _usedMd.Add(offset);
                _mdMaxSlot = Math.Max(_mdMaxSlot, offset);
                break;
            case MemoryArea.Mf:
            case MemoryArea.Mr:
                _usedMf.Add(offset);
                _mfMaxSlot = Math.Max(_mfMaxSlot, offset);
                break;
        }
    }

    // Index of the next free bit in MB (MB is bit-addressed). Advances past occupied
    // bits so an auto-allocated slot can't land on an explicitly declared one.
    private int NextFreeMb()
    {
        while (_usedMb.Contains(_mbOffset)) _mbOffset++;
        // _mbOffset only moves forward. Taken bits are skipped when reached, and bits below it are
        // never reconsidered.
        int bit = _mbOffset++;
        _usedMb.Add(bit);
        if (bit > _mbMaxBit) _mbMaxBit = bit;
        return bit;
    }
    private int NextFreeMw()
    {
        while (_usedMw.Contains(_mwOffset)) _mwOffset++;
        int s = _mwOffset++;
        _usedMw.Add(s);
        if (s > _mwMaxSlot) _mwMaxSlot = s;
        return s;
    }
    /// <summary>
    /// A one-slot block, so single Md slots and multi-slot blocks follow one skip rule.
    /// </summary>
    private int NextFreeMd() => NextFreeMdBlock(1);
    private int NextFreeMf()
    {
        while (_usedMf.Contains(_mfOffset)) _mfOffset++;
        int s = _mfOffset++;
        _usedMf.Add(s);
        if (s > _mfMaxSlot) _mfMaxSlot = s;
        return s;
    }

    /// <summary>
    /// Allocate n contiguous MD (32-bit dword) slots, skipping any slot already taken.
    /// Used for multi-slot blocks (PYFB, DRUM tables); NextFreeMd
    /// delegates here with n=1, so there is exactly one gap-filling allocator for MD.
    /// The block's own occupancy is marked used so a later allocation can't land inside it.
    /// </summary>
    private int NextFreeMdBlock(int n)
    {
        int start = _mdOffset;
        // With _mdOffset 3, slots 5 and 6 taken and n = 3: the window 3..5 hits 5 and restarts at
        // 6, 6 is taken so it restarts at 7, and 7..9 are clear. The result is 7 and _mdOffset
        // becomes 10. The skipped slots 3 and 4 are never revisited, because later allocations
        // start at _mdOffset.
        while (true)
        {
            bool clear = true;
            for (int i = 0; i < n; i++)
            {
                if (_usedMd.Contains(start + i)) { start = start + i + 1; clear = false; break; }
            }
            if (clear) break;
        }
        for (int i = 0; i < n; i++) _usedMd.Add(start + i);
        _mdOffset = start + n;
        if (start + n - 1 > _mdMaxSlot) _mdMaxSlot = start + n - 1;
        return start;
    }
    
    /// <summary>
    /// Get all symbols
    /// </summary>
    public IReadOnlyDictionary<string, Symbol> Symbols => _symbols;
    
    /// <summary>
    /// Get all function block definitions
    /// </summary>
    public IReadOnlyDictionary<string, FbTypeDefinition> FbTypes => _fbTypes;
    
    /// <summary>
    /// Get all function block instances
    /// </summary>
    public IReadOnlyList<FbInstance> FbInstances => _fbInstances;
    
    /// <summary>
    /// Get all IO devices
    /// </summary>
    public IReadOnlyList<IoDevice> IoDevices => _ioDevices;
    
    /// <summary>
    /// Get all IO point mappings
    /// </summary>
    public IReadOnlyList<IoPointMapping> IoPointMappings => _ioPointMappings;
    
    /// <summary>
    /// Build symbol table from project
    /// </summary>
    public void Build(PlcProject project)
    {
        // First, register builtin FB types
        RegisterBuiltinFbTypes();

        // Register user-defined FB types
        foreach (FunctionBlockEntry fb in project.FunctionBlocks)
            RegisterFbType(fb.Definition);

        // Process IO map BEFORE globals: a global's peer/EIP read needs its
        // IO device to be registered already.
        if (project.IoMap != null)
        {
            ProcessIoMap(project.IoMap);
            // Coalescing runs before globals are processed. So the peer and EtherNet/IP reads that
            // ProcessGlobalSymbol adds later are never merged, and they end up after the IO-map
            // writes in the list.
            CoalesceIoReads();
        }

        // Process global symbols
        if (project.Symbols != null)
        {
            ProcessGlobalSymbols(project.Symbols);
        }

        // Process program declarations
        foreach (LadderProgramEntry prog in project.LadderPrograms.Where(p => p.FunctionBlock == null))
        {
            // FB types are registered above, so a declaration whose type is an FB name is
            // recognized and skipped here.
            ProcessProgramDeclarations(prog.Program);
        }

        // Add system generated discrete inputs for device health
        GenerateHealthTags();
        
        // Add cellular modem and cloud status tags
        GenerateCloudHealthTags();
    }
    
    /// <summary>
    /// Register builtin FB types (TON, TOF, CTU, etc.)
    /// </summary>
    private void RegisterBuiltinFbTypes()
    {
        // TON - Timer On Delay
        RegisterBuiltinFb("TON", 
            [("IN", "BOOL"), ("PT", "TIME"), ("UNIT", "DINT")],
            [("Q", "BOOL"), ("ET", "TIME")],
            [("running", "BOOL"), ("start_time", "DINT")]);
        
        // TOF - Timer Off Delay
        RegisterBuiltinFb("TOF",
            [("IN", "BOOL"), ("PT", "TIME"), ("UNIT", "DINT")],
            [("Q", "BOOL"), ("ET", "TIME")],
            [("running", "BOOL"), ("start_time", "DINT")]);
        
        // TP - Timer Pulse
        RegisterBuiltinFb("TP",
            [("IN", "BOOL"), ("PT", "TIME"), ("UNIT", "DINT")],
            [("Q", "BOOL"), ("ET", "TIME")],
            [("running", "BOOL"), ("start_time", "DINT")]);
        
        // CTU - Count Up
        RegisterBuiltinFb("CTU",
            [("CU", "BOOL"), ("R", "BOOL"), ("PV", "INT")],
            [("Q", "BOOL"), ("CV", "INT")],
            [("prev_cu", "BOOL")]);
        
        // CTD - Count Down
        RegisterBuiltinFb("CTD",
            [("CD", "BOOL"), ("LD", "BOOL"), ("PV", "INT")],
            [("Q", "BOOL"), ("CV", "INT")],
            [("prev_cd", "BOOL")]);
        
        // CTUD - Count Up/Down
        RegisterBuiltinFb("CTUD",
            [("CU", "BOOL"), ("CD", "BOOL"), ("R", "BOOL"), ("LD", "BOOL"), ("PV", "INT")],
            [("QU", "BOOL"), ("QD", "BOOL"), ("CV", "INT")],
            [("prev_cu", "BOOL"), ("prev_cd", "BOOL")]);
        
        // R_TRIG - Rising Edge
        RegisterBuiltinFb("R_TRIG",
            [("CLK", "BOOL")],
            [("Q", "BOOL")],
            [("prev", "BOOL")]);
        
        // F_TRIG - Falling Edge
        RegisterBuiltinFb("F_TRIG",
            [("CLK", "BOOL")],
            [("Q", "BOOL")],
            [("prev", "BOOL")]);
        
        // SR - Set Dominant Flip-Flop
        RegisterBuiltinFb("SR",
            [("S1", "BOOL"), ("R", "BOOL")],
            [("Q1", "BOOL")],
            []);
        
        // RS - Reset Dominant Flip-Flop
        RegisterBuiltinFb("RS",
            [("S", "BOOL"), ("R1", "BOOL")],
            [("Q1", "BOOL")],
            []);
        
        // MATH - Integer Arithmetic
        RegisterBuiltinFb("MATH",
            [("IN", "BOOL"), ("IN1", "DINT"), ("IN2", "DINT"), ("OP", "DINT"), ("MODE", "DINT")],
            [("OUT", "DINT")],
            []);
        
        // LIMIT - Clamp
        RegisterBuiltinFb("LIMIT",
            [("IN", "BOOL"), ("MN", "DINT"), ("IN_VAL", "DINT"), ("MX", "DINT"), ("MODE", "DINT")],
            [("OUT", "DINT")],
            []);
        
        // SEL - Binary Select
        RegisterBuiltinFb("SEL",
            [("IN", "BOOL"), ("G", "BOOL"), ("IN0", "DINT"), ("IN1", "DINT"), ("MODE", "DINT")],
            [("OUT", "DINT")],
            []);
        
        // SCALE - Linear Scale Block
        RegisterBuiltinFb("SCALE",
            [("IN", "BOOL"), ("IN_VAL", "DINT"), ("IN_LO", "DINT"), ("IN_HI", "DINT"), ("OUT_LO", "DINT"), ("OUT_HI", "DINT"), ("CLAMP", "BOOL")],
            [("OUT", "DINT")],
            []);

        // PYFB - Py FB block
        RegisterBuiltinFb("PYFB",
            [("IN", "BOOL"), ("FUNC", "DINT"), ("A1", "DINT"), ("A2", "DINT"), ("A3", "DINT"), ("A4", "DINT"), ("TO", "DINT"), ("BASE", "DINT")],
            [("DONE", "BOOL"), ("ERR", "BOOL"), ("OUT", "DINT"), ("ECODE", "DINT")],
            [("prev_in", "DINT"), ("seq", "DINT"), ("t_req", "DINT"), ("pending", "DINT"), ("last_good", "DINT"), ("done_seq", "DINT")]);

        // CMP - Integer Comparison Block
        RegisterBuiltinFb("CMP",
            [("IN", "BOOL"), ("IN1", "DINT"), ("IN2", "DINT"), ("MODE", "DINT")],
            [("GT", "BOOL"), ("EQ", "BOOL"), ("LT", "BOOL")],
            []);
        
        // PACK - 16-Channel Boolean Packer Block
        RegisterBuiltinFb("PACK",
            [("IN", "BOOL"), ("B0", "BOOL"), ("B1", "BOOL"), ("B2", "BOOL"), ("B3", "BOOL"),
             ("B4", "BOOL"), ("B5", "BOOL"), ("B6", "BOOL"), ("B7", "BOOL"),
             ("B8", "BOOL"), ("B9", "BOOL"), ("B10", "BOOL"), ("B11", "BOOL"),
             ("B12", "BOOL"), ("B13", "BOOL"), ("B14", "BOOL"), ("B15", "BOOL")],
            [("OUT", "DINT")],
            []);
        
        // UNPACK - 16-Channel Boolean Unpacker Block
        RegisterBuiltinFb("UNPACK",
            [("IN", "BOOL"), ("PACKED", "DINT")],
            [("B0", "BOOL"), ("B1", "BOOL"), ("B2", "BOOL"), ("B3", "BOOL"),
             ("B4", "BOOL"), ("B5", "BOOL"), ("B6", "BOOL"), ("B7", "BOOL"),
             ("B8", "BOOL"), ("B9", "BOOL"), ("B10", "BOOL"), ("B11", "BOOL"),
             ("B12", "BOOL"), ("B13", "BOOL"), ("B14", "BOOL"), ("B15", "BOOL")],
            []);
        
        // FLASH - Flasher Block
        RegisterBuiltinFb("FLASH",
            [("IN", "BOOL"), ("RATE", "DINT")],
            [("Q", "BOOL")],
            [("running", "BOOL"), ("t_start", "DINT")]);
        
        // MUX - 8-Channel DINT Multiplexer
        RegisterBuiltinFb("MUX",
            [("IN", "BOOL"), ("K", "DINT"), ("IN0", "DINT"), ("IN1", "DINT"), ("IN2", "DINT"),
             ("IN3", "DINT"), ("IN4", "DINT"), ("IN5", "DINT"), ("IN6", "DINT"), ("IN7", "DINT"),
             ("MODE", "DINT")],
            [("OUT", "DINT")],
            []);
        
        // HYST - Hysteresis Band Comparator
        RegisterBuiltinFb("HYST",
            [("IN", "BOOL"), ("IN_VAL", "DINT"), ("ON_LEVEL", "DINT"), ("OFF_LEVEL", "DINT"), ("MODE", "DINT")],
            [("Q", "BOOL")],
            [("q_state", "BOOL")]);
        
        // TONR - Timer On Delay (pausable)
        RegisterBuiltinFb("TONR",
            [("IN", "BOOL"), ("PT", "DINT"), ("UNIT", "DINT"), ("R", "BOOL"), ("ACC", "DINT")],
            [("Q", "BOOL"), ("ET", "DINT"), ("ACC_OUT", "DINT")],
            [("t_last", "DINT"), ("frac_ms", "DINT")]);
        
        // TOTALIZER - Flow Totalizer
        RegisterBuiltinFb("TOTALIZER",
            [("IN", "BOOL"), ("RATE", "DINT"), ("TIMEBASE", "DINT"), ("ACC", "DINT"), ("RESET", "BOOL"), ("MODE", "DINT")],
            [("TOTAL", "DINT"), ("ACC_OUT", "DINT")],
            [("t_last", "DINT"), ("frac", "DINT")]);
        
        // FILTER - First-Order Filter
        RegisterBuiltinFb("FILTER",
            [("IN", "BOOL"), ("IN_VAL", "DINT"), ("TC", "DINT"), ("MODE", "DINT")],
            [("OUT", "DINT")],
            [("y", "DINT"), ("t_last", "DINT")]);
        
        // ROC - Rate of Change
        RegisterBuiltinFb("ROC",
            [("IN", "BOOL"), ("IN_VAL", "DINT"), ("PERIOD", "DINT"), ("TIMEBASE", "DINT"), ("MODE", "DINT")],
            [("OUT", "DINT")],
            [("last", "DINT"), ("t_last", "DINT"), ("primed", "BOOL")]);
        
        // PID - PID Controller
        RegisterBuiltinFb("PID",
            [("IN", "BOOL"), ("SP", "REAL"), ("PV", "REAL"), ("KP", "REAL"), ("KI_TI", "REAL"),
             ("KD_TD", "REAL"), ("FORM", "DINT"), ("MODE_AUTO", "BOOL"), ("CV_MAN", "REAL"),
             ("CV_MIN", "REAL"), ("CV_MAX", "REAL"), ("DIRECT", "BOOL"), ("SAMPLE_MS", "DINT")],
            [("CV", "REAL"), ("ERR", "REAL"), ("SAT", "BOOL")],
            [("integral", "REAL"), ("last_pv", "REAL"), ("t_last", "DINT"), ("primed", "BOOL")]);
        
        // ALTERNATOR - Round-Robin Alternator
        RegisterBuiltinFb("ALTERNATOR",
            [("IN", "BOOL"), ("CALL", "DINT"), ("MODE", "DINT"), ("ROTATE", "BOOL"), ("AVAIL1", "BOOL"), ("AVAIL2", "BOOL"), ("AVAIL3", "BOOL"), ("RT1", "DINT"), ("RT2", "DINT"), ("RT3", "DINT")],
            [("RUN1", "BOOL"), ("RUN2", "BOOL"), ("RUN3", "BOOL"), ("LEAD", "DINT")],
            [("lead_idx", "DINT"), ("prev_rotate", "BOOL"), ("prev_call", "DINT")]);
        
        // MEQ - Masked Equal
        RegisterBuiltinFb("MEQ",
            [("IN", "BOOL"), ("IN1", "DINT"), ("MASK", "DINT"), ("IN2", "DINT")],
            [("Q", "BOOL")],
            []);
        
        // DEBOUNCE - On-delay debounce
        RegisterBuiltinFb("DEBOUNCE",
            [("IN", "BOOL"), ("PT", "DINT"), ("UNIT", "DINT")],
            [("Q", "BOOL"), ("ET", "TIME")],
            [("t_last", "DINT"), ("elapsed", "DINT")]);
        
        // MOTOR - Process Motor Block
        RegisterBuiltinFb("MOTOR",
            [("CALL", "BOOL"), ("RUN_FB", "BOOL"), ("MODE", "DINT"), ("OL", "BOOL"), ("FTS_T", "DINT"), ("UNIT", "DINT"), ("SP", "DINT"), ("STARTS", "DINT"), ("RT", "DINT")],
            [("RUN", "BOOL"), ("SPEED", "DINT"), ("FTS", "BOOL"), ("FLT", "BOOL"), ("STARTS_OUT", "DINT"), ("RT_OUT", "DINT")],
            [("t_last", "DINT"), ("fts_ms", "DINT"), ("run_ms", "DINT"), ("prev_run", "DINT")]);
        
        // VALVE - Valve Block
        RegisterBuiltinFb("VALVE",
            [("CALL_OPEN", "BOOL"), ("CALL_CLOSE", "BOOL"), ("OPEN_FB", "BOOL"), ("CLOSE_FB", "BOOL"), ("MODE", "DINT"), ("PT", "DINT"), ("UNIT", "DINT"), ("HAS_OFB", "BOOL"), ("HAS_CFB", "BOOL"), ("HAS_CLOSE", "BOOL"), ("HAS_CCALL", "BOOL")],
            [("OPEN", "BOOL"), ("CLOSE", "BOOL"), ("FTO", "BOOL"), ("FTC", "BOOL")],
            [("t_last", "DINT"), ("o_ms", "DINT"), ("c_ms", "DINT")]);
        
        // FIRSTOUT - 16-input first-out recorder
        RegisterBuiltinFb("FIRSTOUT",
            [("IN1", "BOOL"), ("IN2", "BOOL"), ("IN3", "BOOL"), ("IN4", "BOOL"), ("IN5", "BOOL"), ("IN6", "BOOL"), ("IN7", "BOOL"), ("IN8", "BOOL"), ("IN9", "BOOL"), ("IN10", "BOOL"), ("IN11", "BOOL"), ("IN12", "BOOL"), ("IN13", "BOOL"), ("IN14", "BOOL"), ("IN15", "BOOL"), ("IN16", "BOOL"), ("COUNT", "DINT")],
            [("OK", "BOOL"), ("FIRST", "DINT")],
            [("prev_ok", "DINT")]);
        
        // DRUM - Drum Sequencer
        RegisterBuiltinFb("DRUM",
            [("IN", "BOOL"), ("MODE", "DINT"), ("EV", "BOOL"), ("RST", "BOOL"), ("JOG", "BOOL"), ("LOOP", "BOOL"), ("TBL", "DINT"), ("TTBL", "DINT"), ("N", "DINT"), ("STEP_IN", "DINT")],
            [("STEP", "DINT"), ("PAT", "DINT"), ("DONE", "BOOL"), ("ET", "DINT"), ("PT", "DINT")],
            [("t_last", "DINT"), ("step_ms", "DINT"), ("prev_in", "DINT"), ("prev_ev", "DINT"), ("prev_jog", "DINT"), ("finished", "DINT")]);
        
        // RTC - calendar/clock
        RegisterBuiltinFb("RTC",
            [("EN", "BOOL")],
            [("VALID", "BOOL"), ("YEAR", "DINT"), ("MONTH", "DINT"), ("DAY", "DINT"), ("DOW", "DINT"), ("HOUR", "DINT"), ("MIN", "DINT"), ("SEC", "DINT"), ("TOD", "DINT"), ("DOY", "DINT")],
            []);
        
        // SCHED - weekly on/off scheduler
        RegisterBuiltinFb("SCHED",
            [("EN", "BOOL"), ("ON_TOD", "DINT"), ("OFF_TOD", "DINT"), ("DOW_MASK", "DINT"), ("HOLD", "BOOL")],
            [("Q", "BOOL"), ("ACTIVE_DAY", "BOOL"), ("NEXT_MIN", "DINT")],
            []);
}

    /// <summary>
    /// Register a builtin FB type
    /// </summary>
    private void RegisterBuiltinFb(
        string name, 
        (string, string)[] inputs, 
        (string, string)[] outputs,
        (string, string)[] state)
    {
        // TypeIndex is the number of types registered before this one, so the builtins get 0, 1,
        // 2… in the order above.
        FbTypeDefinition fbType = new()
        {
            Name = name,
            TypeIndex = _fbTypes.Count
        };
        
        int offset = 0;
        
        // Inputs
        foreach ((string varName, string typeStr) in inputs)
        {
            DataType varType = DataType.FromString(typeStr);
            // Every var starts on a 4-byte boundary, whatever its own size.
            offset = Align(offset, 4);
            fbType.InputVars.Add(new FbVarInfo
            {
                Name = varName,
                DataType = varType,
                Offset = offset
            });
            // Each slot is at least 4 bytes wide.
            offset += Math.Max(varType.TotalSize, 4);
        }

        // Outputs
        foreach ((string varName, string typeStr) in outputs)
        {
            DataType varType = DataType.FromString(typeStr);
            offset = Align(offset, 4);
            fbType.OutputVars.Add(new FbVarInfo
            {
                Name = varName,
                DataType = varType,
                Offset = offset
            });
            offset += Math.Max(varType.TotalSize, 4);
        }

        // State
        foreach ((string varName, string typeStr) in state)
        {
            DataType varType = DataType.FromString(typeStr);
            offset = Align(offset, 4);
            fbType.StateVars.Add(new FbVarInfo
            {
                Name = varName,
                DataType = varType,
                Offset = offset
            });
            offset += Math.Max(varType.TotalSize, 4);
        }
        
        // When every type is at most 4 bytes, each var takes one 4-byte slot. CTU's six vars then
        // sit at 0..20, giving a StateSize of 24.
        fbType.StateSize = Align(offset, 4);
        _fbTypes[name] = fbType;
    }

    /// <summary>
    /// Register a user-defined FB type.
    /// Computes byte offsets from type sizes with alignment.
    /// </summary>
    private void RegisterFbType(FbFile fb)
    {
        FbTypeDefinition fbType = new()
        {
            Name = fb.Name,
            Namespace = fb.Namespace,
            TypeIndex = _fbTypes.Count,
            SourceDefinition = fb
        };

        // A file without a layout aligns to 4.
        int alignment = fb.Layout?.Align ?? 4;
        int offset = 0;

        foreach (FbVarDefinition v in fb.Vars.Input)
        {
            DataType dt = ParseVarType(v);
            // Each var aligns to the smaller of its element size and the layout alignment. With
            // Align 4, a 2-byte element at offset 5 moves to 6, and an 8-byte one at offset 6
            // moves to 8.
            offset = Align(offset, Math.Min(dt.ElementSize, alignment));
            fbType.InputVars.Add(new FbVarInfo { Name = v.Name, DataType = dt, Offset = offset, DefaultValue = v.Default });
            offset += dt.TotalSize;
        }
        foreach (FbVarDefinition v in fb.Vars.Output)
        {
            DataType dt = ParseVarType(v);
            offset = Align(offset, Math.Min(dt.ElementSize, alignment));
            fbType.OutputVars.Add(new FbVarInfo { Name = v.Name, DataType = dt, Offset = offset, DefaultValue = v.Default });
            offset += dt.TotalSize;
        }
        foreach (FbVarDefinition v in fb.Vars.Inout)
        {
            DataType dt = ParseVarType(v);
            offset = Align(offset, Math.Min(dt.ElementSize, alignment));
            fbType.InoutVars.Add(new FbVarInfo { Name = v.Name, DataType = dt, Offset = offset, DefaultValue = v.Default });
            offset += dt.TotalSize;
        }
        foreach (FbVarDefinition v in fb.Vars.State)
        {
            DataType dt = ParseVarType(v);
            offset = Align(offset, Math.Min(dt.ElementSize, alignment));
            fbType.StateVars.Add(new FbVarInfo { Name = v.Name, DataType = dt, Offset = offset, DefaultValue = v.Default });
            offset += dt.TotalSize;
        }

        // Rounded to the layout alignment, not to 4. CreateFbInstance realigns each instance start
        // to 4.
        fbType.StateSize = Align(offset, alignment);
        _fbTypes[fb.Name] = fbType;
    }

    private static DataType ParseVarType(FbVarDefinition v)
        => DataType.FromString(v.Type);

    /// <summary>
    /// Decide which memory segment an auto-allocated slot of the given base type belongs in.
    /// </summary>
    private static MemoryArea RouteAreaFor(BaseDataType bt) => bt switch
    {
        BaseDataType.BOOL => MemoryArea.Mb,
        BaseDataType.REAL or BaseDataType.LREAL => MemoryArea.Mf,
        BaseDataType.BYTE or BaseDataType.WORD or BaseDataType.SINT or
            BaseDataType.INT or BaseDataType.USINT or BaseDataType.UINT
            => MemoryArea.Mw,
        _ => MemoryArea.Md,
    };

    /// <summary>
    /// Process IO map file
    /// </summary>
    private void ProcessIoMap(IoMapFile ioMap)
    {
        // Build port lookup table
        Dictionary<string, IoPort> ports = new(StringComparer.OrdinalIgnoreCase);
        // A map without ports is allowed. Any device with a port_ref then throws below.
        if (ioMap.Ports != null)
        {
            foreach ((string name, IoPort port) in ioMap.Ports)
            {
                ports[name] = port;
            }
        }
        
        // Process IO devices
        Dictionary<string, int> deviceIndexMap = new(StringComparer.OrdinalIgnoreCase);
        if (ioMap.Devices != null)
        {
            foreach (IoDevice device in ioMap.Devices)
            {
                // Apply port settings if port_ref is specified
                if (!string.IsNullOrEmpty(device.PortRef))
                {
                    if (!ports.TryGetValue(device.PortRef, out IoPort? port))
                    {
                        throw new InvalidOperationException($"Device '{device.Name}' references unknown port '{device.PortRef}'");
                    }
                    // Settings given on the device win, and the port only fills unset ones. Serial
                    // settings are copied only from a port whose type is rtu, in any letter case.
                    device.Type ??= port.Type;
                    if (port.Type?.ToLowerInvariant() == "rtu")
                    {
                        device.Uart ??= port.Uart;
                        device.Baud ??= port.Baud;
                        device.Parity ??= port.Parity;
                        device.StopBits ??= port.StopBits;
                        device.DataBits ??= port.DataBits;
                    }
                }
                
                // Read after the port is applied, so a type inherited from the port is the one
                // validated.
                string type = device.ResolvedType.ToLowerInvariant();

                // Validate that RTU devices have required fields
                if (type == "rtu" && device.Uart == null)
                {
                    throw new InvalidOperationException($"RTU device '{device.Name}' requires uart setting (set directly or via port)");
                }

                // Validate that TCP and ArenaTCP devices have required fields
                if ((type == "tcp" || device.IsArenaTcp || device.IsEthernetIp) && string.IsNullOrEmpty(device.Ip))
                {
                    throw new InvalidOperationException($"{(device.IsEthernetIp ? "EtherNet/IP" : "TCP")} device '{device.Name}' requires ip setting");
                }

                // Names are keyed case-insensitively. A later device with a repeated name takes
                // that name here, while both stay in _ioDevices.
                deviceIndexMap[device.Name] = _ioDevices.Count;
                _ioDevices.Add(device);
            }
        }
        
        // Process digital inputs (%I area)
        foreach (IoPoint input in ioMap.DigitalInputs)
        {
            // _diOffset counts bits. The eleventh input (10) becomes byte 1, bit 2.
            Symbol symbol = new()
            {
                Name = input.Name,
                QualifiedName = input.Name,
                DataType = DataType.Bool,
                Area = MemoryArea.DI,
                Offset = _diOffset / 8,
                BitOffset = _diOffset % 8,
            };
            _symbols[input.Name] = symbol;
            
            // A point that is disabled, has no source, or names an unregistered device still gets
            // a symbol, but no mapping. LintValidator reports the unknown-device case as W-IO-1.
            if (input.Enabled && input.Source != null && deviceIndexMap.TryGetValue(input.Source.Device, out int deviceIdx))
            {
                _ioPointMappings.Add(CreateIoMapping(input, deviceIdx, false, MemoryArea.DI, (ushort)_diOffset, (byte)(input.Source.Bit ?? 0)));
            }
            
            // The offset advances even when no mapping is made. A disabled or unmapped point keeps
            // its address, and later points do not shift.
            _diOffset++;
        }
        
        // Process digital outputs (%Q area)
        foreach (IoPoint output in ioMap.DigitalOutputs)
        {
            Symbol symbol = new()
            {
                Name = output.Name,
                QualifiedName = output.Name,
                DataType = DataType.Bool,
                Area = MemoryArea.DQ,
                Offset = _dqOffset / 8,
                BitOffset = _dqOffset % 8,
            };
            _symbols[output.Name] = symbol;
            
            if (output.Enabled && output.Source != null && deviceIndexMap.TryGetValue(output.Source.Device, out int deviceIdx))
            {
                _ioPointMappings.Add(CreateIoMapping(output, deviceIdx, true, MemoryArea.DQ, (ushort)_dqOffset, (byte)(output.Source.Bit ?? 0)));
            }
            
            _dqOffset++;
        }
        
        // Process analog inputs (%IW area)
        foreach (IoPoint input in ioMap.AnalogsIn)
        {
            Symbol symbol = new()
            {
                Name = input.Name,
                QualifiedName = input.Name,
                DataType = DataType.Int,
                Area = MemoryArea.AI,
                Offset = _aiOffset,
            };
            _symbols[input.Name] = symbol;
            
            if (input.Enabled && input.Source != null && deviceIndexMap.TryGetValue(input.Source.Device, out int deviceIdx))
            {
                // _aiOffset counts bytes in steps of 2, while the mapping stores a word index. The
                // third input has symbol Offset 4 and ArenaOffset 2.
                _ioPointMappings.Add(CreateIoMapping(input, deviceIdx, false, MemoryArea.AI, (ushort)(_aiOffset / 2), 0));
            }
            
            _aiOffset += 2;
        }
        
        // Process analog outputs (%QW area)
        foreach (IoPoint output in ioMap.AnalogsOut)
        {
            Symbol symbol = new()
            {
                Name = output.Name,
                QualifiedName = output.Name,
                DataType = DataType.Int,
                Area = MemoryArea.AQ,
                Offset = _aqOffset,
            };
            _symbols[output.Name] = symbol;
            
            if (output.Enabled && output.Source != null && deviceIndexMap.TryGetValue(output.Source.Device, out int deviceIdx))
            {
                _ioPointMappings.Add(CreateIoMapping(output, deviceIdx, true, MemoryArea.AQ, (ushort)(_aqOffset / 2), 0));
            }
            
            _aqOffset += 2;
        }
    }
    
    /// <summary>
    /// Create an IO point mapping from an IO point definition
    /// </summary>
    private static IoPointMapping CreateIoMapping(
        IoPoint point, 
        int deviceIndex, 
        bool isOutput, 
        MemoryArea arena, 
        ushort arenaOffset,
        byte bitOffset)
    {
        // Callers pass only points whose Source is set.
        IoSource source = point.Source!;

        // Discrete points are always bit-typed
        byte dataType = arena is MemoryArea.DI or MemoryArea.DQ
            ? (byte)0
            : ParseDataType(source.Type);

        return new IoPointMapping
        {
            Name = point.Name,
            DeviceName = source.Device,
            DeviceIndex = deviceIndex,
            IsOutput = isOutput,
            MbTable = ParseMbTable(source.Table),
            DataType = dataType,
            MbAddress = (ushort)source.Address,
            MbCount = GetRegisterCount(source.Type),
            Arena = arena,
            ArenaOffset = arenaOffset,
            BitOffset = bitOffset,
            PollMs = (ushort)(source.PollMs ?? 0),
            Mask = (ushort)(source.Mask ?? 0xFFFF),
        };
    }
    
    /// <summary>
    /// Intern a PLC tag path; returns its stable index in EipStrings.
    /// </summary>
    private ushort EipStringIndex(string s)
    {
        // List.IndexOf uses string equality, which is case-sensitive. "Tank" and "tank" therefore
        // get separate entries.
        int idx = EipStrings.IndexOf(s);
        if (idx < 0) { idx = EipStrings.Count; EipStrings.Add(s); }
        return (ushort)idx;
    }

    /// <summary>
    /// EtherNet/IP read: triggerless read from {device, plc tag=atcpsa}
    /// into a local symbol.
    /// </summary>
    private void AddEipMapping(SymbolDefinition def, Symbol local)
    {
        int deviceIdx = _ioDevices.FindIndex(d =>
            string.Equals(d.Name, def.ArenaTcpDevice, StringComparison.OrdinalIgnoreCase));
        if (deviceIdx < 0) return;
        if (string.IsNullOrWhiteSpace(def.ArenaTcpSourceAddress))
        {
            Console.WriteLine($"  [W-EIP-1] '{def.Name}' has no PLC tag path (atcpsa) - no read emitted");
            return;
        }

        byte valueKind, dataType;
        switch (local.Area)
        {
            case MemoryArea.DI: case MemoryArea.DQ: case MemoryArea.Mb:
                valueKind = 0; dataType = 0; break;
            case MemoryArea.AI: case MemoryArea.AQ: case MemoryArea.Mw:
                valueKind = 2; dataType = 1; break;
            case MemoryArea.Md:
                valueKind = 3; dataType = 2; break;
            case MemoryArea.Mf: case MemoryArea.Mr:
                valueKind = 4; dataType = 3; break;
            default:
                Console.WriteLine($"  [W-EIP-2] '{def.Name}': area {local.Area} cannot hold a PLC tag");
                return;
        }

        // Bit areas use an absolute bit index: Mb byte 2, bit 3 gives 19. Other areas use the slot
        // offset.
        int localIndex = (local.Area is MemoryArea.DI or MemoryArea.DQ or MemoryArea.Mb)
            ? local.Offset * 8 + local.BitOffset
            : local.Offset;

        // The path is trimmed before interning, so " Tag " and "Tag" share one index.
        ushort sidx = EipStringIndex(def.ArenaTcpSourceAddress!.Trim());
        _ioPointMappings.Add(new IoPointMapping
        {
            Name = def.Name,
            DeviceName = _ioDevices[deviceIdx].Name,
            DeviceIndex = deviceIdx,
            IsOutput = false,
            MbTable = valueKind,    // EIP value kind code
            DataType = dataType,
            MbAddress = sidx,       // index into EipStrings
            MbCount = 1,
            Arena = local.Area,
            ArenaOffset = (ushort)localIndex,
            BitOffset = 0,
            PollMs = 0,
            Mask = 1,
        });
    }

    /// <summary>
    /// Peer (ArenaTCP) READ: a triggerless mapping from
    /// {peer device, peer address=atcpsa} into a LOCAL symbol.
    /// </summary>
    private void AddPeerMapping(SymbolDefinition def, Symbol local)
    {
        // Invalid definitions are warned about and skipped, not thrown.
        int deviceIdx = _ioDevices.FindIndex(d =>
            string.Equals(d.Name, def.ArenaTcpDevice, StringComparison.OrdinalIgnoreCase));
        if (deviceIdx < 0 || !_ioDevices[deviceIdx].IsArenaTcp)
        {
            Console.WriteLine($"  [W-PEER-1] '{def.Name}' references peer device '{def.ArenaTcpDevice}' " +
                              $"which is not an ArenaTCP device in io_map.yaml - no read emitted");
            return;
        }
        // An address made only of spaces passes this check. It then fails the '%' test in
        // ParseAtAddress and is reported as W-PEER-3.
        if (string.IsNullOrEmpty(def.ArenaTcpSourceAddress))
        {
            Console.WriteLine($"  [W-PEER-2] '{def.Name}' has no peer address (atcpsa) - no read emitted");
            return;
        }

        MemoryArea peerArea;
        int peerOffset, peerBitOffset;
        // ParseAtAddress throws ArgumentException on a bad prefix, and int.Parse throws on a bad
        // number. Every such failure becomes W-PEER-3.
        try
        {
            (peerArea, peerOffset, peerBitOffset) = ParseAtAddress(def.ArenaTcpSourceAddress);
        }
        catch (Exception)
        {
            Console.WriteLine($"  [W-PEER-3] '{def.Name}': cannot parse peer address '{def.ArenaTcpSourceAddress}'");
            return;
        }

        // These peer area codes are numbered independently of the EtherNet/IP value kinds,
        // although both are stored in MbTable.
        byte peerAreaCode, peerDataType;
        switch (peerArea)
        {
            case MemoryArea.DI: peerAreaCode = 0; peerDataType = 0; break;
            case MemoryArea.DQ: peerAreaCode = 1; peerDataType = 0; break;
            case MemoryArea.AI: peerAreaCode = 2; peerDataType = 1; break;
            case MemoryArea.AQ: peerAreaCode = 3; peerDataType = 1; break;
            case MemoryArea.Mb: peerAreaCode = 4; peerDataType = 0; break;
            case MemoryArea.Md: peerAreaCode = 5; peerDataType = 2; break;
            case MemoryArea.Mf: case MemoryArea.Mr:
                peerAreaCode = 6; peerDataType = 3; break;
            case MemoryArea.Mw: peerAreaCode = 7; peerDataType = 1; break;
            default:
                Console.WriteLine($"  [W-PEER-4] '{def.Name}': peer area {peerArea} cannot be read");
                return;
        }

        // peer_index: bit position for bit areas (DI/DQ/Mb), element offset otherwise.
        int peerIndex = (peerArea is MemoryArea.DI or MemoryArea.DQ or MemoryArea.Mb)
            ? peerOffset * 8 + peerBitOffset : peerOffset;

        // Bit areas are indexed by absolute bit. A local at Mb byte 2, bit 3 gives 19.
        int localIndex = (local.Area is MemoryArea.DI or MemoryArea.DQ or MemoryArea.Mb)
            ? local.Offset * 8 + local.BitOffset : local.Offset;

        _ioPointMappings.Add(new IoPointMapping
        {
            Name = def.Name,
            DeviceName = _ioDevices[deviceIdx].Name,
            DeviceIndex = deviceIdx,
            IsOutput = false,
            MbTable = peerAreaCode,          // peer area code
            DataType = peerDataType,
            MbAddress = (ushort)peerIndex,
            MbCount = 1,
            Arena = local.Area,
            ArenaOffset = (ushort)localIndex,
            BitOffset = 0,
            PollMs = 0,
            Mask = 0,
        });
    }

    /// <summary>
    /// Merge adjacent reads of the same device, table and type into one block read.
    /// Writes are kept unchanged and placed after the reads.
    /// </summary>
    private void CoalesceIoReads()
    {
        // With zero or one mapping, the list is left as it is and unsorted.
        if (_ioPointMappings.Count < 2) return;

        List<IoPointMapping> reads = _ioPointMappings
            .Where(p => !p.IsOutput)
            .OrderBy(p => p.DeviceIndex)
            .ThenBy(p => p.MbTable)
            .ThenBy(p => p.DataType)
            .ThenBy(p => p.MbAddress)
            .ToList();
        List<IoPointMapping> writes = _ioPointMappings.Where(p => p.IsOutput).ToList();

        List<IoPointMapping> merged = [];
        foreach (IoPointMapping read in reads)
        {
            if (merged.Count > 0)
            {
                IoPointMapping last = merged[^1];
                if (CanMerge(last, read))
                {
                    last.MbCount = (ushort)(last.MbCount + read.MbCount);
                    continue;
                }
            }
            // The first read of each block is copied, so growing MbCount on merged[^1] leaves the
            // original mapping unchanged. The merged block keeps the first point's Name,
            // ArenaOffset and BitOffset.
            merged.Add(new IoPointMapping
            {
                Name = read.Name,
                DeviceName = read.DeviceName,
                DeviceIndex = read.DeviceIndex,
                IsOutput = read.IsOutput,
                MbTable = read.MbTable,
                DataType = read.DataType,
                MbAddress = read.MbAddress,
                MbCount = read.MbCount,
                Arena = read.Arena,
                ArenaOffset = read.ArenaOffset,
                BitOffset = read.BitOffset,
                PollMs = read.PollMs,
                Mask = read.Mask,
            });
        }

        // Merged reads come first, sorted by device, table, type and address. The writes follow in
        // their original order.
        _ioPointMappings.Clear();
        _ioPointMappings.AddRange(merged);
        _ioPointMappings.AddRange(writes);
    }

    private static bool CanMerge(IoPointMapping prev, IoPointMapping next)
    {
        if (prev.DeviceIndex != next.DeviceIndex) return false;
        if (prev.MbTable != next.MbTable) return false;
        if (prev.DataType != next.DataType) return false;
        if (prev.IsOutput != next.IsOutput) return false;
        if (prev.PollMs != next.PollMs) return false;
        // Only points on the default poll rate are merged
        if (prev.PollMs != 0) return false;
        // Bit reads merge only when they share the same source bit. Register reads ignore
        // BitOffset.
        if (prev.DataType == 0 && prev.BitOffset != next.BitOffset) return false;

        // MbCount counts registers (two for each 32-bit int32, uint32 or real)
        if (next.MbAddress != prev.MbAddress + prev.MbCount) return false;
        // The local side must also be contiguous. For example, two int16 holding reads at
        // addresses 40 and 41 with ArenaOffset 0 and 1 merge into one read of count 2 at 40. The
        // same addresses with ArenaOffset 0 and 5 stay separate, even after sorting.
        if (next.ArenaOffset != prev.ArenaOffset + prev.MbCount) return false;

        // Bit tables (coils/discretes) allow larger requests than register tables
        int maxCount = prev.MbTable is 0 or 1 ? 2000 : 125;
        // Coil and discrete tables (codes 0 and 1) allow up to 2000 points per request, and
        // register tables allow 125. A merge that would pass the limit starts a new block instead.
        return prev.MbCount + next.MbCount <= maxCount;
    }
    
    /// <summary>
    /// Any unrecognized table name reads as holding registers (3).
    /// </summary>
    private static byte ParseMbTable(string table) => table.ToLowerInvariant() switch
    {
        "coil" or "coils" => 0,
        "discrete" or "discretes" => 1,
        "input" or "inputs" => 2,
        "hold" or "holding" => 3,
        _ => 3,
    };
    
    /// <summary>
    /// Any unrecognized type reads as int16 (1).
    /// </summary>
    private static byte ParseDataType(string type) => type.ToLowerInvariant() switch
    {
        "bit" or "bool" => 0,
        "int16" => 1,
        "uint16" => 2,
        "int32" => 3,
        "uint32" => 4,
        "real" or "float" => 5,
        _ => 1,
    };
    
    private static ushort GetRegisterCount(string type)
    {
        string t = type.ToLowerInvariant();
        // 32-bit values span two registers, and everything else spans one.
        return t is "int32" or "uint32" or "float" or "real" ? (ushort)2 : (ushort)1;
    }
    
    /// <summary>
    /// Process global symbols: explicitly addressed globals first (declaration order),
    /// then auto-allocated ones, so auto-allocation skips every slot an explicit
    /// address claims.
    /// </summary>
    private void ProcessGlobalSymbols(SymbolsFile symbolsFile)
    {
        List<SymbolDefinition> globals = symbolsFile.Globals;

        foreach (SymbolDefinition sym in globals.Where(s => !string.IsNullOrEmpty(s.EffectiveAddress)))
            ProcessGlobalSymbol(sym);
        foreach (SymbolDefinition sym in globals.Where(s => string.IsNullOrEmpty(s.EffectiveAddress)))
            ProcessGlobalSymbol(sym);
    }

    private void ProcessGlobalSymbol(SymbolDefinition sym)
    {
            DataType dataType = DataType.FromString(sym.Type);
            // When an AT address is given, its area replaces this routed one. The address decides
            // the area, not the type.
            MemoryArea area = RouteAreaFor(dataType.BaseType);

            int offset, bitOffset;

            if (!string.IsNullOrEmpty(sym.EffectiveAddress))
            {
                // Fixed AT address
                (area, offset, bitOffset) = ParseAtAddress(sym.EffectiveAddress);
                // MF and MR share the same arena; unify to MF for internal use.
                if (area == MemoryArea.Mr) area = MemoryArea.Mf;
                // Marked after Mr is folded into Mf, so both prefixes reserve slots in the same
                // set.
                MarkUsed(area, offset, bitOffset);
            }
            else
            {
                // Auto-allocate from the area arena
                (offset, bitOffset) = AllocateIn(area);
            }
            
            Symbol symbol = new()
            {
                Name = sym.Name,
                QualifiedName = sym.Name,
                DataType = dataType,
                Area = area,
                Offset = offset,
                BitOffset = bitOffset,
                IsRetain = sym.Class == VariableClass.VAR_RETAIN || sym.Class == VariableClass.VAR_PERSISTENT || sym.Class == VariableClass.CONST,
                IsSystemGenerated = sym.System,
                InitialValue = sym.Init,
                ModbusHr = !sym.ModbusExposed ? null : sym.ModbusHr,
                ModbusCoil = !sym.ModbusExposed ? null : sym.ModbusCoil,
                CipExposed = sym.CipExposed,
                CipWriteable = sym.CipWriteable,
                CipName = string.IsNullOrWhiteSpace(sym.CipName) ? null : sym.CipName.Trim(),
            };
            _symbols[sym.Name] = symbol;
            
            // Global atcp: peer or EtherNet/IP READ into this global.
            if (!string.IsNullOrEmpty(sym.ArenaTcpDevice))
            {
                IoDevice? gdev = _ioDevices.FirstOrDefault(d =>
                    string.Equals(d.Name, sym.ArenaTcpDevice, StringComparison.OrdinalIgnoreCase));
                // An EtherNet/IP device takes precedence. Any other atcp device, or a missing one,
                // goes to AddPeerMapping, which warns W-PEER-1 unless the device is ArenaTCP.
                if (gdev != null && gdev.IsEthernetIp) { AddEipMapping(sym, symbol); return; }
                AddPeerMapping(sym, symbol);
            }
    }
    
    /// <summary>
    /// Process program declarations (VAR blocks in program .st files)
    /// </summary>
    private void ProcessProgramDeclarations(LadderFile ladder)
    {
        foreach (VarDecl v in ladder.Decl)
        {
            // Skip FB instance declarations (type is an FB name, not a primitive type)
            // Users write: VAR
            //              MyTimer : TON;    (* FB instance - NOT variable *)
            //              MyInt   : INT;    (* Primitive variable *)
            //              END_VAR
            if (_fbTypes.ContainsKey(v.Type.Base))
            {
                continue; // FB instances are handled separately via _fbInstances
            }
            
            string qualifiedName = $"{ladder.Program}.{v.Name}";
            // Lo and Hi are null for a scalar declaration.
            DataType dt = DataType.FromString(v.Type.Base, v.Type.Array?.Lo, v.Type.Array?.Hi);
            MemoryArea area;
            int offset;
            int bitOffset = 0;

            if (!string.IsNullOrEmpty(v.At))
            {
                (area, offset, bitOffset) = ParseAtAddress(v.At);
                // Same folding as for globals: %MR and %MF address one arena.
                if (area == MemoryArea.Mr) area = MemoryArea.Mf;
                MarkUsed(area, offset, bitOffset);
            }
            else
            {
                area = RouteAreaFor(dt.BaseType);
                (offset, bitOffset) = AllocateIn(area);
            }
            
            Symbol symbol = new()
            {
                Name = v.Name,
                QualifiedName = qualifiedName,
                DataType = dt,
                Area = area,
                Offset = offset,
                BitOffset = bitOffset,
                InitialValue = v.Init is JsonElement init ? init.ToString() : v.Init,
                Scope = ladder.Program
            };
            
            _symbols[qualifiedName] = symbol;
            // The bare name is added only when no entry holds it yet. Globals are processed first
            // and keep their name, and when two programs declare the same local, the first program
            // processed keeps the bare key. GetSymbol tries "Program.Name" before the bare name.
            _symbols.TryAdd(v.Name, symbol);
        }
    }
    
    /// <summary>
    /// Create a function block instance
    /// </summary>
    public FbInstance CreateFbInstance(string instanceName, string typeName)
    {
        // An unknown type throws before any offset or list changes.
        if (!_fbTypes.TryGetValue(typeName, out FbTypeDefinition? fbType))
        {
            throw new InvalidOperationException($"Unknown function block type: {typeName}");
        }
        
        // User FB types may have a StateSize rounded only to Layout.Align, so each instance is
        // realigned here. After a 30-byte state at offset 0, the next instance starts at 32.
        _fbStateOffset = Align(_fbStateOffset, 4);
        
        FbInstance instance = new()
        {
            Name = instanceName,
            Type = fbType,
            StateOffset = _fbStateOffset,
            InstanceIndex = _fbInstances.Count
        };
        
        _fbInstances.Add(instance);
        _fbStateOffset += fbType.StateSize;
        
        return instance;
    }
    
    /// <summary>
    /// Get symbol by name
    /// </summary>
    public Symbol? GetSymbol(string name, string? currentScope = null)
    {
        // Try scoped name first
        if (currentScope != null && _symbols.TryGetValue($"{currentScope}.{name}", out Symbol? scoped))
        {
            return scoped;
        }

        // Fall back to direct name (will find globals or locals defined without scope prefix)
        _symbols.TryGetValue(name, out Symbol? symbol);
        return symbol;
    }

    /// <summary>
    /// Resolve a variable reference used in a rung: a declared symbol, a bit-select on a
    /// declared symbol, an auto-allocated symbol (when AllowUndeclared is set), or
    /// otherwise a recorded undeclared reference.
    /// </summary>
    /// <param name="typeHint">
    /// The type the context implies; used for auto-allocation and recorded for undeclared names.
    /// </param>
    public (Symbol? Symbol, int? BitOffset) ResolveVariable(string name, string? currentScope = null, DataType? typeHint = null, bool allowCreate = true)
    {
        // Direct lookup
        Symbol? symbol = GetSymbol(name, currentScope);
        if (symbol != null)
        {
            return (symbol, null);
        }

        // Check for bit-select (e.g., found_tank.6 or My_DWord.15)
        int lastDot = name.LastIndexOf('.');
        // Direct lookup runs first, so a table key such as "Main.Start" wins over bit-select
        // parsing. "found_tank.6" becomes base found_tank, bit 6. Only bits 0..31 qualify, so
        // "x.32" is treated as an undeclared name.
        if (lastDot > 0)
        {
            string baseName = name[..lastDot];
            string bitPart = name[(lastDot + 1)..];
            if (int.TryParse(bitPart, out int bit) && bit >= 0 && bit <= 31)
            {
                Symbol? baseSymbol = GetSymbol(baseName, currentScope);
                if (baseSymbol != null)
                {
                    return (baseSymbol, bit);
                }
            }
        }

        // Not declared.
        if (string.IsNullOrEmpty(name) || name.Contains(' '))
            return (null, null);

        // This point is reached only for non-empty names with no space that resolved neither
        // directly nor as a bit-select. Without AllowUndeclared, the first use stores its hint,
        // and a later hint replaces a null or BOOL one. A name first met as a contact and later as
        // a DINT operand is therefore reported as DINT.
        if (AllowUndeclared)
        {
            // Auto-allocate and warn.
            DataType inferred = typeHint ?? DataType.Bool;
            // Without a hint, the name is allocated as a BOOL, taking one Mb bit.
            Symbol autoSym = AllocateAutoSymbol(name, inferred);
            Console.Error.WriteLine($"[WARN] Auto-allocated undeclared variable '{name}' as {inferred.BaseType} {DescribeAddress(autoSym)}");
            return (autoSym, null);
        }

        // Record the reference; a real type hint replaces a missing or Bool one.
        if (!_undeclared.TryGetValue(name, out DataType? prior) || prior == null)
            _undeclared[name] = typeHint!;
        else if (typeHint != null && prior.BaseType == BaseDataType.BOOL)
            _undeclared[name] = typeHint;
        return (null, null);
    }

    /// <summary>Parse AT address (%IX0.3, %QW10, %MD0)</summary>
    private static (MemoryArea Area, int Offset, int BitOffset) ParseAtAddress(string at)
    {
        // Simple parser for %IX0.0, %QW0, %MD10, etc.
        if (!at.StartsWith('%'))
            throw new ArgumentException($"Invalid AT address: {at}");
        
        string rest = at[1..];
        if (rest.Length < 1)
            throw new ArgumentException($"Invalid AT address: {at}");
        
        MemoryArea area;
        int prefixLength;

        // Two-letter forms: %IX/%IW/%ID, %QX/%QW/%QD, %MX/%MW/%MD/%MF/%MR.
        if (rest.Length >= 2 && char.IsLetter(rest[1]))
        {
            // Area letters are matched case-sensitively, so %ix0.0 throws. %ID and %QD land in AI
            // and AQ, the same as %IW and %QW.
            area = rest[0] switch
            {
                'I' => rest[1] switch { 'W' => MemoryArea.AI, 'D' => MemoryArea.AI, 'X' => MemoryArea.DI, _ => throw new ArgumentException($"Invalid AT address: {at}") },
                'Q' => rest[1] switch { 'W' => MemoryArea.AQ, 'D' => MemoryArea.AQ, 'X' => MemoryArea.DQ, _ => throw new ArgumentException($"Invalid AT address: {at}") },
                'M' => rest[1] switch { 'X' => MemoryArea.Mb, 'W' => MemoryArea.Mw, 'D' => MemoryArea.Md, 'F' => MemoryArea.Mf, 'R' => MemoryArea.Mr, _ => throw new ArgumentException($"Invalid AT address: {at}") },
                _ => throw new ArgumentException($"Invalid AT address: {at}")
            };
            prefixLength = 2;
        }
        else
        {
            // Short form (%I, %Q, %M)
            area = rest[0] switch
            {
                'I' => MemoryArea.DI,
                'Q' => MemoryArea.DQ,
                'M' => MemoryArea.Mb,
                _ => throw new ArgumentException($"Invalid AT address: {at}")
            };
            // A bare %M13 falls into the Mb branch below, the same as %MX13.
            prefixLength = 1;
        }

        string numPart = rest[prefixLength..];
        
        int offset;
        int bitOffset = 0;
        
        // Dotted form: %IX0.3 gives byte 0, bit 3, and %MX1.5 gives byte 1, bit 5. Only the first
        // two parts are read. A non-numeric part makes int.Parse throw.
        if (numPart.Contains('.'))
        {
            string[] parts = numPart.Split('.');
            offset = int.Parse(parts[0]);
            bitOffset = int.Parse(parts[1]);
        }
        else
        {
            // Undotted form: %I5 gives DI byte 0, bit 5; %MX13 gives Mb byte 1, bit 5; %MW10 gives
            // Mw slot 10, bit 0.
            offset = int.Parse(numPart);
            // Short-form %I5 / %Q5 is a bit in byte 0; a bare %MX index is a bit number.
            if ((area == MemoryArea.DI || area == MemoryArea.DQ) && prefixLength == 1)
            {
                bitOffset = offset;
                offset = 0;
            }
            else if (area == MemoryArea.Mb)
            {
                bitOffset = offset % 8;
                offset /= 8;
            }
        }
        
        return (area, offset, bitOffset);
    }
    
    /// <summary>Align offset to boundary</summary>
    private static int Align(int offset, int alignment)
    {
        // Align(5, 4) = 8 and Align(8, 4) = 8. Alignment must be at least 1.
        return ((offset + alignment - 1) / alignment) * alignment;
    }
    
    /// <summary>
    /// Total %I bytes allocated (byte count — includes a partially-used final byte).
    /// </summary>
    public int DiSize => (_diOffset + 7) / 8;

    /// <summary>Total %Q bytes allocated (see DiSize for the bit-vs-byte distinction).</summary>
    public int DqSize => (_dqOffset + 7) / 8;

    /// <summary>%IW bytes allocated.</summary>
    public int AiSize => _aiOffset;

    /// <summary>%QW bytes allocated.</summary>
    public int AqSize => _aqOffset;

    /// <summary>%MB bytes — max(highest explicit bit + 1, allocated) so AT addresses aren't clobbered</summary>
    public int MbSize => (Math.Max(_mbMaxBit + 1, _mbOffset) + 7) / 8;

    /// <summary>%MW bytes.</summary>
    public int MwSize => Math.Max(_mwMaxSlot >= 0 ? _mwMaxSlot + 1 : 0, _mwOffset) * 2;

    /// <summary>%MD bytes.</summary>
    public int MdSize => Math.Max(_mdMaxSlot >= 0 ? _mdMaxSlot + 1 : 0, _mdOffset) * 4;

    /// <summary>%MF (mixed-float arena) bytes.</summary>
    public int MfSize => Math.Max(_mfMaxSlot >= 0 ? _mfMaxSlot + 1 : 0, _mfOffset) * 4;

    /// <summary>%MR arena bytes; aliases the merged %MF arena.</summary>
    public int MrSize => MfSize;

    /// <summary>Total bytes needed to hold every FB instance's state.</summary>
    public int FbStateSize => _fbStateOffset;

    /// <summary>Next free %MB auto-allocation offset (for compact TAG mapping)</summary>
    public int NextMbOffset => _mbOffset;

    /// <summary>Next free %MW auto-allocation offset (for compact TAG mapping)</summary>
    public int NextMwOffset => _mwOffset;

    /// <summary>Next free %MD auto-allocation offset (for compact TAG mapping)</summary>
    public int NextMdOffset => _mdOffset;

    /// <summary>
    /// System-generated symbols (device health, cloud status, etc.) with their runtime
    /// address strings.
    /// </summary>
    public IEnumerable<(string Name, string Type, string Arena)> SystemTags =>
        _symbols.Values.Where(s => s.IsSystemGenerated)
            .Select(s => (s.Name, s.DataType.ToString(), FormatAddress(s)));

    /// <summary>
    /// Mb is printed as an absolute bit, so byte 1, bit 5 gives %MX13, which ParseAtAddress reads
    /// back as the same slot. Mr prints as %MF because both share one arena.
    /// </summary>
    private static string FormatAddress(Symbol s) => s.Area switch
    {
        MemoryArea.Mb => $"%MX{s.Offset * 8 + s.BitOffset}",
        MemoryArea.Mw => $"%MW{s.Offset}",
        MemoryArea.Md => $"%MD{s.Offset}",
        MemoryArea.Mf => $"%MF{s.Offset}",
        MemoryArea.Mr => $"%MF{s.Offset}",
        _ => $"%{s.Area}{s.Offset}"   // DI, DQ, AI, AQ
    };

    /// <summary>
    /// Number of Md (32-bit) slots reserved per PYFB instance.
    /// </summary>
    public const int PyfbBlockWords = 12;

    /// <summary>
    /// PYFB instances for the codegen pass. Keyed by program-qualified instance name; the emitter
    /// adds FuncId/Base after AllocatePyfbBlock. ArgTypes are "REAL"/"DINT"/"NONE".
    /// </summary>
    public List<PyfbInstanceInfo> PyfbInstances { get; } = [];

    public class PyfbInstanceInfo
    {
        public string Inst { get; set; } = string.Empty;
        public int FuncId { get; set; }
        public string[] ArgTypes { get; set; } = ["NONE", "NONE", "NONE", "NONE"];
        public string ResType { get; set; } = "DINT";
        public int Base { get; set; }
    }

    public int AllocatePyfbBlock(string instName)
    {
        // "Main.Pump 1" becomes "Main_Pump_1".
        string sanitized = new string(instName.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        // Twelve Md slots are reserved, but only nine get symbols, at base+0..8. Slots base+9..11
        // are held with no name.
        int baseSlot = NextFreeMdBlock(PyfbBlockWords);
        string[] names = ["ack", "res", "err", "dseq", "a1", "a2", "a3", "a4", "seq"];
        for (int i = 0; i < names.Length; i++)
        {
            Symbol s = new()
            {
                Name = $"__pyfb_{sanitized}_{names[i]}",
                QualifiedName = $"__pyfb_{sanitized}_{names[i]}",
                DataType = DataType.DInt,
                Area = MemoryArea.Md,
                Offset = baseSlot + i,
                IsSystemGenerated = true,
            };
            _symbols[s.Name] = s;
        }
        return baseSlot;
    }

    /// <summary>
    /// Allocate the DRUM pattern table and step-time table as contiguous Md blocks,
    /// one system symbol per entry. Returns the pattern base, the step-time base and
    /// the step count.
    /// </summary>
    public (int PatBase, int StepBase, int N) AllocateDrumTables(string instName, int[] pat, int[] times)
    {
        string sanitized = new string(instName.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        // Entries past the shorter array are dropped. A pattern of 3 and times of 2 give n = 2.
        int n = Math.Min(pat.Length, times.Length);
        // With n = 0, nothing is reserved, and both bases are the current _mdOffset.
        int patBase = n > 0 ? NextFreeMdBlock(n) : _mdOffset;
        for (int i = 0; i < n; i++) AddSystemMd($"__drum_{sanitized}_pat{i}", patBase + i, pat[i]);

        // This is a separate block. It follows the pattern table only if no taken slot lies
        // between them.
        int stepBase = n > 0 ? NextFreeMdBlock(n) : _mdOffset;
        for (int i = 0; i < n; i++) AddSystemMd($"__drum_{sanitized}_t{i}", stepBase + i, times[i]);

        return (patBase, stepBase, n);
    }

    private void AddSystemMd(string name, int offset, int init)
    {
        Symbol s = new()
        {
            Name = name, QualifiedName = name, DataType = DataType.DInt,
            Area = MemoryArea.Md, Offset = offset,
            IsSystemGenerated = true, InitialValue = init
        };
        _symbols[s.Name] = s;
    }

    /// <summary>
    /// Allocate a system-reserved discrete value for manager use.
    /// </summary>
    private Symbol SystemBit(string name)
    {
        // Allocate M-space bit for system tag
        if (_symbols.TryGetValue(name, out Symbol? existing) && existing.IsSystemGenerated && existing.Area == MemoryArea.Mb)
        {
            return existing;
        }

        // Reached when no system-generated Mb symbol of this name exists yet. Repeated calls with
        // one name return the same bit.
        int bitAddr = NextFreeMb();
        Symbol symbol = new()
        {
            Name = name,
            QualifiedName = name,
            DataType = DataType.Bool,
            Area = MemoryArea.Mb,
            Offset = bitAddr / 8,
            BitOffset = bitAddr % 8,
            IsSystemGenerated = true,
            CipExposed = true  // so CIP readers (e.g. Ignition) can poll
        };
        _symbols[name] = symbol;
        return symbol;
    }

    /// <summary>Allocate a system-reserved dword (MD) for manager use.</summary>
    private Symbol SystemDInt(string name)
    {
        // Same reuse rule as SystemBit: only an existing system-generated Md symbol is returned.
        if (_symbols.TryGetValue(name, out Symbol? existing) && existing.IsSystemGenerated && existing.Area == MemoryArea.Md)
        {
            return existing;
        }

        Symbol symbol = new()
        {
            Name = name,
            QualifiedName = name,
            DataType = DataType.DInt,
            Area = MemoryArea.Md,
            Offset = NextFreeMd(),
            IsSystemGenerated = true,
            CipExposed = true
        };
        _symbols[name] = symbol;
        return symbol;
    }

    /// <summary>Generate health tags for all named IO devices.</summary>
    private void GenerateHealthTags()
    {
        // Build runs this after every user symbol is placed, so health tags take the free slots
        // left after them. A device with an empty name gets no tags, and its health offsets stay
        // unset.
        foreach (IoDevice dev in _ioDevices)
        {
            string devName = dev.Name;
            if (string.IsNullOrEmpty(devName)) continue;

            // Discrete - device communication OK
            Symbol commOk = SystemBit($"{devName} Comm OK");
            // Stored as an absolute Mb bit: byte 2, bit 3 gives 19.
            dev.HealthCommOkOffset = (ushort)(commOk.Offset * 8 + commOk.BitOffset);
            dev.HealthCommAgeOffset = (ushort)SystemDInt($"{devName} Comm Age").Offset;
            dev.HealthErrorTypeOffset = (ushort)SystemDInt($"{devName} Error Type").Offset;
        }
    }

    /// <summary>Generate health tags for modem and cloud status.</summary>
    private void GenerateCloudHealthTags()
    {
        // Modem status
        SystemBit("Cell Connected");

        // Cloud status
        SystemBit("Cloud Connected");
        // SystemDInt returns an existing system tag of the same name, so each of these exists
        // once.
        SystemDInt("Cell RSSI");
        SystemDInt("Cell Quality");
        SystemDInt("Cloud Age"); // Time since last successful update
    }

    /// <summary>Allocate the next free slot in the given segment's arena.</summary>
    private (int Offset, int BitOffset) AllocateIn(MemoryArea area)
    {
        switch (area)
        {
            case MemoryArea.Mb:
                int bit = NextFreeMb();
                return (bit / 8, bit % 8);
            case MemoryArea.Mw:
                return (NextFreeMw(), 0);
            case MemoryArea.Md:
                return (NextFreeMd(), 0);
            default:
                return (NextFreeMf(), 0);  // MF, and MR
        }
    }

    /// <summary>
    /// Whether undeclared references are auto-allocated (with a warning) instead of
    /// being recorded in UndeclaredReferences.
    /// </summary>
    public bool AllowUndeclared { get; set; }

    /// <summary>Names referenced but never declared, with the type inferred from usage (if any).</summary>
    public IReadOnlyDictionary<string, DataType> UndeclaredReferences => _undeclared;

    /// <summary>
    /// Two or more variables sharing one memory slot.
    /// </summary>
    public List<string> FindAddressCollisions()
    {
        Dictionary<string, SortedSet<string>> occupied = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, Symbol> kv in Symbols)
        {
            Symbol s = kv.Value;
            // Only the M areas are checked. The I/O areas are laid out one after another by
            // ProcessIoMap.
            if (s.Area != MemoryArea.Mb && s.Area != MemoryArea.Mw && s.Area != MemoryArea.Md
                && s.Area != MemoryArea.Mf && s.Area != MemoryArea.Mr) continue;
            string key = $"{s.Area}:{s.Offset}.{s.BitOffset}";
            if (!occupied.TryGetValue(key, out SortedSet<string>? names))
                occupied[key] = names = new SortedSet<string>(StringComparer.Ordinal);
            // A program local sits under both its qualified and bare keys with the same
            // QualifiedName. The set holds it once, so it is never reported as colliding with
            // itself.
            names.Add(string.IsNullOrEmpty(s.QualifiedName) ? kv.Key : s.QualifiedName);
        }
        List<string> collisions = new();
        foreach (KeyValuePair<string, SortedSet<string>> kv in occupied)
            if (kv.Value.Count > 1)
                collisions.Add("  " + kv.Key + " <- " + string.Join(", ", kv.Value));
        // Sorted so the report reads the same on every run.
        collisions.Sort(StringComparer.Ordinal);
        return collisions;
    }

    public string BuildUndeclaredError()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{_undeclared.Count} variable(s) are used by the ladder " +
                      $"but not declared in the symbol table:");
        sb.AppendLine();
        foreach (var kv in _undeclared.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The value is null when no use of the name supplied a type.
            string typ = kv.Value != null ? $"declare as {kv.Value.BaseType}" : "type could not be inferred from usage - declare explicitly";
            sb.AppendLine($"  {kv.Key}  ({typ})");
        }
        sb.AppendLine();
        sb.AppendLine("Every variable must be declared before use. The compiler will not " +
                      "invent one, because it cannot know the intended type and a guessed " +
                      "type produces a program that runs and is silently wrong.");
        return sb.ToString();
    }

    private Symbol AllocateAutoSymbol(string name, DataType type)
    {
        Symbol sym = new()
        {
            Name = name,
            QualifiedName = name,
            DataType = type,
            IsRetain = false,
        };

        // This routing is narrower than RouteAreaFor. Only REAL, DINT/TIME and INT get word-sized
        // slots, and every other base type takes one Mb bit.
        switch (type.BaseType)
        {
            case BaseDataType.REAL:
                sym.Area = MemoryArea.Mf;
                sym.Offset = NextFreeMf();
                break;
            case BaseDataType.DINT:
            case BaseDataType.TIME:
                sym.Area = MemoryArea.Md;
                sym.Offset = NextFreeMd();
                break;
            case BaseDataType.INT:
                sym.Area = MemoryArea.Mw;
                sym.Offset = NextFreeMw();
                break;
            default:  // BOOL and other primitives
                sym.Area = MemoryArea.Mb;
                int bit = NextFreeMb();
                sym.Offset = bit / 8;
                sym.BitOffset = bit % 8;
                break;
        }

        _symbols[name] = sym;
        return sym;
    }

    /// <summary>
    /// The bit form here is byte.bit. Bit 13 prints as %MX1.5, while FormatAddress prints it as
    /// %MX13.
    /// </summary>
    private static string DescribeAddress(Symbol s) => s.Area switch
    {
        MemoryArea.Mf => $"%MF{s.Offset}",
        MemoryArea.Md => $"%MD{s.Offset}",
        MemoryArea.Mw => $"%MW{s.Offset}",
        _ => $"%MX{s.Offset}.{s.BitOffset}"
    };
}
