using System.Text;
using WhiskerPlc.Compiler;
using WhiskerPlc.Loader;
using WhiskerPlc.Models;

namespace WhiskerPlc.Output;

/// <summary>
/// Writes all output files (.ilbc, .pi, .tbl, .sym, .io, .fbmap, .retain, .init, .metadata) into the output directory.
/// </summary>
public class OutputWriter
{
    private readonly string _outputDir;

    /// <summary>
    /// Creating an existing directory is a no-op. Every writer below replaces its own file through
    /// File.Create or File.WriteAllText.
    /// </summary>
    public OutputWriter(string outputDir)
    {
        _outputDir = outputDir;
        Directory.CreateDirectory(outputDir);
    }

    /// <summary>
    /// Each writer opens its own file. If one throws, say on a bad event arena, the files before it
    /// are already written and the ones after it are untouched.
    /// </summary>
    public void WriteAll(PlcProject project, SymbolTableBuilder symbols, List<ILCodeBlock> codeBlocks, byte[] bytecode)
    {
        WriteBytecode(bytecode, codeBlocks, symbols);
        WriteProcessImage(symbols);
        WriteTasksTable(project, codeBlocks);
        WriteFbMap(symbols);
        WriteRetainLayout(symbols);
        WriteWarmInitLayout(symbols);
        WriteSymbolTable(symbols);
        WriteIoMap(symbols);
        WriteModbusMap(symbols);
        WriteCipMap(project, symbols);
        WriteMetadata(project, codeBlocks, bytecode.Length, symbols);
    }

    /// <summary>
    /// app.ilbc — Bytecode binary file.
    /// </summary>
    public void WriteBytecode(byte[] bytecode, List<ILCodeBlock> codeBlocks, SymbolTableBuilder symbols)
    {
        // Find the entry point (Main program)
        var mainBlock = codeBlocks.FirstOrDefault(c => c.Name == "Main") ?? codeBlocks.FirstOrDefault();
        // Entry is the "Main" block if present, otherwise the first block, and 0 when there are no
        // blocks.
        int entryPoint = mainBlock?.EntryPoint ?? 0;

        // Calculate CRC32 of bytecode
        var crc = CalculateCrc32(bytecode);

        // The header is 32 bytes: a 4-byte magic, two u16 version fields and six u32 fields.
        using var fs = File.Create(Path.Combine(_outputDir, "app.ilbc"));
        using var bw = new BinaryWriter(fs);

        // Header (32 bytes)
        bw.Write(Encoding.ASCII.GetBytes("ILBC"));         // magic[4]
        bw.Write((ushort)1);                                // version_major
        bw.Write((ushort)0);                                // version_minor
        bw.Write((uint)bytecode.Length);                     // code_size
        bw.Write((uint)entryPoint);                          // entry_point
        bw.Write((uint)codeBlocks.Count);                    // num_programs
        bw.Write((uint)symbols.FbTypes.Count);               // num_fb_types
        bw.Write(0u);                                        // flags
        // The checksum covers the bytecode only, not this header.
        bw.Write(crc);                                       // crc32

        // Bytecode
        bw.Write(bytecode);
    }

    /// <summary>
    /// Standard reflected CRC-32 with polynomial 0xEDB88320, initial value and final inversion
    /// 0xFFFFFFFF. "123456789" gives 0xCBF43926, and an empty array gives 0.
    /// </summary>
    private static uint CalculateCrc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                if ((crc & 1) != 0)
                    crc = (crc >> 1) ^ 0xEDB88320;
                else
                    crc >>= 1;
            }
        }
        return ~crc;
    }

    /// <summary>
    /// app.pi — Process Image Layout.
    /// </summary>
    public void WriteProcessImage(SymbolTableBuilder symbols)
    {
        // The file is 63 bytes: 4 magic, u16 version, nine 5-byte arena entries (45 bytes), then
        // two u32 offsets and a reserved u32.
        using var fs = File.Create(Path.Combine(_outputDir, "app.pi"));
        using var bw = new BinaryWriter(fs);

        // Header
        bw.Write(Encoding.ASCII.GetBytes("PLPI"));  // format_id[4]
        bw.Write((ushort)2);                         // version

        // Arena sizes: each (size as u32, type as u8) = 5 bytes
        var sizeTypes = new[]
        {
            ((uint)(symbols.DiSize * 8), (byte)0),      // DI bits
            ((uint)(symbols.DqSize * 8), (byte)0),      // DQ bits
            ((uint)(symbols.AiSize / 2), (byte)0),      // AI: sizes are in bytes, count is in 16-bit elements
            ((uint)(symbols.AqSize / 2), (byte)0),      // AQ: sizes are in bytes, count is in 16-bit elements
            ((uint)(symbols.MbSize * 8), (byte)1),      // MB bits
            ((uint)((symbols.MwSize + 1) / 2), (byte)1),   // MW in u16 elements (rounded up)
            ((uint)((symbols.MdSize + 3) / 4), (byte)1),   // MD in u32 elements (rounded up)
            ((uint)((symbols.MfSize + 3) / 4), (byte)1),   // MF/MR in f32 elements (rounded up)
            ((uint)symbols.FbStateSize, (byte)0),         // FB state byte pool
        };

        // Entry order is fixed: DI, DQ, AI, AQ, MB, MW, MD, MF, FB. Counts are in bits or
        // elements, not bytes. An AiSize of 5 gives 2 because the count truncates, while an MwSize
        // of 5 gives 3 because it rounds up.
        foreach (var (size, type) in sizeTypes)
        {
            bw.Write(size);
            bw.Write(type);
        }

        // Section offsets
        uint isOffset = (uint)(symbols.DiSize + symbols.DqSize + symbols.AiSize + symbols.AqSize);
        // Unlike the counts above, these offsets are byte sums. I/O sizes 2, 2, 8, 8 and M sizes
        // 4, 4, 8, 8 give isOffset 20 and osOffset 44.
        uint osOffset = isOffset + (uint)(symbols.MbSize + symbols.MwSize + symbols.MdSize + symbols.MfSize);
        bw.Write(isOffset);
        bw.Write(osOffset);
        bw.Write(0u); // reserved
    }

    /// <summary>
    /// tasks.tbl — Task table.
    /// </summary>
    public void WriteTasksTable(PlcProject project, List<ILCodeBlock> codeBlocks)
    {
        using var fs = File.Create(Path.Combine(_outputDir, "tasks.tbl"));
        using var bw = new BinaryWriter(fs);

        // With no tasks file the table is just the header with a task count of 0.
        var tasks = project.Tasks?.Tasks ?? new List<TaskDefinition>();

        // An event task's trigger must be a bit in DI, DQ or MB; anything else is rejected.
        foreach (var t in tasks)
        {
            // This runs after tasks.tbl has been created, so a rejected task leaves that file
            // empty. An event task with no event block has an empty arena and is rejected too.
            if (t.Type != TaskType.Event) continue;
            var arena = (t.Event?.Arena ?? string.Empty).Trim().ToUpperInvariant();
            if (arena is not ("DI" or "DQ" or "MB"))
                throw new InvalidOperationException(
                    $"Event task '{t.Name}': the trigger must be a bit in DI, DQ or Mb " +
                    $"(got '{t.Event?.Arena}'). For an analog threshold, compare in a " +
                    $"cyclic task and set a BOOL for the event task to watch.");
        }

        // Header (12 bytes)
        bw.Write(Encoding.ASCII.GetBytes("TASK"));  // table_id[4]
        bw.Write((ushort)1);                            // version
        // The task count is written as 16 bits.
        bw.Write((ushort)tasks.Count);                  // task_count
        bw.Write(0u);                                   // reserved

        foreach (var task in tasks)
        {
            // Find matching code block if any
            var programNames = task.Programs;
            var programOffsets = new List<uint>();
            foreach (var progName in programNames)
            {
                var cb = codeBlocks.FirstOrDefault(c => c.Name == progName);
                // Names match case-sensitively. A program with no matching block is written as
                // 0xFFFFFFFF.
                programOffsets.Add((uint)(cb?.EntryPoint ?? -1));
            }

            // Task entry (fixed fields + program_offsets[])
            bw.Write(0u);                                    // task_id (assigned by VM)
            bw.Write((uint)task.Type);                       // task_type
            bw.Write((uint)task.PeriodMs);                   // period_ms

            // trigger_arena, trigger_edge, trigger_index, first_run, trigger_mode,
            // debounce_ms — 14 bytes. Present for cyclic tasks too (zeros).
            if (task.Type == TaskType.Event && task.Event != null)
            {
                // MapArenaName gives DI=0, DQ=1, MB=4. The check above already limits event tasks
                // to these three.
                bw.Write(MapArenaName(task.Event.Arena));  // Arena code (DI=0, DQ=1, etc.)
                bw.Write((uint)task.Event.Edge);          // Edge
                bw.Write((ushort)task.Event.Index);       // Index within arena
                // FirstRun takes effect only for event tasks. Cyclic tasks always write 0 here.
                bw.Write((byte)(task.FirstRun ? 1 : 0));
                bw.Write((byte)0);                      // trigger_mode
                bw.Write((ushort)task.Event.DebounceMs); // debounce_ms
            }
            else
            {
                // Must write the same 14 bytes as the event branch. Every entry is then 32 bytes
                // plus 4 per program, so a task with 2 programs takes 40 bytes.
                bw.Write(0u);                            // trigger_arena = 0 (invalid)
                bw.Write(0u);                            // trigger_edge = 0
                bw.Write((ushort)0);                     // trigger_index = 0
                bw.Write((byte)0);                       // first_run
                bw.Write((byte)0);                       // trigger_mode
                bw.Write((ushort)0);                     // debounce_ms
            }

            // num_programs and priority are single bytes, so more than 255 programs or a priority
            // above 255 wrap.
            bw.Write((byte)programOffsets.Count);            // num_programs
            bw.Write((byte)0);                               // _pad
            bw.Write((byte)task.Priority);                 // priority
            bw.Write((byte)0);                               // _pad2
            bw.Write((ushort)0);                             // _pad3

            // Program offsets
            foreach (var offset in programOffsets)
                bw.Write(offset);
        }
    }

    /// <summary>
    /// HW maps to 0xFF. A null or unrecognised name maps to 0.
    /// </summary>
    private static uint MapArenaName(string arenaName) => arenaName?.Trim().ToUpperInvariant() switch
    {
        "DI" => 0, "DQ" => 1, "AI" => 2, "AQ" => 3,
        "MB" => 4, "MW" => 5, "MR" => 6, "FB" => 7, "HW" => 0xFF,
        _ => 0
    };

    /// <summary>
    /// app.fbmap — FB Type and Instance Map.
    /// </summary>
    public void WriteFbMap(SymbolTableBuilder symbols)
    {
        using var fs = File.Create(Path.Combine(_outputDir, "app.fbmap"));
        using var bw = new BinaryWriter(fs);

        var types = symbols.FbTypes.Values.ToList();
        var instances = symbols.FbInstances;

        // Build string table
        var stringTable = new Dictionary<string, uint>();
        var stringBytes = new List<byte>();
        // Builds a NUL-terminated UTF-8 pool in which repeated names share one offset. "TON" and
        // then "IN" get offsets 0 and 4. A null or empty name returns 0 and adds no bytes.
        uint AddString(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            if (stringTable.TryGetValue(s, out var existing)) return existing;
            uint offset = (uint)stringBytes.Count;
            stringTable[s] = offset;
            stringBytes.AddRange(Encoding.UTF8.GetBytes(s));
            stringBytes.Add(0);
            return offset;
        }

        // Pre-add names
        foreach (var t in types)
        {
            // Every name is added before the header because string_table_size is written up front.
            // The AddString calls further down then only look up offsets already stored.
            AddString(t.Name);
            foreach (var v in t.InputVars) AddString(v.Name);
            foreach (var v in t.OutputVars) AddString(v.Name);
            foreach (var v in t.InoutVars) AddString(v.Name);
            foreach (var v in t.StateVars) AddString(v.Name);
        }
        foreach (var inst in instances)
        {
            AddString(inst.Name);
            AddString(inst.Type.Name);
        }

        // Header (32 bytes)
        bw.Write(Encoding.ASCII.GetBytes("FBMP"));
        // The header is 32 bytes: a 4-byte magic, six u16 fields and four u32 fields.
        bw.Write((ushort)1);                            // version
        bw.Write((ushort)0);                            // reserved
        bw.Write((ushort)types.Count);                  // fb_type_count
        bw.Write((ushort)instances.Count);              // fb_instance_count
        bw.Write((ushort)0);                            // reserved2
        bw.Write((ushort)0);                            // reserved3
        bw.Write((uint)stringBytes.Count);              // string_table_size
        bw.Write(0u);                                   // reserved4
        bw.Write(0u);                                   // reserved
        bw.Write(0u);                                   // reserved5

        // Types with their descriptors, then instances, then strings
        foreach (var type in types)
        {
            // [fb_type_name_offset(4), pad(4), state_size(2), constant 4(2),
            //  descriptor_count(2), pad(2)]
            var allDescriptors = type.InputVars
                .Select(v => (v, 0))
                .Concat(type.OutputVars.Select(v => (v, 1)))
                .Concat(type.InoutVars.Select(v => (v, 2)))
                .Concat(type.StateVars.Select(v => (v, 3)))
                .ToList();

            // A type entry is 16 bytes followed by 12 bytes per descriptor, so a type with 2
            // inputs and 1 output takes 52 bytes. Readers must walk the types in order to find the
            // instances.
            bw.Write(AddString(type.Name));   // name offset
            bw.Write(0u);                     // pad
            bw.Write((ushort)type.StateSize);
            bw.Write((ushort)4);              // constant 4
            bw.Write((ushort)allDescriptors.Count);
            bw.Write((ushort)0);              // pad

            // Descriptors: name offset, kind (0 input, 1 output, 2 inout, 3 state),
            // offset, size, reserved.
            foreach (var (v, kind) in allDescriptors)
            {
                bw.Write(AddString(v.Name));   // name offset
                bw.Write((ushort)kind);
                // Offset and size are truncated to 16 bits.
                bw.Write((ushort)v.Offset);    // offset
                bw.Write((ushort)v.DataType.TotalSize);
                bw.Write((ushort)0);           // _reserved
            }
        }

        // Write FB instance entries
        foreach (var inst in instances)
        {
            // An instance entry is 20 bytes. TypeIndex comes from the type itself, not from the
            // type's position in this file.
            bw.Write(AddString(inst.Name));
            bw.Write(AddString(inst.Type.Name));
            bw.Write((ushort)inst.Type.TypeIndex);
            bw.Write((ushort)0);              // pad
            bw.Write((uint)inst.StateOffset);
            bw.Write((ushort)inst.Type.StateSize);
            bw.Write((ushort)0);              // _reserved
        }

        // Write string table
        bw.Write(stringBytes.ToArray());
    }

    /// <summary>
    /// Writes `app.retain` — the initial values of all <c>RETAIN</c>-qualified globals.
    /// Format: <c>RETN</c>, version 6, the MB/MW/MD/MF sizes, a symbol count and one
    /// <c>SymbolEntry</c> per retained global, followed by the MB/MW/MD/MF bytes.
    /// </summary>
    public void WriteRetainLayout(SymbolTableBuilder symbols)
    {
        // Retained globals are listed even with no initial value. Their image bytes stay zero.
        WriteInitImage(Path.Combine(_outputDir, "app.retain"), "RETN", symbols,
            symbols.Symbols.Values.Where(s => s.IsRetain));
    }

    /// <summary>
    /// Writes <c>app.init</c> — the compile-time initial values of all globals WITHOUT the
    /// RETAIN qualifier that have one. Same on-disk format as <c>app.retain</c> ("INIT" magic).
    /// </summary>
    public void WriteWarmInitLayout(SymbolTableBuilder symbols)
    {
        // Non-retained globals without an initial value are left out of both the list and the
        // image.
        WriteInitImage(Path.Combine(_outputDir, "app.init"), "INIT", symbols,
            symbols.Symbols.Values.Where(s => !s.IsRetain && s.InitialValue != null));
    }

    /// <summary>
    /// MF and MR share code 3 because both are packed into the MF image. Any other area gets 255.
    /// </summary>
    private static byte AreaCode(MemoryArea area) => area switch
    {
        MemoryArea.Mb => 0,
        MemoryArea.Mw => 1,
        MemoryArea.Md => 2,
        MemoryArea.Mf => 3,
        MemoryArea.Mr => 3,
        _ => 255
    };

    /// <summary>
    /// Builds the MB/MW/MD/MF byte images from the selected symbols' compile-time initial
    /// values and writes them with the given symbol table. Shared by app.retain (retained
    /// globals only) and app.init (non-retained globals only).
    /// </summary>
    private void WriteInitImage(string path, string magic, SymbolTableBuilder symbols, IEnumerable<Symbol> selected)
    {
        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);

        // Materialised once, so the count written below matches the entries that follow.
        var picked = selected.Select(s => (QualifiedName: s.QualifiedName, Area: s.Area, Offset: s.Offset,
            BitOffset: s.BitOffset, TotalSize: s.DataType.TotalSize, BaseType: s.DataType.BaseType,
            InitialValue: s.InitialValue)).ToList();

        // Each image spans the whole area, not just the picked symbols, so a byte's position in
        // the file equals its position in the area.
        int mbSize = symbols.MbSize, mwSize = symbols.MwSize, mdSize = symbols.MdSize, mfSize = symbols.MfSize;
        var mb = new byte[mbSize];
        foreach (var s in picked.Where(s => s.Area == MemoryArea.Mb))
        {
            if (s.InitialValue == null) continue;
            // Offset is a byte and BitOffset a bit within it: offset 3, bit 5 sets byte 3 with
            // mask 0x20. A false value leaves the bit clear, and a bit past the area is dropped.
            int bitPos = s.Offset * 8 + s.BitOffset;
            if (bitPos / 8 < mbSize && Convert.ToBoolean(s.InitialValue))
                mb[bitPos / 8] |= (byte)(1 << (bitPos % 8));
        }
        var mw = new byte[mwSize];
        foreach (var s in picked.Where(s => s.Area == MemoryArea.Mw))
        {
            if (s.InitialValue == null) continue;
            // Offset 3 fills bytes 6-7. The value is cut to 16 bits, so 70000 is stored as 4464.
            int o = s.Offset * 2;                  // MW offsets are in 16-bit elements
            if (o + 2 <= mwSize)
                Array.Copy(BitConverter.GetBytes((short)Convert.ToInt32(s.InitialValue)), 0, mw, o, 2);
        }
        var md = new byte[mdSize];
        foreach (var s in picked.Where(s => s.Area == MemoryArea.Md))
        {
            if (s.InitialValue == null) continue;
            // Offset 2 fills bytes 8-11. LREAL is narrowed to float32 here.
            int o = s.Offset * 4;                  // MD offsets are in 32-bit elements; REAL/LREAL there are float32
            if (o + 4 <= mdSize)
                Array.Copy(s.BaseType is BaseDataType.REAL or BaseDataType.LREAL
                    ? BitConverter.GetBytes(Convert.ToSingle(s.InitialValue)) : BitConverter.GetBytes(Convert.ToInt32(s.InitialValue)), 0, md, o, 4);
        }
        var mf = new byte[mfSize];
        foreach (var s in picked.Where(s => s.Area == MemoryArea.Mf || s.Area == MemoryArea.Mr))
        {
            if (s.InitialValue == null) continue;
            // Only INT, DINT, TIME, REAL, LREAL and BOOL are written. Other types leave zeros, and
            // BOOL takes a whole 32-bit 0 or 1.
            int o = s.Offset * 4;                  // MF/MR offsets are in 32-bit (f32) elements
            if (o + 4 > mfSize) continue;
            switch (s.BaseType)
            {
                case BaseDataType.INT: case BaseDataType.DINT: case BaseDataType.TIME:
                    Array.Copy(BitConverter.GetBytes(Convert.ToInt32(s.InitialValue)), 0, mf, o, 4); break;
                case BaseDataType.REAL: case BaseDataType.LREAL:
                    Array.Copy(BitConverter.GetBytes(Convert.ToSingle(s.InitialValue)), 0, mf, o, 4); break;
                case BaseDataType.BOOL:
                    Array.Copy(BitConverter.GetBytes(Convert.ToBoolean(s.InitialValue) ? 1 : 0), 0, mf, o, 4); break;
            }
        }

        // The header is 18 bytes, followed by 71 bytes per entry and then the four images. Two
        // entries with sizes 4, 4, 8, 8 make 184 bytes.
        bw.Write(Encoding.ASCII.GetBytes(magic));   // magic[4]
        bw.Write((ushort)6);                        // version_major
        bw.Write((ushort)0);                        // version_minor
        // Area sizes are written as 16 bits, so areas over 65535 bytes wrap.
        bw.Write((ushort)mbSize);
        bw.Write((ushort)mwSize);
        bw.Write((ushort)mdSize);
        bw.Write((ushort)mfSize);
        bw.Write((ushort)picked.Count);
        foreach (var s in picked)
        {
            WriteStringFixed(bw, s.QualifiedName, 64);   // SymbolEntry.qualified_name(64)
            // This is the raw element offset: bytes for MB, 16-bit elements for MW, 32-bit
            // elements for MD and MF, as the image loops above use it.
            bw.Write((ushort)s.Offset);
            bw.Write((ushort)s.TotalSize);
            bw.Write((byte)s.BaseType);
            bw.Write(AreaCode(s.Area));
            bw.Write((byte)s.BitOffset);                // bit index
        }
        bw.Write(mb);
        bw.Write(mw);
        bw.Write(md);
        bw.Write(mf);
    }

    /// <summary>
    /// app.sym — Symbol Table.
    /// </summary>
    public void WriteSymbolTable(SymbolTableBuilder symbols)
    {
        using var fs = File.Create(Path.Combine(_outputDir, "app.sym"));
        using var bw = new BinaryWriter(fs);

        var symList = symbols.Symbols.Values.ToList();

        // Build string table
        var stringTable = new Dictionary<string, uint>();
        var stringBytes = new List<byte>();
        uint AddString(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            if (stringTable.TryGetValue(s, out var existing)) return existing;
            uint offset = (uint)stringBytes.Count;
            stringTable[s] = offset;
            stringBytes.AddRange(Encoding.UTF8.GetBytes(s));
            stringBytes.Add(0);
            return offset;
        }

        // Every name is added before the header because string_table_size is written first. The
        // header is 28 bytes, and each entry below is 24.
        foreach (var sym in symList) AddString(sym.QualifiedName);

        // Header (28 bytes)
        bw.Write(Encoding.ASCII.GetBytes("SYMT"));
        bw.Write((ushort)1);                              // version
        bw.Write((ushort)0);                              // reserved
        bw.Write((uint)symList.Count);                    // symbol_count
        bw.Write((uint)stringBytes.Count);                // string_table_size
        bw.Write(0u);                                     // reserved
        bw.Write(0u);                                     // reserved
        bw.Write(0u);                                     // reserved

        foreach (var sym in symList)
        {
            bw.Write(AddString(sym.QualifiedName));       // qualified_name_offset
            bw.Write((byte)0);                            // reserved
            // This is the raw MemoryArea value, not AreaCode, so app.sym and app.retain number
            // areas differently.
            bw.Write((byte)sym.Area);                     // memory_area
            ushort flags = 0;
            if (sym.IsRetain) flags |= 0x0001;
            bw.Write(flags);                              // retain flag bit 0
            bw.Write((uint)sym.Offset);                   // offset_in_area
            bw.Write((ushort)sym.DataType.TotalSize);     // byte_length
            bw.Write((ushort)1);                          // fb_instance_id
            bw.Write(0u);                                 // _reserved
            bw.Write(0u);                                 // _reserved
        }

        // Write string table
        bw.Write(stringBytes.ToArray());
    }

    /// <summary>
    /// app.io — I/O Map.
    /// </summary>
    public void WriteIoMap(SymbolTableBuilder symbols)
    {
        using var fs = File.Create(Path.Combine(_outputDir, "app.io"));
        using var bw = new BinaryWriter(fs);

        var devices = symbols.IoDevices;
        var mappings = symbols.IoPointMappings;

        ushort version = (ushort)(devices.Any(d => d.IsEthernetIp) ? 4 : devices.Any(d => d.IsArenaTcp) ? 3 : 2);

        // Header (16 bytes)
        bw.Write(Encoding.ASCII.GetBytes("IOMP"));        // magic[4]
        // Version 4 also adds the trailing CIP path section written at the end.
        bw.Write(version);                               // version: 4 with an EtherNet/IP device, 3 with an Arena TCP device, else 2
        bw.Write((ushort)0);                                // flags
        bw.Write((ushort)devices.Count);                    // device_count
        bw.Write((ushort)mappings.Count);                   // mapping_count
        // Both branches below must write exactly 20 bytes after the 4-byte prefix so that every
        // entry matches this size.
        bw.Write((ushort)24);                               // device_entry_size
        bw.Write((ushort)0);                                // reserved

        // Device entries
        for (int i = 0; i < devices.Count; i++)
        {
            var dev = devices[i];
            string cType = dev.ResolvedType.ToLowerInvariant();
            bw.Write((byte)i);                // device_idx
            // The codes are 3 for EtherNet/IP, 2 for Arena TCP, 1 for plain TCP and 0 for serial.
            // EtherNet/IP wins if both flags are set.
            bw.Write((byte)(dev.IsEthernetIp ? 3 : dev.IsArenaTcp ? 2 : cType == "tcp" ? 1 : 0));
            bw.Write((byte)dev.SlaveId);      // slave_id
            bw.Write((byte)0);                // reserved

            if (cType == "tcp" || dev.IsArenaTcp || dev.IsEthernetIp)
            {
                uint ipValue = ParseIpAddress(dev.Ip ?? "0.0.0.0");
                bw.Write(ipValue);                 // ip_address
                // Port 502 is the Modbus TCP default. For EtherNet/IP it becomes 44818, the
                // EtherNet/IP port, and any other port is kept.
                int transportPort = (dev.IsEthernetIp && dev.TcpPort == 502) ? 44818 : dev.TcpPort;
                bw.Write((ushort)transportPort);   // tcp_port
                bw.Write((ushort)dev.Timeout);     // timeout_ms
                bw.Write((ushort)dev.Retries);     // retries
                bw.Write((ushort)5000);            // health_timeout_ms
                // Transport flags (8 bytes): byte 0 bit 0 = TLS (Arena TCP). For EtherNet/IP
                // byte 0 is the PLC-family code and bytes 1-2 the poll period in ms.
                var ext = new byte[8];
                if (dev.IsArenaTcp && dev.Tls) ext[0] |= 0x01;
                if (dev.IsEthernetIp)
                {
                    // For EtherNet/IP this assignment overwrites byte 0, so the TLS bit never
                    // survives there.
                    ext[0] = dev.PlcFamilyCode;
                    // Clamped to 0-65535 and stored low byte first, so 1000 ms becomes E8 03.
                    ushort poll = (ushort)Math.Clamp(dev.PollMs, 0, ushort.MaxValue);
                    ext[1] = (byte)(poll & 0xFF);
                    ext[2] = (byte)(poll >> 8);
                }
                bw.Write(ext);
            }
            else
            {
                bw.Write((byte)(dev.Uart ?? 0));  // uart
                bw.Write(ParseParity(dev.ResolvedParity));  // parity
                bw.Write((byte)dev.ResolvedStopBits);
                bw.Write((byte)dev.ResolvedDataBits);
                bw.Write((uint)dev.ResolvedBaud);
                bw.Write((ushort)dev.Timeout);
                bw.Write((ushort)dev.Retries);
                bw.Write(new byte[8]);            // pad
            }
        }

        // Mapping entries
        foreach (var mapping in mappings)
        {
            bw.Write((byte)mapping.DeviceIndex);
            bw.Write((byte)(mapping.IsOutput ? 1 : 0));
            bw.Write(mapping.MbTable);
            bw.Write(mapping.DataType);
            bw.Write(mapping.MbAddress);
            bw.Write(mapping.MbCount);
            bw.Write(MapArenaToIo(mapping.Arena));
            bw.Write(mapping.BitOffset);
            bw.Write(mapping.ArenaOffset);
            bw.Write(mapping.PollMs);
            bw.Write(mapping.Mask);           // mask
        }

        // Per-device health bindings after the mappings
        foreach (var dev in devices)
        {
            // One health entry per device, written in the same order as the device entries.
            bw.Write(dev.HealthCommOkOffset);
            bw.Write(dev.HealthCommAgeOffset);
            bw.Write(dev.HealthErrorTypeOffset);
            bw.Write((ushort)0);              // reserved
        }

        // v4: per-device CIP tag-path string id (0xFFFF = no explicit path), then the
        // string table (u16 count, {u16 len, bytes}[]). Path ids resolve against
        // symbols.EipStrings.
        if (version >= 4)
        {
            // Starts from EipStrings so the ids already handed out keep their index. New paths are
            // trimmed, appended once and reused if they repeat.
            var strings = new List<string>(symbols.EipStrings);
            foreach (var dev in devices)
            {
                ushort pathId = 0xFFFF;
                if (dev.IsEthernetIp && !string.IsNullOrWhiteSpace(dev.CipPath))
                {
                    string path = dev.CipPath.Trim();
                    int idx = strings.IndexOf(path);
                    if (idx < 0) { idx = strings.Count; strings.Add(path); }
                    pathId = (ushort)idx;
                }
                bw.Write(pathId);  // cip_path_id
                bw.Write((ushort)0); // reserved
            }
            bw.Write((ushort)strings.Count);
            foreach (var s in strings)
            {
                var bytes = Encoding.UTF8.GetBytes(s);
                if (bytes.Length > 0xFFFF)
                    throw new InvalidOperationException($"PLC tag path too long: {s}");
                bw.Write((ushort)bytes.Length);
                bw.Write(bytes);
            }
        }
    }

    private static uint ParseIpAddress(string ip)
    {
        if (System.Net.IPAddress.TryParse(ip, out var addr))
        {
            var bytes = addr.GetAddressBytes();
            return (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);
        }
        return 0;
    }

    /// <summary>
    /// Anything other than "odd" or "even", in any case, gives 0.
    /// </summary>
    private static byte ParseParity(string parity) => parity.ToLowerInvariant() switch
    {
        "odd" => 1, "even" => 2, _ => 0
    };

    /// <summary>
    /// This numbering differs from MapArenaName. Here MD=5, MF and MR=6 and MW=7, while the task
    /// table uses MW=5 and MR=6.
    /// </summary>
    private static byte MapArenaToIo(MemoryArea area) => area switch
    {
        MemoryArea.DI => 0, MemoryArea.DQ => 1, MemoryArea.AI => 2, MemoryArea.AQ => 3,
        MemoryArea.Mb => 4, MemoryArea.Md => 5, MemoryArea.Mf => 6, MemoryArea.Mr => 6, MemoryArea.Mw => 7,
        _ => 0
    };

    /// <summary>
    /// app.meta.json — Debug metadata.
    /// </summary>
    public void WriteMetadata(PlcProject project, List<ILCodeBlock> codeBlocks, int bytecodeSize, SymbolTableBuilder symbols)
    {
        var metaPath = Path.Combine(_outputDir, "app.meta.json");
        // The UTC timestamp makes this file differ between otherwise identical builds.
        var meta = new
        {
            schema = "plcmeta/1",
            build = new { name = project.ProjectFile.Name, version = project.ProjectFile.Version,
                          target = new { vm_abi = project.ProjectFile.Target.VmAbi,
                                         word_size = project.ProjectFile.Target.WordSize,
                                         endian = project.ProjectFile.Target.Endian } },
            output = new { generated = DateTime.UtcNow.ToString("o"), compiler = "WhiskerPlc Compiler 1.0",
                            bytecode_size = bytecodeSize, code_blocks = codeBlocks.Count },
            memory_layout = new { mb_bytes = symbols.NextMbOffset, mw_words = symbols.NextMwOffset, md_words = symbols.NextMdOffset },
            // Compiler-provided system tags: name, type and arena.
            system_tags = symbols.SystemTags.Select(t => new { name = t.Name, type = t.Type, arena = t.Arena }).ToArray(),
            // PyFB method instances.
            pyfb_instances = symbols.PyfbInstances.Select(p =>
                new { inst = p.Inst, func_id = p.FuncId, bagh = p.Base, arg_types = p.ArgTypes, res_type = p.ResType }).ToArray(),
            // Per-program entry points and instruction counts.
            programs = codeBlocks.Select(c => new { name = c.Name, entry = c.EntryPoint, instructions = c.Instructions.Count }).ToArray()
        };

        var json = System.Text.Json.JsonSerializer.Serialize(meta, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(metaPath, json);
    }

    /// <summary>
    /// app.cip_map.json — logical tag layout for the EtherNet/IP tag server.
    ///
    /// Every global flagged <c>CipExposed</c> becomes one tag: DI/DQ/MB bits as BOOL (with
    /// their bit index), AI/AQ/MW as INT, MD as DINT and MF/MR as REAL. A tag name that is
    /// not a legal Logix name, or that another tag already uses, is skipped with a warning.
    /// </summary>
    public void WriteCipMap(PlcProject project, SymbolTableBuilder symbols)
    {
        var mapPath = Path.Combine(_outputDir, "app.cip_map.json");
        // The map is written even when the server is off. Only the "enabled" flag records that.
        var enabled = project.ProjectFile.CipServer?.Enabled ?? false;

        // Only unscoped globals are published. System-generated FB state, and any area without a
        // CIP type, are dropped.
        var published = symbols.Symbols.Values
            .Where(sym => sym.CipExposed && sym.Scope == null
                && !(sym.IsSystemGenerated && sym.Area == MemoryArea.FbState)
                && CipTypeFor(sym).type != null)
            .ToList();

        // Seeded with every global published under its own legal name, so a rename cannot take
        // such a name whatever the order. The comparison ignores case, so "Motor" and "MOTOR"
        // collide.
        var usedNames = new HashSet<string>(
            published.Where(s => s.CipName == null).Select(s => s.Name).Where(IsLogixName),
            StringComparer.OrdinalIgnoreCase);
        var cipTags = new List<Dictionary<string, object>>();

        foreach (var sym in published)
        {
            var (cipType, cipArena) = CipTypeFor(sym);
            // Spaces become underscores, so "Pump 1" is published as "Pump_1".
            string tag = sym.CipName ?? sym.Name.Replace(' ', '_');
            if (!IsLogixPath(tag))
            {
                Console.WriteLine($"  [W-CIP-2] '{sym.Name}' is not published over CIP: " +
                    $"'{tag}' is not a legal Logix tag name " +
                    "(letters, digits and '_', not starting with a digit, at most 40 characters; '.' between member names).");
                continue;
            }
            // A renamed global must still not collide with another publication.
            if (sym.CipName != null || tag != sym.Name)
                if (!usedNames.Add(tag))
                {
                    // Only renamed tags reach this check. A global published under its own name
                    // was already reserved when usedNames was seeded.
                    Console.WriteLine($"  [W-CIP-3] '{sym.Name}' is not published over CIP: " +
                        $"it would be '{tag}', which another tag already uses.");
                    continue;
                }
            bool hardwired = sym.Area is MemoryArea.DI or MemoryArea.DQ or MemoryArea.AI or MemoryArea.AQ;
            // DI, DQ, AI and AQ are always read-only over CIP, whatever CipWriteable says.
            bool writeable = sym.CipWriteable && !hardwired;
            if (sym.CipWriteable && hardwired)
                Console.WriteLine($"  [W-CIP-1] '{sym.Name}' is physical I/O and is published read-only; " +
                    "write a memory tag and let the ladder drive the output.");
            // Process-image bits (DI/DQ/MB) carry their bit index.
            bool isBit = (sym.Area is MemoryArea.DI or MemoryArea.DQ or MemoryArea.Mb);
            // Recombined so that a BitOffset of 8 or more carries into the byte: offset 2 with bit
            // 11 becomes offset 3, bit 3.
            int tagOffset = sym.Offset * 8 + sym.BitOffset;
            var entry = new Dictionary<string, object>
            {
                ["name"] = tag,
                ["type"] = cipType,
                ["arena"] = cipArena,
                ["offset"] = isBit ? tagOffset / 8 : sym.Offset,
                ["writeable"] = writeable
            };
            if (isBit) entry["bit"] = tagOffset % 8;
            cipTags.Add(entry);
        }

        var cipMap = new Dictionary<string, object>
        {
            ["format"] = "cipmap/1",
            ["enabled"] = enabled,
            ["tags"] = cipTags
        };
        File.WriteAllText(
            mapPath,
            System.Text.Json.JsonSerializer.Serialize(cipMap,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        if (enabled)
            Console.WriteLine($"  CIP tag server: {cipTags.Count} tag(s) published");
    }

    /// <summary>
    /// True when <paramref name="name"/> is a legal Logix tag name: starts with an ASCII
    /// letter or underscore, then only letters, digits or underscores, 40 characters max.
    /// </summary>
    private static bool IsLogixName(string name) =>
        name.Length > 0 && name.Length <= 40 &&
        (char.IsAsciiLetter(name[0]) || name[0] == '_') &&
        name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>A member '.' path is legal when every '.'-separated part is a legal
    /// Logix tag name.</summary>
    private static bool IsLogixPath(string name) => name.Split('.').All(IsLogixName);

    /// <summary>
    /// CIP type and arena for a symbol — DI/DQ/MB → BOOL, AI/AQ/MW → INT, MD → DINT,
    /// MF/MR → REAL. (null, null) for any other area.
    /// </summary>
    private static (string? type, string? arena) CipTypeFor(Symbol sym)
    {
        switch (sym.Area)
        {
            case MemoryArea.DI:
                return ("BOOL", "DI");
            case MemoryArea.DQ:
                return ("BOOL", "DQ");
            case MemoryArea.Mb:
                // MB bits are published under the arena name "MX".
                return ("BOOL", "MX");
            case MemoryArea.AI:
                return ("INT", "AI");
            case MemoryArea.AQ:
                return ("INT", "AQ");
            case MemoryArea.Mw:
                return ("INT", "MW");
            case MemoryArea.Md:
                return ("DINT", "MD");
            case MemoryArea.Mf:
            case MemoryArea.Mr:
                return ("REAL", "MF");
            default:
                return (null, null);
        }
    }

    /// <summary>
    /// Writes app.modbus_map.json — Modbus coil and holding-register numbers mapped to arena
    /// locations. A BOOL global with a coil number maps to its MB byte and bit; a global with a
    /// holding-register number maps to MB (BOOL, read as a word), MF (REAL/LREAL as float32),
    /// MW (int16) or MD (int32).
    /// </summary>
    public void WriteModbusMap(SymbolTableBuilder symbols)
    {
        var mapPath = Path.Combine(_outputDir, "app.modbus_map.json");

        // Sorted by number. When two globals claim the same number, the one later in Symbols
        // replaces the earlier.
        var coils = new SortedDictionary<int, Dictionary<string, object>>();
        var hrs   = new SortedDictionary<int, Dictionary<string, object>>();

        foreach (var (_, sym) in symbols.Symbols)
        {
            if (sym.ModbusCoil.HasValue)
            {
                // A coil is one bit. Only BOOL qualifies.
                if (sym.DataType.BaseType != BaseDataType.BOOL) continue;
                coils[sym.ModbusCoil.Value] = new Dictionary<string, object>
                {
                    ["tag"]  = sym.Name,
                    ["arena"] = "MB",
                    ["byte"] = sym.Offset,
                    ["bit"]  = sym.BitOffset
                };
            }

            if (sym.ModbusHr.HasValue)
            {
                var entry = new Dictionary<string, object> { ["tag"] = sym.Name };

                // BOOL entries use "byte" and "bit" keys, while the other kinds use "offset".
                if (sym.DataType.BaseType == BaseDataType.BOOL)
                {
                    // A BOOL holding register addresses the MB byte and bit holding it.
                    entry["arena"]  = "MB";
                    entry["byte"]   = sym.Offset;
                    entry["bit"]    = sym.BitOffset;
                    entry["kind"]   = "bool_as_word";
                }
                else if (sym.DataType.BaseType == BaseDataType.REAL || sym.DataType.BaseType == BaseDataType.LREAL)
                {
                    // REAL and LREAL map to MF as float32.
                    entry["arena"] = "MF";
                    entry["offset"] = sym.Offset;
                    entry["kind"] = "float32";
                }
                else
                {
                    // Integers map to MW (int16) or MD (int32) by the area they sit in.
                    entry["arena"] = sym.Area == MemoryArea.Mw ? "MW" : "MD";
                    entry["offset"] = sym.Offset;
                    entry["kind"] = sym.Area == MemoryArea.Mw ? "int16" : "int32";
                }

                hrs[sym.ModbusHr.Value] = entry;
            }
        }

        // Numbers become string keys because JSON object keys are strings.
        var data = new Dictionary<string, object>
        {
            ["schema_version"] = 1,
            ["coils"]   = coils.ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value),
            ["holding_registers"] = hrs.ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value)
        };

        var json = System.Text.Json.JsonSerializer.Serialize(data,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(mapPath, json);
    }

    /// <summary>Writes a fixed 8-byte string (padded).</summary>
    private static void WriteString8(BinaryWriter bw, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        var padded = new byte[8];
        Array.Copy(bytes, padded, Math.Min(bytes.Length, 8));
        bw.Write(padded);
    }

    /// <summary>Writes a fixed 16-byte string (padded).</summary>
    private static void WriteString16(BinaryWriter bw, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        var padded = new byte[16];
        Array.Copy(bytes, padded, Math.Min(bytes.Length, 16));
        bw.Write(padded);
    }

    /// <summary>Writes a fixed <paramref name="width"/>-byte, NUL-terminated string (padded).</summary>
    private static void WriteStringFixed(BinaryWriter bw, string s, int width)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        var padded = new byte[width];
        // At most width - 1 bytes are copied, so the last byte is always NUL. A 64-byte field
        // holds 63 bytes of name.
        Array.Copy(bytes, padded, Math.Min(bytes.Length, width - 1)); // keep ≥1 NUL terminator
        bw.Write(padded);
    }

    /// <summary>Writes a fixed 32-byte string (padded).</summary>
    private static void WriteString32(BinaryWriter bw, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        var padded = new byte[32];
        Array.Copy(bytes, padded, Math.Min(bytes.Length, 32));
        bw.Write(padded);
    }
}
