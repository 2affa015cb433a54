using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SELTERO.Addin.Services;

/// <summary>
/// Revit's API may only be called on Revit's thread, in an external event. The chat thread hands a
/// job to this handler and waits; ExternalEvent.Raise has Revit call Execute, which runs it against
/// the active document.
/// </summary>
public class RevitApiHandler : IExternalEventHandler
{
    private readonly ExternalEvent _event;
    private readonly object _gate = new();
    private readonly AutoResetEvent _done = new(false);
    private Action<UIApplication>? _job;

    /// <summary>Receives the script heartbeat line while run_revit_csharp runs with heartbeat on.</summary>
    public Action<string>? OnHeartbeat;

    /// <summary>Create in Revit's API context (ChatCommand.Execute): the ExternalEvent is made here.</summary>
    public RevitApiHandler() => _event = ExternalEvent.Create(this);

    public string GetName() => "SELTERO Revit API";

    public void Execute(UIApplication app)
    {
        try { _job?.Invoke(app); }
        finally { _done.Set(); }
    }

    /// <summary>Runs work on Revit's thread and waits for it; its exception is thrown here.</summary>
    public T Invoke<T>(Func<UIApplication, T> work)
    {
        lock (_gate)
        {
            T result = default!;
            Exception? error = null;
            _job = app => { try { result = work(app); } catch (Exception ex) { error = ex; } };
            _event.Raise();
            _done.WaitOne();
            _job = null;
            if (error != null) throw new InvalidOperationException(error.Message, error);
            return result;
        }
    }

    /// <summary>A read tool (RevitReaders.Map), else a write tool (RevitWriters.Map); failures come back as {"error": ...}.</summary>
    public JsonObject RunTool(string name, JsonObject input) => Invoke(app =>
    {
        try
        {
            UIDocument? uidoc = app.ActiveUIDocument;
            if (uidoc?.Document == null) return JsonUtil.Err("No active Revit document.");
            RoslynRunner.CurrentUiDoc = uidoc;
            if (RevitReaders.Map.TryGetValue(name, out var read)) return read(uidoc.Document, input);
            if (!RevitWriters.Map.TryGetValue(name, out var write)) return JsonUtil.Err("Unknown tool: " + name);
            return name == "run_revit_csharp" ? RunScript(uidoc.Document, input, write) : write(uidoc.Document, input);
        }
        catch (Exception ex)
        {
            return JsonUtil.Err(name + " failed: " + ex.Message);
        }
    });

    // The script's output goes to a ScriptConsole; with "heartbeat" on, the watchdog logs beside it.
    private JsonObject RunScript(Document doc, JsonObject input, Func<Document, JsonObject, JsonObject> run)
    {
        var console = new ScriptConsole();
        bool running = true;
        RoslynRunner.ConsoleOverride = console;
        if (Config.Load().Heartbeat)
            ScriptWatchdog.Monitor(() => running, console, Path.Combine(Config.AppDataDir, "script_watchdog.log"),
                (elapsed, lines, busy, last) => OnHeartbeat?.Invoke(
                    $"Script {elapsed:mm\\:ss} · {lines} lines · {(busy ? "computing" : "waiting")} · {last}"));
        try { return run(doc, input); }
        finally
        {
            running = false;
            RoslynRunner.ConsoleOverride = null;
        }
    }

    /// <summary>The current Revit selection as RevitReaders.SummarizeIds text (null when empty).</summary>
    public (string? text, int count) SummarizeSelection() => Invoke(app =>
    {
        UIDocument uidoc = app.ActiveUIDocument;
        string? text = RevitReaders.SummarizeIds(uidoc.Document, uidoc.Selection.GetElementIds().ToList(), out int count);
        return (text, count);
    });

    /// <summary>Names of the categories that elements of the open model belong to.</summary>
    public List<string> PresentCategories() =>
        (RunTool("get_all_elements", new JsonObject())["by_category"] as JsonArray ?? new JsonArray())
            .Select(c => c?["category"]?.GetValue<string>() ?? "").ToList();
}
