namespace Cultured.Pipeline;

/// <summary>
/// What a step runs in: ProjectDir is the game project, searched for scripts and rooms; WorkingDir
/// is its Cultured/ folder, holding StringTables/, manifest.json, import/ and export/.
/// </summary>
public sealed record PipelineContext(string ProjectDir, string WorkingDir);
