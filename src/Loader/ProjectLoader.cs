/*
 * Reads a project directory into a PlcProject. project.yaml must exist and is always read first.
 * io_map.yaml, tasks.yaml and symbols.yaml are read only if they exist. Every fb.yaml under fb/
 * and every *.lad.json under programs/ is then loaded, searching subfolders. A final pass adds
 * ladder files referenced by function blocks that the programs/ scan did not already pick up. Each
 * file's format tag is checked as soon as it is read, and a mismatch aborts the whole load with
 * InvalidDataException.
 */
using System.Text.Json;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using WhiskerPlc.Models;

namespace WhiskerPlc.Loader;

public class ProjectLoader
{
    private readonly IDeserializer _yamlDeserializer;
    private readonly JsonSerializerOptions _jsonOptions;

    public ProjectLoader()
    {
        // Keys not matched by a property are skipped rather than failing the load. The underscored
        // naming convention applies to properties that have no explicit alias.
        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        // Ladder JSON may use any key casing and may contain comments.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };
    }

    public PlcProject Load(string projectDir)
    {
        if (!Directory.Exists(projectDir))
        {
            throw new DirectoryNotFoundException($"Project directory not found: {projectDir}");
        }

        var project = new PlcProject { ProjectDirectory = projectDir };

        // Load project.yaml
        var projectYamlPath = Path.Combine(projectDir, "project.yaml");
        if (!File.Exists(projectYamlPath))
        {
            throw new FileNotFoundException("project.yaml not found in project directory", projectYamlPath);
        }
        // If the deserializer yields null, LoadYaml returns a default ProjectFile. Its Format is
        // preset to "plcproj/1", so that case still passes the check.
        project.ProjectFile = LoadYaml<ProjectFile>(projectYamlPath);
        ValidateFormat(project.ProjectFile.Format, "plcproj/1", projectYamlPath);

        // Load io_map.yaml (optional)
        var ioMapYamlPath = Path.Combine(projectDir, "io_map.yaml");
        if (File.Exists(ioMapYamlPath))
        {
            project.IoMap = LoadYaml<IoMapFile>(ioMapYamlPath);
            ValidateFormat(project.IoMap.Format, "iomap/1", ioMapYamlPath);
        }

        // Load tasks.yaml (optional)
        var tasksYamlPath = Path.Combine(projectDir, "tasks.yaml");
        if (File.Exists(tasksYamlPath))
        {
            project.Tasks = LoadYaml<TasksFile>(tasksYamlPath);
            ValidateFormat(project.Tasks.Format, "tasks/1", tasksYamlPath);
        }

        // Load symbols.yaml (optional)
        var symbolsYamlPath = Path.Combine(projectDir, "symbols.yaml");
        if (File.Exists(symbolsYamlPath))
        {
            project.Symbols = LoadYaml<SymbolsFile>(symbolsYamlPath);
            // Symbols accept two format versions, unlike every other file, which must match
            // exactly one tag.
            if (project.Symbols.Format != "symbols/1" && project.Symbols.Format != "symbols/2")
            {
                throw new InvalidDataException(
                    $"Invalid format in {symbolsYamlPath}: expected 'symbols/1' or 'symbols/2', got '{project.Symbols.Format}'");
            }
        }

        // Load function blocks
        var fbDir = Path.Combine(projectDir, "fb");
        if (Directory.Exists(fbDir))
        {
            // The folder holding each fb.yaml is kept as the entry's Directory. It is the base for
            // the block's relative code path later on.
            foreach (var fbFile in Directory.GetFiles(fbDir, "fb.yaml", SearchOption.AllDirectories))
            {
                var fbFolder = Path.GetDirectoryName(fbFile)!;
                var fbDef = LoadYaml<FbFile>(fbFile);
                ValidateFormat(fbDef.Format, "fb/1", fbFile);
                
                project.FunctionBlocks.Add(new FunctionBlockEntry
                {
                    Definition = fbDef,
                    Directory = fbFolder
                });
            }
        }

        // Load ladder programs
        var progDir = Path.Combine(projectDir, "programs");
        if (Directory.Exists(progDir))
        {
            foreach (var ladFile in Directory.GetFiles(progDir, "*.lad.json", SearchOption.AllDirectories))
            {
                var program = LoadJson<LadderFile>(ladFile);
                ValidateFormat(program.Format, "lad/2", ladFile);
                project.LadderPrograms.Add(new LadderProgramEntry 
                { 
                    Program = program,
                    FilePath = ladFile
                });
            }
        }

        // Load function block ladder files (if any)
        foreach (var fb in project.FunctionBlocks)
        {
            // Only blocks whose code kind is lad and whose code path is non-empty have a ladder
            // file to load.
            if (fb.Definition.Code?.Kind == FbCodeKind.lad && !string.IsNullOrEmpty(fb.Definition.Code.Path))
            {
                var ladPath = Path.Combine(fb.Directory, fb.Definition.Code.Path);
                // A referenced file that does not exist is skipped without error. One already
                // loaded from programs/ under the same path string keeps that entry, which has no
                // FunctionBlock link.
                if (File.Exists(ladPath) && !project.LadderPrograms.Any(p => p.FilePath == ladPath))
                {
                    var program = LoadJson<LadderFile>(ladPath);
                    ValidateFormat(program.Format, "lad/2", ladPath);
                    project.LadderPrograms.Add(new LadderProgramEntry 
                    { 
                        Program = program,
                        FilePath = ladPath,
                        FunctionBlock = fb
                    });
                }
            }
        }

        return project;
    }

    private T LoadYaml<T>(string path) where T : new()
    {
        var content = File.ReadAllText(path);
        var result = _yamlDeserializer.Deserialize<T>(content);
        // A null result becomes a new T with its property defaults.
        return result ?? new T();
    }

    private T LoadJson<T>(string path) where T : new()
    {
        var content = File.ReadAllText(path);
        var result = JsonSerializer.Deserialize<T>(content, _jsonOptions);
        // Only a null result, such as a JSON document that is just `null`, falls back to a new T.
        return result ?? new T();
    }

    private static void ValidateFormat(string actual, string expected, string filePath)
    {
        // The comparison is exact and case-sensitive, and a null actual value never matches.
        if (actual != expected)
        {
            throw new InvalidDataException($"Invalid format in {filePath}: expected '{expected}', got '{actual}'");
        }
    }
}

/// <summary>
/// Aggregate result of Load. Optional files stay null when absent, while the two lists are empty
/// rather than null.
/// </summary>
public class PlcProject
{
    public string ProjectDirectory { get; set; } = string.Empty;
    public ProjectFile ProjectFile { get; set; } = new();
    public IoMapFile? IoMap { get; set; }
    public TasksFile? Tasks { get; set; }
    public SymbolsFile? Symbols { get; set; }
    public List<FunctionBlockEntry> FunctionBlocks { get; set; } = new();
    public List<LadderProgramEntry> LadderPrograms { get; set; } = new();
}

public class FunctionBlockEntry
{
    public FbFile Definition { get; set; } = new();
    /// <summary>
    /// Folder containing the block's fb.yaml, used to resolve its code path.
    /// </summary>
    public string Directory { get; set; } = string.Empty;
}

public class LadderProgramEntry
{
    public LadderFile Program { get; set; } = new();
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Set only for ladder files added through a function block's code path, and null for files
    /// found under programs/.
    /// </summary>
    public FunctionBlockEntry? FunctionBlock { get; set; }
}
