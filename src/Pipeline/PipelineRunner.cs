using System.Diagnostics;

namespace Cultured.Pipeline;

/// <summary>
/// Runs one request at a time on a background task, so the IDE stays live: the pipeline or one
/// step of it, the report, or the format conversion. A step that throws or fails is logged with
/// <see cref="Log.Fail"/> and ends the run.
/// </summary>
public sealed class PipelineRunner
{
    private static readonly string[] BuiltinSteps = { "gather", "transfer", "compile" };
    private readonly PipelineContext ctx;
    private Task? running;

    public PipelineRunner(PipelineContext context) => ctx = context;

    public bool IsRunning => running is { IsCompleted: false };

    /// <summary>A null name runs every step of config.json's pipeline in order (the builtins when
    /// it is empty).</summary>
    public void RunStep(string? name) =>
        Start(() => Guard("pipeline", () => (name is null ? Pipeline() : [name]).All(step => Guard(step, () => RunOne(step)))));

    public void RunReport() => Start(() => Guard("report", () => { Report.Run(ctx); return true; }));

    public void RunConvert() => Start(() => Guard("convert", () => { ConvertFormat.Run(ctx); return true; }));

    private void Start(Action work)
    {
        if (!IsRunning) running = Task.Run(work);
    }

    private static bool Guard(string step, Func<bool> work)
    {
        try { return work(); }
        catch (Exception ex) { Log.Fail($"{step}: {ex.Message}"); return false; }
    }

    private List<string> Pipeline()
    {
        List<string> steps = StepConfig.Read(ctx).Pipeline;
        return steps.Count > 0 ? steps : BuiltinSteps.ToList();
    }

    private bool RunOne(string step)
    {
        Log.Info($"Running {step}");
        switch (step.ToLowerInvariant())
        {
            case "gather": Gather.Run(ctx); return true;
            case "transfer": Transfer.Run(ctx); return true;
            case "compile": Compile.Run(ctx); return true;
            default: return RunBat(step);
        }
    }

    /// <summary>A custom step: pipeline/&lt;name&gt;.bat through the command interpreter, in WorkingDir.</summary>
    private bool RunBat(string name)
    {
        string bat = Path.Combine(ctx.WorkingDir, "pipeline", name + ".bat");
        if (!File.Exists(bat))
        {
            Log.Fail($"unknown step '{name}'");
            return false;
        }
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe")
        {
            WorkingDirectory = ctx.WorkingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add("/c");
        start.ArgumentList.Add(bat);
        using Process process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Log.Detail(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Log.Detail(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExit();
        if (process.ExitCode == 0) return true;
        Log.Fail($"{name} exited with code {process.ExitCode}");
        return false;
    }
}
