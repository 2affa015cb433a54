/*
 * Keeps a newest-first list of at most 50 successful scripts and builds a prompt hint from the
 * three newest. Each entry holds only the description, the first meaningful code line and a list
 * of API-area labels. The list is read from a JSON file on first use and then kept in memory.
 * Record edits the list and rewrites the whole file.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SELTERO.Addin.Services;

// Remembers scripts that actually compiled + ran, so prompts can show "proven patterns"
// the model already wrote successfully. Persisted in AppData so it survives restarts.
public static class ScriptPatternCache
{
    private const int MaxEntries = 50;
    private const int PromptEntries = 3;

    private static string FilePath => Path.Combine(Config.AppDataDir, "script_patterns.json");

    // Human label → regex marker for Revit API categories, used to auto-label entries.
    private static readonly (string Label, string Pattern)[] ApiMarkers = new[]
    {
        ("FilteredElementCollector", "FilteredElementCollector"),
        ("doc.Create", @"doc\.Create\."),
        ("get_Parameter", @"get_Parameter|LookupParameter"),
        ("Location", @"\.Location\b"),
        ("get_Geometry", @"get_Geometry|GeometryInstance"),
        ("SetParameter", @"\.Set\(|SetParameter|set_Parameter"),
        ("Transaction", @"new Transaction|using\(Transaction"),
        ("BuiltInCategory", @"BuiltInCategory\."),
        ("FamilyInstance", @"FamilyInstance|PlaceFamily|NewFamilyInstance"),
        ("Dimension", @"NewDimension|Dimension"),
        ("TextNote", @"TextNote|NewTextNote"),
        ("Level", @"\.Level\b|GetLevel|LevelId"),
        ("ElementId", @"new ElementId"),
        ("Delete", @"\.Delete\(|doc\.Delete"),
        ("Collector", @"WhereElementIs|OfClass|OfCategory"),
        ("LINQ", @"\.Where\(|\.Select\(|\.ToList\(|\.FirstOrDefault"),
        ("Curve", @"\.Curve|Line\.|Arc\."),
        ("Reference", @"Reference|PickObject|Selection"),
        ("View", @"ActiveView|ActiveUIDocument"),
    };

    // ── API extraction ─────────────────────────────────────────────────────────────────────────────
    private static string ExtractApis(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        var found = new List<string>();
        // Every marker is tested without case and all matches are kept in marker order. For
        // example, 'new FilteredElementCollector(doc).OfClass(typeof(Wall)).ToList()' yields
        // 'FilteredElementCollector, Collector, LINQ', and code matching no marker is labelled
        // general.
        foreach (var (label, pattern) in ApiMarkers)
        {
            if (Regex.IsMatch(code, pattern, RegexOptions.IgnoreCase))
                found.Add(label);
        }
        if (found.Count == 0) return "general";
        return string.Join(", ", found);
    }

    // ── Disk I/O ───────────────────────────────────────────────────────────────────────────────────
    private static List<JsonObject>? _entries;

    private static List<JsonObject> Load()
    {
        // Once loaded, the cached list is returned and the file is not read again in this process.
        if (_entries != null) return _entries;
        try
        {
            if (File.Exists(FilePath))
            {
                // A top level that is not a JSON array, or any read or parse failure, gives an
                // empty list; array items that are not objects are dropped.
                if (JsonNode.Parse(File.ReadAllText(FilePath)) is JsonArray arr)
                    _entries = arr.OfType<JsonObject>().ToList();
                else
                    _entries ??= new List<JsonObject>();
            }
            else
                _entries = new List<JsonObject>();
        }
        catch { _entries = new List<JsonObject>(); }
        return _entries;
    }

    private static void Save()
    {
        try
        {
            // Failures are swallowed, so a disk error never affects the successful run that called
            // Record, and the in-memory list stays updated.
            Directory.CreateDirectory(Config.AppDataDir);
            var arr = new JsonArray();
            // Only Record calls Save, after it has assigned _entries.
            foreach (var e in _entries!) arr.Add(e);
            File.WriteAllText(FilePath, JsonUtil.ToIndentedString(arr));
        }
        catch { }
    }

    // ── Public API ─────────────────────────────────────────────────────────────────────────────────

    // Call after a successful compile+run. Records description, signature, APIs.
    public static void Record(string description, string code)
    {
        // Returns early only when both inputs are blank; a null description becomes 'csharp', and
        // descriptions are capped at 120 characters.
        if (string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(code)) return;

        string desc = (description ?? "csharp").Trim();
        if (desc.Length > 120) desc = desc.Substring(0, 120);

        string signature = ExtractSignature(code);
        string apis = ExtractApis(code);

        var entries = Load();

        // Dedupe by exact description — remove the old entry if present.
        var existing = entries.FirstOrDefault(e =>
            (e["desc"]?.GetValue<string>() ?? "") == desc);
        // Rerunning a script with the same description moves its entry to the front instead of
        // adding a second one.
        if (existing != null) entries.Remove(existing);

        // Inserting at index 0 keeps the list newest-first, so the trim below drops the oldest
        // entries and GetPromptHint's Take(3) picks the newest.
        entries.Insert(0, new JsonObject
        {
            ["desc"] = desc,
            ["sig"] = signature,
            ["apis"] = apis,
            ["at"] = DateTime.Now.ToString("s"),
        });

        while (entries.Count > MaxEntries) entries.RemoveAt(entries.Count - 1);
        _entries = entries;
        Save();
    }

    // Returns a prompt-hint string ("" if nothing cached), e.g.:
    //   "\n\n[PROVEN REVIT API PATTERNS — reuse these when writing run_revit_csharp code]:\n
    //    • \"<desc>\" → APIs: <apis>\n
    //    • ..."
    public static string GetPromptHint()
    {
        var entries = Load();
        if (entries.Count == 0) return "";

        var recent = entries.Take(PromptEntries).ToList();
        var lines = new List<string>();
        lines.Add("\n\n[PROVEN REVIT API PATTERNS — reuse these when writing run_revit_csharp code]:");
        foreach (var e in recent)
        {
            string desc = e["desc"]?.GetValue<string>() ?? "";
            string apis = e["apis"]?.GetValue<string>() ?? "";
            lines.Add($"  • \"{desc}\" → APIs: {apis}");
        }
        return string.Join("\n", lines);
    }

    private static string ExtractSignature(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        foreach (string raw in code.Split('\n'))
        {
            string s = raw.Trim();
            if (string.IsNullOrEmpty(s) || s.StartsWith("//") || s.StartsWith("/*")) continue;
            if (s.Length > 100) s = s.Substring(0, 97) + "...";
            return s;
        }
        return "";
    }
}
