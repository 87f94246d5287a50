using WhiskerPlc.Loader;
using Xunit;

namespace WhiskerPlc.Tests;

/// <summary>Tests that redirect the console never run side by side.</summary>
[CollectionDefinition("console", DisableParallelization = true)]
public class ConsoleCollection;

/// <summary>Runs the real entry point and writes project folders for it.</summary>
internal static class Cli
{
    /// <summary>Runs WhiskerPlc with the arguments; returns its exit code, stdout and stderr.</summary>
    public static (int Code, string Out, string Err) Run(params string[] args)
    {
        // Console is process-wide. The old writers go back in the finally so a throwing entry
        // point cannot leave later tests writing into this capture. This is also why the "console"
        // collection turns off parallel runs.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // Calling the assembly's entry point runs the real argument parsing and exit codes.
            // The cast assumes Main returns int, and args is wrapped so it arrives as Main's
            // single parameter.
            var code = (int)typeof(ProjectLoader).Assembly.EntryPoint!.Invoke(null, [args])!;
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>Writes a project folder in a new temp folder: project.yaml plus the given files.</summary>
    public static string Project(params (string Path, string Text)[] files)
    {
        // A new Guid folder on every call keeps one test's build output out of another's.
        var dir = Path.Combine(Path.GetTempPath(), "whiskerplc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // This is written before the extra files, so passing a file named project.yaml replaces
        // this default.
        File.WriteAllText(Path.Combine(dir, "project.yaml"), "format: plcproj/1\nname: test\nversion: 1.0.0\n");
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(dir, path);
            // Creates subfolders such as programs/ or fb/Pump/ before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return dir;
    }

    /// <summary>A programs/*.lad.json file: one network per rung.</summary>
    public static (string, string) Lad(string program, string decl, params string[] rungs) =>
        ($"programs/{program}.lad.json",
         $$"""{"format":"lad/2","program":"{{program}}","decl":[{{decl}}],"networks":[{{string.Join(",", rungs.Select(r => $"{{\"rung\":{r}}}"))}}]}""");

    /// <summary>
    /// These helpers splice names into JSON without escaping, so a name must not hold a quote or
    /// backslash.
    /// </summary>
    public static string Seq(params string[] nodes) => $$"""{"t":"seq","nodes":[{{string.Join(",", nodes)}}]}""";
    public static string Par(params string[] nodes) => $$"""{"t":"par","nodes":[{{string.Join(",", nodes)}}]}""";
    public static string Contact(string name, string mode = "NO") => $$"""{"t":"contact","var":"{{name}}","mode":"{{mode}}"}""";
    public static string Coil(string name, string mode = "simple") => $$"""{"t":"coil","var":"{{name}}","mode":"{{mode}}"}""";
    public static string Cmp(string op, string in1, string in2) => $$"""{"t":"cmp","op":"{{op}}","in1":"{{in1}}","in2":"{{in2}}"}""";
    public static string Decl(string name, string type) => $$$"""{"name":"{{{name}}}","type":{"base":"{{{type}}}"}}""";
}
