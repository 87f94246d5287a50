using System.Text.Encodings.Web;
using System.Text.Json;
using WhiskerPlc.Loader;
using WhiskerPlc.Models;

namespace WhiskerPlc.Compiler;

/// <summary>One lint warning: a code such as W-LAD-1 and a message that says where.</summary>
public class LintWarning
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// For example: [W-LAD-1] Program 'Main', network 3: a contact has no variable…
    /// </summary>
    public override string ToString() => $"[{Code}] {Message}";
}

/// <summary>The warnings of one lint run.</summary>
public class LintResult
{
    public List<LintWarning> Warnings { get; } = [];

    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>{"warnings":[{"code":"W-LAD-1","message":"..."}, ...]}</summary>
    public string ToJson() => JsonSerializer.Serialize(
        new { warnings = Warnings.Select(w => new { code = w.Code, message = w.Message }) },
        new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}

/// <summary>
/// Finds input that the compiler takes without a word but that cannot do what its author
/// meant: empty contacts, coils and compare operands, tasks naming unknown programs, and
/// I/O points naming unknown devices.
/// </summary>
public class LintValidator
{
    /// <summary>
    /// The device check reads symbols.IoDevices, so symbols must already be built from this
    /// project. Otherwise every point with a source is reported.
    /// </summary>
    public LintResult Validate(PlcProject project, SymbolTableBuilder symbols)
    {
        var result = new LintResult();

        // FB bodies are checked as well as programs. Only the task check below leaves them out.
        foreach (var entry in project.LadderPrograms)
        {
            var networks = entry.Program.Networks;
            // Networks are numbered from 1 in messages, and networks without a rung are skipped.
            for (int i = 0; i < networks.Count; i++)
                if (networks[i].Rung != null)
                    CheckNode(networks[i].Rung!, $"Program '{entry.Program.Program}', network {i + 1}", result);
        }

        // Task programs resolve against the programs that are compiled (not FB bodies).
        var programs = project.LadderPrograms.Where(p => p.FunctionBlock == null)
            .Select(p => p.Program.Program).ToHashSet(StringComparer.Ordinal);
        // Program names match case-sensitively, while device names below match in any letter case,
        // the same as ProcessIoMap. A missing task list means no task checks.
        foreach (var task in project.Tasks?.Tasks ?? [])
            foreach (var name in task.Programs.Where(n => !programs.Contains(n)))
                Add(result, "W-TASK-1", $"Task '{task.Name}' lists program '{name}', which the project does not have: it runs nothing there");

        var ioMap = project.IoMap;
        // Disabled points are checked too. Only points with a source are checked.
        if (ioMap != null)
            foreach (var point in ioMap.DigitalInputs.Concat(ioMap.DigitalOutputs).Concat(ioMap.AnalogsIn).Concat(ioMap.AnalogsOut))
                if (point.Source != null && !symbols.IoDevices.Any(d =>
                        string.Equals(d.Name, point.Source.Device, StringComparison.OrdinalIgnoreCase)))
                    Add(result, "W-IO-1", $"Point '{point.Name}' names device '{point.Source.Device}', which io_map.yaml does not have: it is not mapped");

        return result;
    }

    /// <summary>Checks one rung node and, for seq and par nodes, every node inside.</summary>
    private static void CheckNode(RungNode node, string where, LintResult result)
    {
        // Node kinds not listed pass without a warning. Every node inside a seq or par reports the
        // same network location.
        switch (node)
        {
            case SeqNode seq:
                foreach (var child in seq.Nodes) CheckNode(child, where, result);
                break;
            case ParNode par:
                foreach (var child in par.Nodes) CheckNode(child, where, result);
                break;
            case ContactNode contact when string.IsNullOrEmpty(contact.Var):
                Add(result, "W-LAD-1", $"{where}: a contact has no variable: it is compiled as an open contact");
                break;
            case CoilNode coil when string.IsNullOrEmpty(coil.Var):
                Add(result, "W-LAD-2", $"{where}: a coil has no variable: it stores nothing");
                break;
            // Either operand that is null, empty or only spaces triggers the warning.
            case CmpNode cmp when string.IsNullOrWhiteSpace(cmp.In1) || string.IsNullOrWhiteSpace(cmp.In2):
                Add(result, "W-LAD-3", $"{where}: a compare has an empty operand: it is always false");
                break;
        }
    }

    private static void Add(LintResult result, string code, string message) =>
        result.Warnings.Add(new LintWarning { Code = code, Message = message });
}
