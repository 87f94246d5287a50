/*
 * Compiles small projects through Cli.Run and reads the images back to check declarations, initial
 * values, AT addresses, FB instances and I/O devices. Build fails the test with the compiler's
 * stderr unless the exit code is 0. InitMd turns app.init into qualified-name-to-value pairs that
 * several tests share.
 */
using System.Text;
using System.Text.Json;
using Xunit;
using static WhiskerPlc.Tests.Cli;

namespace WhiskerPlc.Tests;

/// <summary>What a compile makes of ladder declarations, FB instances, addresses and devices.</summary>
[Collection("console")]
public class CompileTests
{
    private static string Build(string dir)
    {
        var (code, _, err) = Run(dir);
        Assert.True(code == 0, err);
        return Path.Combine(dir, "build");
    }

    /// <summary>The %MD (area 2) or %MF (area 3) values of app.init, by qualified name.</summary>
    private static Dictionary<string, int> InitMd(string build, byte area = 2)
    {
        var b = File.ReadAllBytes(Path.Combine(build, "app.init"));
        int count = BitConverter.ToUInt16(b, 16);
        // Entries start after an 18-byte header, 71 bytes each, with the count at offset 16. The
        // MD values follow the entries and two lengths read at offsets 8 and 10, so with 2 entries
        // and both lengths 0 they begin at 160.
        int md = 18 + 71 * count + BitConverter.ToUInt16(b, 8) + BitConverter.ToUInt16(b, 10);
        // MF values come after the MD values, whose length is read at offset 12.
        int start = area == 2 ? md : md + BitConverter.ToUInt16(b, 12);
        var values = new Dictionary<string, int>();
        // An entry holds a zero-padded 64-byte name, a slot index at +64 and the area at +69. Slot
        // i is read 4*i bytes past the area start, and a repeated name keeps the later value.
        for (int e = 18; e < 18 + 71 * count; e += 71)
            if (b[e + 69] == area)
                values[Encoding.ASCII.GetString(b, e, 64).TrimEnd('\0')] = BitConverter.ToInt32(b, start + 4 * BitConverter.ToUInt16(b, e + 64));
        return values;
    }

    [Fact]
    public void LadderInit_ReachesTheInitImage()
    {
        // Tmp gets init 7 in the ladder decl; Big and Rd get theirs in symbols.yaml.
        var build = Build(Project(Lad("Main", """{"name":"Tmp","type":{"base":"DINT"},"init":7}""", Seq(Cmp("GT", "Tmp", "1"))),
            ("symbols.yaml", "format: symbols/1\nglobals:\n  - { name: Big, type: LREAL, init: 2.5 }\n  - { name: Rd, type: REAL, at: \"%MD2\", init: 1.5 }\n")));

        Assert.Equal(7, InitMd(build)["Main.Tmp"]);
        Assert.Equal(2.5f, BitConverter.Int32BitsToSingle(InitMd(build, 3)["Big"]));   // LREAL in MF as float32
        Assert.Equal(1.5f, BitConverter.Int32BitsToSingle(InitMd(build)["Rd"]));        // REAL in MD as float32
    }

    [Fact]
    public void ContactOnAnFbInstance_IsNotUndeclared()
    {
        // T1 is both a TON instance and an NC contact name; the compile must count it as declared.
        var (code, _, err) = Run(Project(Lad("Main", Decl("T1", "TON") + "," + Decl("Lamp", "BOOL"),
            Seq(Contact("Lamp"), """{"t":"fb","block":"TON","inst":"T1","pins":[{"name":"IN","source":"_RLO"},{"name":"PT","const":{"time_ms":100}}]}"""),
            Seq(Contact("T1", "NC"), Coil("Lamp")))));

        Assert.Equal(0, code);
        Assert.DoesNotContain("not declared", err);
    }

    [Fact]
    public void AtAddresses_NameTheCellsTheySay()
    {
        var build = Build(Project(("symbols.yaml", """
            format: symbols/1
            globals:
              - { name: M1, type: BOOL, at: "%M1" }
              - { name: M12, type: BOOL, at: "%M1.2" }
              - { name: MX13, type: BOOL, at: "%MX13" }
              - { name: W4, type: INT, at: "%MW4" }
              - { name: D3, type: DINT, at: "%MD3" }
              - { name: F2, type: REAL, at: "%MF2" }
              - { name: Q01, type: BOOL, at: "%QX0.1" }
              - { name: I5, type: BOOL, at: "%I5" }
            """), Lad("Main", """{"name":"Hi","type":{"base":"DINT"},"at":"%MD40"},{"name":"Hb","type":{"base":"BOOL"},"at":"%MX20.1"}""",
            Seq(Contact("Hb"), Cmp("GT", "Hi", "1")))));

        using var cip = JsonDocument.Parse(File.ReadAllText(Path.Combine(build, "app.cip_map.json")));
        // Each tag becomes arena plus offset, with .bit added only when a bit field is present.
        var tags = cip.RootElement.GetProperty("tags").EnumerateArray().ToDictionary(
            t => t.GetProperty("name").GetString()!,
            t => $"{t.GetProperty("arena").GetString()}{t.GetProperty("offset").GetInt32()}" +
                 (t.TryGetProperty("bit", out var bit) ? $".{bit.GetInt32()}" : ""));
        // A bare bit number counts from bit 0 of byte 0, so %MX13 is byte 1 bit 5 (13 = 8 + 5),
        // %M1 is MX0.1 and %I5 is DI0.5. %M1.2 keeps its byte.bit form, and %QX lands in DQ.
        Assert.Equal(["MX0.1", "MX1.2", "MX1.5", "MW4", "MD3", "MF2", "DQ0.1", "DI0.5"],
            new[] { "M1", "M12", "MX13", "W4", "D3", "F2", "Q01", "I5" }.Select(n => tags[n]));
        var pi = File.ReadAllBytes(Path.Combine(build, "app.pi"));
        // %MX20.1 needs 21 bytes, 21 * 8 = 168 bits, and %MD40 needs slots 0 to 40, 41 in all.
        Assert.Equal((168u, 41u), (BitConverter.ToUInt32(pi, 26), BitConverter.ToUInt32(pi, 36)));   // MB bits, MD slots cover the program's AT addresses
    }

    [Fact]
    public void FbInstances_BelongToTheirProgram()
    {
        (string, string) Counter(string program) => Lad(program, Decl("X", "BOOL") + "," + Decl("N", "INT"),
            Seq(Contact("X", "P"), """{"t":"fb","block":"CTU","inst":"C1","pins":[{"name":"CU","source":"_RLO"},{"name":"PV","const":5},{"name":"CV","sink":"N"}]}"""),
            $$"""{"t":"fb","block":"PYFB","inst":"Py1","pins":[{"name":"IN","const":true},{"name":"FUNC","const":{{(int)program[0]}}}]}""",
            $$$"""{"t":"fb","block":"DRUM","inst":"Dr1","pins":[{"name":"IN","const":true}],"tbl":{"pat":[{{{(int)program[0]}}}],"t":[100]}}""");
        // The same program is built as A and B. The PYFB FUNC constant and the DRUM pattern take
        // the first letter's char code, 65 or 66, so the two sets of instance data differ.
        var (a, b) = (Counter("A"), Counter("B"));

        var build = Build(Project(a, b));
        var fbmap = File.ReadAllBytes(Path.Combine(build, "app.fbmap"));

        Assert.Equal(8, BitConverter.ToUInt16(fbmap, 10));   // fb_instance_count: CTU, its edge, PYFB and DRUM in each
        var strings = Encoding.UTF8.GetString(fbmap).Split('\0');
        Assert.Contains("A.C1", strings);
        // Instance names are qualified by program, so both C1 instances are kept.
        Assert.Contains("B.C1", strings);
        using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(build, "app.meta.json")));
        var pyfb = meta.RootElement.GetProperty("pyfb_instances").EnumerateArray()
            .ToDictionary(p => p.GetProperty("inst").GetString()!, p => (p.GetProperty("func_id").GetInt32(), p.GetProperty("bagh").GetInt32()));
        Assert.Equal((65, 66), (pyfb["A.Py1"].Item1, pyfb["B.Py1"].Item1));
        Assert.NotEqual(pyfb["A.Py1"].Item2, pyfb["B.Py1"].Item2);
        // Drum patterns land in app.init under names built from program and instance.
        Assert.Equal((65, 66), (InitMd(build)["__drum_A_Dr1_pat0"], InitMd(build)["__drum_B_Dr1_pat0"]));
    }

    [Fact]
    public void UndeclaredTags_AreAutoAllocatedOnlyWhenTheProjectAllows()
    {
        // Neither Level, compared to 10, nor Lamp, driven by a coil, is declared.
        var ladder = Lad("Main", "", Seq(Cmp("GT", "Level", "10"), Coil("Lamp")));
        // This project.yaml replaces the default one that Project writes first, and adds
        // allow_undeclared.
        var allowed = Project(("project.yaml", "format: plcproj/1\nname: t\nallow_undeclared: true\n"), ladder);

        var (code, _, err) = Run(allowed);
        var (refused, _, refusedErr) = Run(Project(ladder));

        Assert.Equal(0, code);
        Assert.Contains("[WARN] Auto-allocated undeclared variable 'Lamp' as BOOL", err);
        Assert.Contains("[WARN] Auto-allocated undeclared variable 'Level' as DINT", err);
        var sym = File.ReadAllText(Path.Combine(allowed, "build", "app.sym"));
        Assert.Contains("Lamp\0", sym);
        Assert.Contains("Level\0", sym);
        // Without the flag the same ladder fails, listing each name with the type to declare.
        Assert.Equal(1, refused);
        Assert.Contains("Lamp  (declare as BOOL)", refusedErr);
        Assert.Contains("Level  (declare as DINT)", refusedErr);
    }

    [Fact]
    public void FunctionBlocks_UserTypesDrumTablesAndPyfb()
    {
        // Pump is a user FB from fb/Pump/fb.yaml used as P1; Py1 calls PYFB function 3, and Dr1
        // has three pattern entries but only two times.
        var build = Build(Project(
            ("fb/Pump/fb.yaml", "format: fb/1\nname: Pump\nvars:\n  input:\n    - { name: IN, type: BOOL }\n  output:\n    - { name: Q, type: BOOL }\n"),
            ("symbols.yaml", "format: symbols/1\nglobals:\n  - { name: Level, type: REAL }\n  - { name: Res, type: DINT }\n  - { name: Step, type: DINT }\n"),
            Lad("Main", Decl("P1", "Pump"),
                """{"t":"fb","block":"Pump","inst":"P1","pins":[{"name":"IN","const":true}]}""",
                Seq(Contact("P1"), """{"t":"fb","block":"PYFB","inst":"Py1","pins":[{"name":"IN","source":"_RLO"},{"name":"FUNC","const":3},{"name":"A1","source":"Level"},{"name":"A2","const":4},{"name":"OUT","sink":"Res"}]}"""),
                """{"t":"fb","block":"DRUM","inst":"Dr1","pins":[{"name":"IN","const":true},{"name":"STEP","sink":"Step"}],"tbl":{"pat":[1,2,4],"t":[100,200]}}""")));

        var fbmap = File.ReadAllBytes(Path.Combine(build, "app.fbmap"));
        Assert.Equal(36, BitConverter.ToUInt16(fbmap, 8));   // 35 built-in types and Pump
        Assert.Contains("Main.P1", Encoding.UTF8.GetString(fbmap).Split('\0'));
        var md = InitMd(build);
        // The time table is expected to be padded to the pattern length with 0, so t2 reads 0.
        Assert.Equal([1, 2, 4, 100, 200, 0], new[] { "pat0", "pat1", "pat2", "t0", "t1", "t2" }.Select(n => md["__drum_Main_Dr1_" + n]));
        using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(build, "app.meta.json")));
        var pyfb = meta.RootElement.GetProperty("pyfb_instances")[0];
        Assert.Equal(3, pyfb.GetProperty("func_id").GetInt32());
        // A1 takes REAL from Level and A2 takes DINT from the constant 4; unused argument slots
        // read NONE.
        Assert.Equal(["REAL", "DINT", "NONE", "NONE"], pyfb.GetProperty("arg_types").EnumerateArray().Select(a => a.GetString()));
    }

    [Fact]
    public void IoMap_DevicesTakePortSettings_TransportTypes_AndPeerAndEipReads()
    {
        // rtu1 sets no uart or baud and takes them from port bus1.
        var build = Build(Project(
            ("io_map.yaml", """
                format: iomap/1
                ports:
                  bus1: { type: rtu, uart: 1, baud: 38400, parity: even }
                devices:
                  - { name: rtu1, port: bus1, slave_id: 3 }
                  - { name: tcp1, type: tcp, ip: 127.0.0.1 }
                  - { name: peer1, type: arenatcp, ip: 127.0.0.1, tls: true }
                  - { name: eip1, type: ethernetip, ip: 127.0.0.1, plc_type: micro850 }
                digital_inputs:
                  - { name: DI0, src: { device: rtu1, table: discrete, type: bit, addr: 0 } }
                analogs_in:
                  - { name: AI0, src: { device: tcp1, table: input, type: int16, addr: 0 } }
                """),
            ("symbols.yaml", """
                format: symbols/1
                globals:
                  - { name: PeerVal, type: DINT, atcp: peer1, atcpsa: "%MD4" }
                  - { name: EipVal, type: REAL, atcp: eip1, atcpsa: "Program:Main.Temp" }
                """)));

        var io = File.ReadAllBytes(Path.Combine(build, "app.io"));
        Assert.Equal((4, 4, 4, 24), (BitConverter.ToUInt16(io, 4), BitConverter.ToUInt16(io, 8), BitConverter.ToUInt16(io, 10), BitConverter.ToUInt16(io, 12)));
        // Four 24-byte device records follow a 16-byte header, in io_map order.
        var dev = Enumerable.Range(0, 4).Select(i => io.AsSpan(16 + 24 * i, 24).ToArray()).ToArray();
        Assert.Equal((0, 3, 1, 2, 38400), (dev[0][1], dev[0][2], dev[0][4], dev[0][5], BitConverter.ToInt32(dev[0], 8)));
        // The byte at index 1 rises with transport, 0 to 3 in device order; tcp1 names no port and
        // gets 502, the Modbus TCP default.
        Assert.Equal((1, 502), (dev[1][1], BitConverter.ToUInt16(dev[1], 8)));
        Assert.Equal((2, 1), (dev[2][1], dev[2][16]));        // TLS flag
        // 44818 is the EtherNet/IP default port, used because eip1 names none.
        Assert.Equal((3, 44818, 1), (dev[3][1], BitConverter.ToUInt16(dev[3], 8), dev[3][16]));   // micro850 family
        Assert.Contains("Program:Main.Temp", Encoding.UTF8.GetString(io));
    }
}
