/*
 * Runs the real compiler entry point through Cli.Run on throwaway project folders and checks exit
 * codes, console text and written files. Sample compiles into a build folder whose images are
 * checked by their four-byte magic and a few header fields. The other tests vary the command line,
 * or feed one broken project per case and expect exit code 1 with a message on stderr.
 */
using System.Text;
using System.Text.Json;
using Xunit;
using static WhiskerPlc.Tests.Cli;

namespace WhiskerPlc.Tests;

/// <summary>The command line: compile, -o, --verbose, help/version and the error exits.</summary>
[Collection("console")]
public class CliTests
{
    /// <summary>
    /// The eleven files a compile writes: the first eight are binary images with a four-byte magic,
    /// and the last three are JSON.
    /// </summary>
    private static readonly string[] OutputFiles =
    [
        "app.ilbc", "app.pi", "tasks.tbl", "app.fbmap", "app.retain", "app.init", "app.sym", "app.io",
        "app.modbus_map.json", "app.cip_map.json", "app.meta.json"
    ];

    /// <summary>A start/stop latch, a timer and a contact on the timer, one RTU device, a retained global.</summary>
    private static string Sample() => Project(
        ("io_map.yaml", """
            format: iomap/1
            devices:
              - { name: io1, uart: 0 }
            digital_inputs:
              - { name: Start, src: { device: io1, table: discrete, type: bit, addr: 0 } }
            digital_outputs:
              - { name: Motor, src: { device: io1, table: coil, type: bit, addr: 0 } }
            """),
        ("symbols.yaml", """
            format: symbols/1
            globals:
              - { name: Running, type: BOOL, msc: 4 }
              - { name: Starts, type: DINT, class: VAR_RETAIN, init: 3 }
            """),
        ("tasks.yaml", "format: tasks/1\ntasks:\n  - { name: Latch, type: Event, event: { arena: \"MB \", index: 0 }, programs: [Main] }\n  - { name: Fast, type: Cyclic, period_ms: 10, programs: [Main] }\n"),
        Lad("Main", Decl("T1", "TON"),
            Seq(Par(Contact("Start"), Contact("Running")), Coil("Running")),
            Seq(Contact("Running"), """{"t":"fb","block":"TON","inst":"T1","pins":[{"name":"IN","source":"_RLO"},{"name":"PT","const":{"time_ms":500}}]}"""),
            Seq(Contact("T1"), Coil("Motor"))));

    /// <summary>
    /// Reads the first four bytes of a file as ASCII, which is its magic.
    /// </summary>
    private static string Magic(string dir, string file) => Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dir, file)), 0, 4);

    [Fact]
    public void Compile_WritesTheElevenImages()
    {
        var dir = Sample();
        // With no -o the images go to build inside the project folder.
        var (code, output, _) = Run(dir);

        Assert.Equal(0, code);
        Assert.Contains("Compilation successful!", output);
        var build = Path.Combine(dir, "build");
        Assert.All(OutputFiles, f => Assert.True(File.Exists(Path.Combine(build, f)), f));
        Assert.Equal(
            ["ILBC", "PLPI", "TASK", "FBMP", "RETN", "INIT", "SYMT", "IOMP"],
            OutputFiles.Take(8).Select(f => Magic(build, f)));

        // The Latch task's arena is written "MB " with a trailing space in the YAML and is still
        // expected to reach the table.
        Assert.Equal(4, File.ReadAllBytes(Path.Combine(build, "tasks.tbl"))[24]);   // event trigger arena: MB
        var ilbc = File.ReadAllBytes(Path.Combine(build, "app.ilbc"));
        // The image is expected to be a 32-byte header plus code: the int at offset 8 must equal
        // the length minus 32, so a 132-byte file reports 100.
        Assert.Equal(ilbc.Length - 32, BitConverter.ToInt32(ilbc, 8));   // code_size
        using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(build, "app.meta.json")));
        var program = meta.RootElement.GetProperty("programs")[0];
        Assert.Equal("Main", program.GetProperty("name").GetString());
        // Three rungs with a branch, a TON call and two coils must give more than ten
        // instructions.
        Assert.True(program.GetProperty("instructions").GetInt32() > 10);
        // Running, a global from symbols.yaml, must appear as a Modbus map tag.
        Assert.Contains("\"tag\": \"Running\"", File.ReadAllText(Path.Combine(build, "app.modbus_map.json")));
    }

    [Fact]
    public void OutputOption_WritesIntoThatFolder()
    {
        var dir = Sample();
        var outDir = Path.Combine(dir, "elsewhere");

        var (code, _, _) = Run("-o", outDir, dir);

        Assert.Equal(0, code);
        Assert.All(OutputFiles, f => Assert.True(File.Exists(Path.Combine(outDir, f)), f));
        // With -o the default build folder must not be created as well.
        Assert.False(Directory.Exists(Path.Combine(dir, "build")));
    }

    [Fact]
    public void Verbose_PrintsTheCounts_AndTheStackTraceOnError()
    {
        var (code, output, _) = Run("--verbose", Sample());

        Assert.Equal(0, code);
        // Each string is matched as a substring, so entries ending in a space check only the
        // label; 35 is the built-in FB type count.
        foreach (var line in new[] { "Function blocks: 0", "Ladder programs: 1", "Symbols: ", "FB types: 35",
                     "Compiling: Main", "Total instructions: ", "Bytecode size: " })
            Assert.Contains(line, output);

        // X is never declared and there is no symbols.yaml, so this compile fails; with --verbose,
        // stderr must carry WhiskerPlc stack frames.
        var (failed, _, error) = Run("--verbose", Project(Lad("Main", "", Seq(Contact("X")))));
        Assert.Equal(1, failed);
        Assert.Contains(" at WhiskerPlc.", error);
    }

    [Fact]
    public void HelpVersionAndNoArguments()
    {
        var (help, helpOut, _) = Run("--help");
        var (none, noneOut, _) = Run();
        var (version, versionOut, _) = Run("-v");

        // Help and version exit 0; no arguments prints usage but exits 1.
        Assert.Equal((0, 1, 0), (help, none, version));
        Assert.Contains("Usage: WhiskerPlc [options] <project-directory>", helpOut);
        Assert.Contains("--lint", helpOut);
        Assert.Contains("Usage: WhiskerPlc", noneOut);
        Assert.Contains("WhiskerPLC Compiler v0.1.0", versionOut);
        Assert.DoesNotContain("Usage", versionOut);
    }

    /// <summary>
    /// Each case sets up one fault. "wrong format" works because Project writes the default
    /// project.yaml first and then the given files, so a file at the same path replaces it. "two
    /// tags on one cell" expects %MX3 and %MX0.3 to name the same bit, byte 0 bit 3, reported as
    /// Mb:0.3 &lt;- A, B.
    /// </summary>
    [Theory]
    [InlineData("no folder", "No project directory specified")]
    [InlineData("missing folder", "Project directory not found")]
    [InlineData("no project.yaml", "project.yaml not found")]
    [InlineData("wrong format", "expected 'plcproj/1', got 'plcproj/9'")]
    [InlineData("undeclared", "Lamp  (declare as BOOL)")]
    [InlineData("two tags on one cell", "Mb:0.3 <- A, B")]
    [InlineData("call unknown", "CALL Nope names a function that does not exist")]
    [InlineData("call itself", "CALL Main calls the program it is in")]
    [InlineData("call nothing", "a CALL names no function")]
    [InlineData("event on AI", "Event task 'Ev': the trigger must be a bit in DI, DQ or Mb")]
    [InlineData("unknown fb type", "Unknown function block type: NOPE")]
    [InlineData("unknown pin", "Unknown input pin: ZZ on TON")]
    [InlineData("rtu without uart", "RTU device 'd1' requires uart setting")]
    [InlineData("unknown port", "Device 'd1' references unknown port 'bus9'")]
    public void Errors_PrintTheMessageAndExitOne(string error, string message)
    {
        // Builds a Main program whose only fault is the CALL to fn: Start is declared, so the
        // contact before the call compiles.
        string Call(string fn) => Project(Lad("Main", "", Seq(Contact("Start"), $$"""{"t":"call","fn":"{{fn}}"}""")),
            ("symbols.yaml", "format: symbols/1\nglobals:\n  - { name: Start, type: BOOL }\n"));
        // Maps each case name to its argument list; an unknown name throws, so a mistyped
        // InlineData fails the test instead of running nothing.
        string[] args = error switch
        {
            "no folder" => ["-o", "out"],
            "missing folder" => [Path.Combine(Path.GetTempPath(), "no-such-whiskerplc-project")],
            "no project.yaml" => [Directory.CreateTempSubdirectory().FullName],
            "wrong format" => [Project(("project.yaml", "format: plcproj/9\n"))],
            "undeclared" => [Project(Lad("Main", "", Seq(Contact("Start"), Coil("Lamp"))),
                ("symbols.yaml", "format: symbols/1\nglobals:\n  - { name: Start, type: BOOL }\n"))],
            "two tags on one cell" => [Project(("symbols.yaml",
                "format: symbols/1\nglobals:\n  - { name: A, type: BOOL, at: \"%MX3\" }\n  - { name: B, type: BOOL, at: \"%MX0.3\" }\n"))],
            "call unknown" => [Call("Nope")],
            "call itself" => [Call("Main")],
            "call nothing" => [Call("")],
            "event on AI" => [Project(Lad("Main", "", Seq(Contact("Start"))),
                ("symbols.yaml", "format: symbols/1\nglobals:\n  - { name: Start, type: BOOL }\n"),
                ("tasks.yaml", "format: tasks/1\ntasks:\n  - { name: Ev, type: Event, event: { arena: AI, index: 0 }, programs: [Main] }\n"))],
            "unknown fb type" => [Project(Lad("Main", "", """{"t":"fb","block":"NOPE","inst":"X1","pins":[]}"""))],
            "unknown pin" => [Project(Lad("Main", "", """{"t":"fb","block":"TON","inst":"T1","pins":[{"name":"ZZ","const":true}]}"""))],
            "rtu without uart" => [Project(("io_map.yaml", "format: iomap/1\ndevices:\n  - { name: d1 }\n"))],
            "unknown port" => [Project(("io_map.yaml", "format: iomap/1\ndevices:\n  - { name: d1, port: bus9 }\n"))],
            _ => throw new ArgumentException(error)
        };

        var (code, _, err) = Run(args);

        Assert.Equal(1, code);
        // Only a substring of stderr is matched, so a message may carry more text around it.
        Assert.Contains(message, err);
    }
}
