/*
 * Compiles and runs C# text as a Roslyn script against the open Revit document and returns the
 * outcome as a JSON reply. Run can wrap the script in one Revit transaction, sends Console output
 * to a capture writer and limits the run to 600 seconds. Compile errors are matched against
 * ApiCorrections so that fix hints can be appended. A successful run is recorded with
 * ScriptPatternCache and returns the script's OUT value as converted by ToJsonable. Callers set
 * the shared statics CurrentUiDoc and ConsoleOverride before calling Run.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace SELTERO.Addin.Services;

// Runs a C# snippet as a Roslyn script inside the Revit process.
public static class RoslynRunner
{
    /// <summary>
    /// Set by the host before Run; scripts see it as UiDoc, and RefreshView prefers it over
    /// regenerating the document.
    /// </summary>
    public static UIDocument? CurrentUiDoc;
    /// <summary>
    /// When set, for example to a ScriptConsole, script output goes here instead of to a fresh
    /// StringWriter, so another thread can watch it live; Run reads it back through ToString.
    /// </summary>
    public static TextWriter? ConsoleOverride;

    // Common Revit API misnamings LLMs produce even at temp 0, with the known-correct replacement.
    // When compilation fails with one of these, we append a targeted hint so the model can self-correct.
    private static readonly Dictionary<string, string> ApiCorrections = new()
    {
        { @"Dimension.*does not contain.*Create", "Dimension.Create does not exist. Use doc.Create.NewDimension(view, line, refArray) instead." },
        { @"Document.*does not contain.*NewDimension", "doc.NewDimension() does not exist. Use doc.Create.NewDimension(view, line, refArray)." },
        { @"GeometryObject.*GetInstanceGeometry", "GetInstanceGeometry() is not on GeometryObject. Use element.get_Geometry(opts), iterate the results, and cast to GeometryInstance when needed. Then use geomInst.GetInstanceGeometry()." },
        { @"Solid.*Vertexes", "Solid has no Vertexes property. Iterate solid.Edges, then edge.AsCurve().GetEndPoint(0/1) for vertices." },
        { @"Solid.*Vertices", "Solid.Vertices is not available. Use solid.Edges — each Edge has Evaluate(0) and Evaluate(1) for endpoints." },
        { @"CurveElement.*GraphicsStyleId", "CurveElement does not have GraphicsStyleId directly. Use curveElement.LineStyle?.Id instead, or check the StyleId property on the element." },
        { @"TextNote.*HasLeader", "TextNote.HasLeader is not available. Use textNote.GetLeaderCount() > 0 or check TextNote.LeaderLeftAttachment/LeaderRightAttachment properties." },
        { @"TextNote.*GetLeaderCount", "TextNote.GetLeaderCount() may not exist in older Revit versions — try checking Leaders property instead." },
        { @"LeftAttachment.*does not exist", "LeftAttachment is not a standalone type. Use TextNote.GetLeaders() or check the TextNote.LeaderLeftAttachment property." },
        { @"LeaderAttachment.*could not be found", "LeaderAttachment is not available in this Revit version. For leader info, try TextNote.GetLeaders() or access leader properties on the TextNote object." },
        { @"cannot convert.*long.*ElementId", "Cannot convert long to ElementId. Use new ElementId(idValue) to create an ElementId from a long/int." },
        { @"name.*id.*does not exist.*current context", "Variable name is case-sensitive. If you declared 'Id' (uppercase I), use 'Id' not 'id'." },
        { @"Operator.*==.*cannot be applied.*method group", "You are comparing a method to an int. Did you forget parentheses to invoke the method? E.g., use .Method() not .Method." },
        { @"does not contain a definition for", $"This API member is not available in Revit {Config.RevitVersion ?? "2025"}. Check that you are using the correct Revit API for this version. For element creation, look at doc.Create methods. For geometry, use get_Geometry(Options). For parameters, use element.get_Parameter() or element.LookupParameter()." },
    };

    /// <summary>
    /// Its public fields become top-level names inside the script: code reads Doc, UiDoc and App,
    /// and may assign OUT, which becomes the reply's result field.
    /// </summary>
    public class Globals
    {
        public Document Doc = null!;
        public UIDocument? UiDoc;
        public Autodesk.Revit.ApplicationServices.Application? App;
        public object? OUT;
    }

    /// <summary>
    /// Built by the first BuildOptions call and reused for every later script in the process.
    /// </summary>
    private static ScriptOptions? _options;

    private static ScriptOptions BuildOptions()
    {
        if (_options != null) return _options;
        // References every loaded assembly that has a file on disk, since dynamic assemblies have
        // no Location to reference; assemblies loaded after the first run are not added, because
        // the options are cached.
        var asms = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)).ToList();
        // The Revit DB and UI assemblies and the core library are added explicitly; Distinct below
        // drops them if the scan already found them.
        asms.Add(typeof(Document).Assembly);
        asms.Add(typeof(UIDocument).Assembly);
        asms.Add(typeof(object).Assembly);
        _options = ScriptOptions.Default
            .WithReferences(asms.Distinct())
            .WithImports("System", "System.Linq", "System.Collections.Generic", "System.Text",
                         "Autodesk.Revit.DB", "Autodesk.Revit.DB.Structure", "Autodesk.Revit.UI");
        return _options;
    }

    // Given compiler diagnostic text, return a human-readable hint if we recognise the Revit API error.
    private static string BuildCompileErrorHint(string diagnostics)
    {
        var hints = new List<string>();
        foreach (var kvp in ApiCorrections)
        {
            // IgnoreCase plus Singleline let '.*' in a key span the whole joined diagnostic text.
            // Several keys can match at once, and the generic 'does not contain a definition for'
            // entry is added alongside every specific missing-member hint.
            if (Regex.IsMatch(diagnostics, kvp.Key, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                hints.Add(kvp.Value);
        }
        if (hints.Count == 0) return "";

        hints = hints.Distinct().ToList();
        var version = Config.RevitVersion ?? "2025";
        return $"\n\n[HINTS for Revit {version} API]:\n{string.Join("\n", hints.Select(h => $"  • {h}"))}\n\nIf none of these help, try a simpler approach: call a read tool (get_elements_by_category, get_element_parameters) first, then use the simplest possible C# API.";
    }

    public static JsonObject Run(Document doc, JsonObject args)
    {
        string code = JsonUtil.Str(args, "code", "") ?? "";
        if (string.IsNullOrWhiteSpace(code)) return JsonUtil.Err("No code provided.");
        string description = JsonUtil.Str(args, "description", "run csharp") ?? "run csharp";
        // use_transaction defaults to true; when it is false the script runs with no transaction
        // opened and the reply reports committed as false.
        bool useTransaction = JsonUtil.Bool(args, "use_transaction", true);

        var globals = new Globals { Doc = doc, UiDoc = CurrentUiDoc, App = doc.Application };

        Transaction? tx = null;
        if (useTransaction)
        {
            string name = "SELTERO: " + description;
            // The 9-character prefix plus the description is capped at 200 characters, so a
            // 250-character description keeps only its first 191 characters.
            if (name.Length > 200) name = name.Substring(0, 200);
            tx = new Transaction(doc, name);
            tx.Start();
        }

        // Console.SetOut affects the whole process, so the original writer is kept and the finally
        // block restores it on every outcome.
        var realOut = Console.Out;
        TextWriter captured = ConsoleOverride ?? new StringWriter();
        Console.SetOut(captured);

        string? error = null, trace = null;
        const int maxSeconds = 600;
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(maxSeconds)))
        {
            try
            {
                // The script's own code never observes the token, so its run is aborted when it fires.
#pragma warning disable SYSLIB0046
                System.Runtime.ControlledExecution.Run(() =>
                    CSharpScript.RunAsync(code, BuildOptions(), globals, null, cts.Token).GetAwaiter().GetResult(), cts.Token);
#pragma warning restore SYSLIB0046
                // Commit and refresh run only after the script returns; if Commit throws, the
                // general catch below rolls the still-open transaction back.
                if (tx != null) { tx.Commit(); RefreshView(doc); }
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation surfaces, such as the 600-second token firing; any
                // changes made so far are rolled back.
                error = $"script timed out after {maxSeconds}s (possible infinite loop)";
                if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            }
            catch (CompilationErrorException ce)
            {
                string diag = string.Join("; ", ce.Diagnostics.Select(d => d.ToString()));
                error = "compile error: " + diag + BuildCompileErrorHint(diag);
                if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            }
            catch (Exception ex)
            {
                error = ex.InnerException?.Message ?? ex.Message;
                trace = (ex.InnerException ?? ex).ToString();
                if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            }
            finally
            {
                Console.SetOut(realOut);
            }
        }

        string outText = captured.ToString() ?? "";
        // A 25,000-character capture becomes its first 20,000 characters followed by a truncation
        // marker.
        if (outText.Length > 20000) outText = outText.Substring(0, 20000) + "\n[...truncated...]";

        if (error != null)
        {
            // A failure reply carries error, a traceback only for runtime exceptions, and stdout
            // only when something was printed; no pattern is recorded.
            var errObj = new JsonObject { ["error"] = "script raised: " + error };
            if (trace != null) errObj["traceback"] = trace;
            if (!string.IsNullOrEmpty(outText)) errObj["stdout"] = outText;
            return errObj;
        }

        // Success — record the pattern for future reuse.
        ScriptPatternCache.Record(description, code);

        var ok = new JsonObject { ["ok"] = true, ["result"] = ToJsonable(globals.OUT), ["committed"] = tx != null };
        if (!string.IsNullOrEmpty(outText)) ok["stdout"] = outText;
        return ok;
    }

    private static void RefreshView(Document doc)
    {
        try
        {
            // Exceptions are swallowed so that a failed redraw never turns a committed run into an
            // error reply.
            if (CurrentUiDoc != null) CurrentUiDoc.RefreshActiveView();
            else doc.Regenerate();
        }
        catch { }
    }

    /// <summary>
    /// Primitives map directly. Anything else is serialized with JsonUtil and parsed back; if that
    /// throws or the text exceeds 20,000 characters, the value's ToString text is returned instead,
    /// with '&lt;unprintable&gt;' used when even ToString throws.
    /// </summary>
    private static JsonNode? ToJsonable(object? value)
    {
        if (value == null) return null;
        switch (value)
        {
            case string s: return JsonValue.Create(s);
            case bool b: return JsonValue.Create(b);
            case int i: return JsonValue.Create(i);
            case long l: return JsonValue.Create(l);
            case double d: return JsonValue.Create(d);
            case float f: return JsonValue.Create(f);
        }
        try
        {
            // Round-trip through a JSON string so anonymous objects/ids become plain JSON.
            string s = JsonUtil.SerializeObject(value);
            if (s.Length <= 20000) return JsonNode.Parse(s);
        }
        catch { }
        try { return JsonValue.Create(value.ToString()); } catch { return JsonValue.Create("<unprintable>"); }
    }
}
