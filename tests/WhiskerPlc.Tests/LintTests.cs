/*
 * Checks lint both through the command line and by calling LintValidator directly on FiveWarnings,
 * a project built to trip each of the five rules once. --lint prints JSON and exits 2 when there
 * are warnings and 0 when clean. A normal compile prints the warnings to stderr and still
 * succeeds.
 */
using System.Text.Json;
using WhiskerPlc.Compiler;
using WhiskerPlc.Loader;
using Xunit;
using static WhiskerPlc.Tests.Cli;

namespace WhiskerPlc.Tests;

/// <summary>--lint and the lint warnings of a normal compile.</summary>
[Collection("console")]
public class LintTests
{
    /// <summary>One of each warning (the empty compare nested in a par and a seq), beside input that is fine.</summary>
    private static string FiveWarnings() => Project(
        ("io_map.yaml", """
            format: iomap/1
            devices:
              - { name: D1, uart: 0 }
            digital_inputs:
              - { name: X, src: { device: d1, type: bit, addr: 0 } }
              - { name: Z, src: { device: nosuch, type: bit, addr: 1 } }
            """),
        ("tasks.yaml", "format: tasks/1\ntasks:\n  - { name: T, type: Cyclic, period_ms: 10, programs: [Main, Ghost] }\n"),
        Lad("Main", Decl("Y", "BOOL") + "," + Decl("N", "DINT"),
            Seq(Contact(""), Coil("Y")),
            Seq(Contact("X"), Coil("")),
            Seq(Par(Contact("X"), Seq(Cmp("EQ", "", "3"))), Coil("Y")),
            Seq(Contact("Z"), Cmp("GT", "N", "1"), Coil("Y"))));

    [Fact]
    public void Lint_PrintsJson_ExitsTwoWithWarningsAndZeroWhenClean_AndACompileGoesOn()
    {
        var dir = FiveWarnings();

        var (code, output, _) = Run("--lint", dir);
        var (cleanCode, cleanOutput, _) = Run("--lint", Project(Lad("Main", Decl("Y", "BOOL"), Seq(Contact("Y"), Coil("Y")))));
        var (compileCode, _, compileErr) = Run(dir);

        Assert.Equal(2, code);
        // Text may come before the JSON on stdout, so parsing starts at its opening brace.
        using var json = JsonDocument.Parse(output[output.IndexOf("{\"warnings\"")..]);
        // The order follows Validate: ladder rules per network, then tasks, then I/O points.
        Assert.Equal(["W-LAD-1", "W-LAD-2", "W-LAD-3", "W-TASK-1", "W-IO-1"],
            json.RootElement.GetProperty("warnings").EnumerateArray().Select(w => w.GetProperty("code").GetString()));
        Assert.Equal(0, cleanCode);
        Assert.EndsWith("{\"warnings\":[]}", cleanOutput);
        Assert.Equal(0, compileCode);
        Assert.Contains("Lint warnings (5):", compileErr);
        // X names d1 while the device is D1; the match ignores case, so only Z is reported.
        Assert.Contains("  [W-IO-1] Point 'Z' names device 'nosuch'", compileErr);
    }

    [Fact]
    public void LintRules_SayWhere_AndPassWhatIsFine()
    {
        var project = new ProjectLoader().Load(FiveWarnings());
        var symbols = new SymbolTableBuilder();
        // Build must run before Validate, which reads the devices from the symbol builder.
        symbols.Build(project);

        var result = new LintValidator().Validate(project, symbols);

        // Split(':')[0] keeps the text before the first colon: the code and where.
        Assert.Equal(
        [
            "[W-LAD-1] Program 'Main', network 1",
            "[W-LAD-2] Program 'Main', network 2",
            "[W-LAD-3] Program 'Main', network 3",
            "[W-TASK-1] Task 'T' lists program 'Ghost', which the project does not have",
            "[W-IO-1] Point 'Z' names device 'nosuch', which io_map.yaml does not have"
        ], result.Warnings.Select(w => w.ToString().Split(':')[0]));
    }
}
