/*
 * Compiles a PLC project directory into output files through a fixed pipeline: load the project,
 * build the symbol table, lint, scan programs for undeclared names, check address collisions,
 * generate IL per program, assemble bytecode and write everything out. A single SymbolTableBuilder
 * instance is shared by the linter, the code generator, the collision check and the writer, so its
 * Build call must come before all of them. Exit codes are 0 for success or help, 1 for usage or
 * compile errors, and 2 when lint-only mode finds warnings.
 */
using System.Diagnostics;
using WhiskerPlc.Compiler;
using WhiskerPlc.Loader;
using WhiskerPlc.Output;

namespace WhiskerPlc;

/// <summary>
/// WhiskerPLC Compiler entry point.
/// </summary>
internal class Program
{
    /// <summary>
    /// Returns the process exit code; every failure inside the pipeline is caught below and turned
    /// into 1.
    /// </summary>
    private static int Main(string[] args)
    {
        Console.WriteLine("WhiskerPLC Compiler v0.1.0");
        Console.WriteLine();

        // With no arguments at all, usage is shown but the exit code is 1, unlike an explicit help
        // request which returns 0.
        if (args.Length == 0)
        {
            PrintUsage();
            return 1;
        }

        string? projectDir = null;
        string? outputDir = null;
        var verbose = false;
        var lintOnly = false;

        // Arguments are handled left to right, so help or version exits as soon as it is reached
        // and any later arguments are never looked at.
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "-o":
                case "--output":
                    // A trailing "-o" with no value is ignored, leaving the output directory at
                    // its default.
                    if (i + 1 < args.Length)
                        outputDir = args[++i];
                    break;

                case "-h":
                case "--help":
                    PrintUsage();
                    return 0;

                case "-v":
                // Returns without further output; the banner printed at startup is the only
                // version text shown.
                case "--version":
                    return 0;

                case "--verbose":
                    verbose = true;
                    break;

                case "--lint":
                    lintOnly = true;
                    break;

                default:
                    // Unrecognised options starting with "-" are silently skipped, and when
                    // several positional arguments are given the last one becomes the project
                    // directory.
                    if (!args[i].StartsWith("-")) projectDir = args[i];
                    break;
            }

        if (string.IsNullOrEmpty(projectDir))
        {
            Console.Error.WriteLine("Error: No project directory specified.");
            return 1;
        }

        if (!Directory.Exists(projectDir))
        {
            Console.Error.WriteLine($"Error: Project directory not found: {projectDir}");
            return 1;
        }

        // Default output to project/build
        if (outputDir == null)
            outputDir = Path.Combine(projectDir, "build");

        Console.WriteLine($"Project: {projectDir}");
        Console.WriteLine($"Output:  {outputDir}");
        Console.WriteLine();

        try
        {
            // Load project
            Console.WriteLine("Loading project...");
            var loader = new ProjectLoader();
            var project = loader.Load(projectDir);

            if (verbose)
            {
                Console.WriteLine($"  Project: {project.ProjectFile.Name} v{project.ProjectFile.Version}");
                Console.WriteLine($"  Function blocks: {project.FunctionBlocks.Count}");
                Console.WriteLine($"  Ladder programs: {project.LadderPrograms.Count}");
            }

            // Build symbol table
            Console.WriteLine("Building symbol table...");
            // AllowUndeclared must be set before Build runs, and it is read again later to decide
            // whether undeclared references are fatal.
            var symbolBuilder = new SymbolTableBuilder { AllowUndeclared = project.ProjectFile.AllowUndeclared };
            symbolBuilder.Build(project);

            if (verbose)
            {
                Console.WriteLine($"  Symbols: {symbolBuilder.Symbols.Count}");
                Console.WriteLine($"  FB types: {symbolBuilder.FbTypes.Count}");
            }

            // Lint (always runs)
            var linter = new LintValidator();
            // Linting needs a loaded project and a built symbol table, so in lint-only mode a load
            // or symbol error still ends in the catch block with exit 1 rather than JSON.
            var lintResult = linter.Validate(project, symbolBuilder);

            if (lintOnly)
            {
                // The JSON goes to standard output after the banner and progress lines already
                // written there.
                Console.Write(lintResult.ToJson());
                return lintResult.HasWarnings ? 2 : 0;
            }

            // Warnings are reported on standard error but never stop compilation.
            if (lintResult.HasWarnings)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine($"Lint warnings ({lintResult.Warnings.Count}):");
                foreach (var w in lintResult.Warnings)
                    Console.Error.WriteLine($"  {w}");
                Console.Error.WriteLine();
            }

            // Generate IL code
            Console.WriteLine("Generating IL code...");
            var ilBlocks = new List<ILCodeBlock>();
            var codeGen = new LadderCodeGen(symbolBuilder);
            // Ladder programs attached to a function block are left out, so only standalone
            // programs are registered, scanned and compiled here.
            var programs = project.LadderPrograms.Where(p => p.FunctionBlock == null).ToList();

            // Register all known programs before generating any of them, so a
            // rung that calls another program is seen regardless of order.
            foreach (var program in programs)
                codeGen.KnownPrograms.Add(program.Program.Program);

            // Walk every program's logic, registering each referenced name
            // that has no declared tag as an undeclared reference.
            foreach (var program in programs)
            {
                // The scan fills UndeclaredReferences on the symbol builder, which the check just
                // below reads, so the scan has to finish for every program first.
                codeGen.ScanForUndeclared(program.Program);
            }

            // Referencing a tag that was never declared is a compile error
            // unless the project allows undeclared tags. This check runs
            // between the scan and any memory allocation.
            if (!symbolBuilder.AllowUndeclared && symbolBuilder.UndeclaredReferences.Count > 0)
            {
                // The message is built by the symbol builder from the references collected during
                // the scan.
                throw new InvalidOperationException(symbolBuilder.BuildUndeclaredError());
            }

            // Two different tags must not share the same memory cell.
            // Aliases of one tag (%M0, %MX0, %M0.0) are fine.
            var collisions = symbolBuilder.FindAddressCollisions();
            // Collisions make the whole compile fail; none of the programs are generated.
            if (collisions.Count > 0)
                throw new InvalidOperationException(
                    $"{collisions.Count} address collision(s) — two or more tags " +
                    "share one physical location, so writing one changes the other:\n" +
                    string.Join("\n", collisions) +
                    "\n\nNote %M0, %MX0 and %M0.0 all name bit 0. Give each tag its own address.");

            foreach (var program in programs)
            {
                if (verbose)
                    Console.WriteLine($"  Compiling: {program.Program.Program}");

                // One IL block is produced per program, in list order, and that list order is what
                // the assembler receives.
                ilBlocks.Add(codeGen.Generate(program.Program));
            }

            if (verbose)
                Console.WriteLine(
                    $"  Total instructions: {ilBlocks.Sum(c => c.Instructions.Count)}");

            // Assemble bytecode
            Console.WriteLine("Assembling bytecode...");
            var assembler = new BytecodeAssembler();
            // All IL blocks are combined into one byte array; only its length is reported here.
            var bytecode = assembler.Assemble(ilBlocks);

            if (verbose)
                Console.WriteLine($"  Bytecode size: {bytecode.Length} bytes");

            // Write outputs
            Console.WriteLine("Writing output files...");
            var writer = new OutputWriter(outputDir);
            // The writer receives the project, the symbols, the IL and the bytecode together, so
            // every output file comes from the same compile.
            writer.WriteAll(project, symbolBuilder, ilBlocks, bytecode);

            Console.WriteLine();
            Console.WriteLine("Compilation successful!");
            Console.WriteLine($"  Output: {outputDir}");
            Console.WriteLine(
                "  Files:  app.ilbc, app.pi, tasks.tbl, app.fbmap, app.retain, app.sym, app.io, app.modbus_map.json, app.cip_map.json, app.meta.json");

            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception message is shown by default; the stack trace is added when
            // verbose is on.
            Console.Error.WriteLine();
            Console.Error.WriteLine($"Error: {ex.Message}");
            if (verbose)
                Console.Error.WriteLine(ex.StackTrace);

            return 1;
        }
    }

    /// <summary>
    /// Usage goes to standard output, both for the help option and for the no-argument error case.
    /// </summary>
    private static void PrintUsage()
    {
        Console.WriteLine("Usage: WhiskerPlc [options] <project-directory>");
        Console.WriteLine();
        Console.WriteLine("The project directory must contain project.yaml and may contain:");
        Console.WriteLine("  project.yaml    Project configuration (required)");
        Console.WriteLine("  io_map.yaml     I/O mappings");
        Console.WriteLine("  tasks.yaml      Task definitions");
        Console.WriteLine("  symbols.yaml    Global symbols");
        Console.WriteLine("  fb/             Function block definitions");
        Console.WriteLine("  programs/       Ladder logic programs (.lad.json)");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  -o, --output <dir>   Output directory (default: <project>/build)");
        Console.WriteLine("  -h, --help           Show this help message");
        Console.WriteLine("  -v, --version        Show version information");
        Console.WriteLine("  --verbose            Enable verbose output");
        Console.WriteLine("  --lint               Lint only: output JSON warnings, exit 0=clean 2=warnings");
        Console.WriteLine();
        Console.WriteLine("Output files:");
        Console.WriteLine("  app.ilbc        Bytecode");
        Console.WriteLine("  app.pi          Process image configuration");
        Console.WriteLine("  tasks.tbl       Task table");
        Console.WriteLine("  app.fbmap       Function block map");
        Console.WriteLine("  app.retain      Retain memory layout");
        Console.WriteLine("  app.sym         Symbol table (debug)");
        Console.WriteLine("  app.meta.json   Build metadata");
    }
}
