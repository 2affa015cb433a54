using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services
{
    /// <summary>One skill: a profession/skill profile the assistant can specialize in.</summary>
    public sealed class Skill
    {
        /// <summary>Stable key persisted in user prefs (e.g. "architecture").</summary>
        public string Key { get; set; }

        /// <summary>Human-facing label shown in the skill picker.</summary>
        public string Label { get; set; }

        /// <summary>
        /// Revit categories this skill prioritizes.
        /// Used to scope the prompt addendum to what is actually modeled.
        /// </summary>
        public string[] Categories { get; set; }

        /// <summary>Parameter names this skill checks/fills most.</summary>
        public string[] KeyParams { get; set; }

        /// <summary>Workflow guidance injected into the system prompt while the skill is active.</summary>
        public string Guidance { get; set; }
    }

    /// <summary>
    /// The skill catalog + per-user memory file locations + skill-note normalization.
    /// </summary>
    public static class SkillCatalog
    {
        /// <summary>Per user: %APPDATA%\SELTERO\skill_memory.json (preferences the assistant noticed).</summary>
        public static string SkillMemoryPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTERO", "skill_memory.json");
            }
        }

        /// <summary>Per user: %APPDATA%\SELTERO\custom_skills.json (skills the user created in the UI).</summary>
        public static string CustomSkillsPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTERO", "custom_skills.json");
            }
        }

        // ---------------------------------------------------------------
        // Catalog
        // ---------------------------------------------------------------

        /// <summary>Built-in skills, in display order.</summary>
        public static readonly IReadOnlyList<Skill> BuiltIn = new[]
        {
            new Skill
            {
                Key = "architecture",
                Label = "Architecture",
                Categories = new[]
                {
                    "Walls", "Doors", "Windows", "Floors", "Ceilings", "Roofs",
                    "Rooms", "Curtain Walls", "Curtain Panels", "Stairs", "Railings",
                    "Areas", "Furniture", "Casework", "Generic Models"
                },
                KeyParams = new[] { "Fire Rating", "Function", "Room Bounding", "Area", "Comments", "Mark", "Type Name" },
                Guidance = "space planning, room/area takeoffs, egress, wall/door/window schedules, finishes and occupancy"
            },
            new Skill
            {
                Key = "structural",
                Label = "Structural",
                Categories = new[]
                {
                    "Structural Columns", "Structural Framing", "Structural Foundations",
                    "Floors", "Structural Rebar", "Structural Connections",
                    "Structural Trusses", "Structural Stiffeners"
                },
                KeyParams = new[] { "Structural Material", "Type Name", "Base Level", "Top Level", "Length", "Cut Length", "Mark", "Comments" },
                Guidance = "framing layout, member sizing, load paths, foundations, and structural material/quantity takeoffs"
            },
            new Skill
            {
                Key = "mechanical",
                Label = "Mechanical",
                Categories = new[]
                {
                    "Ducts", "Duct Fittings", "Duct Accessories", "Flex Ducts",
                    "Mechanical Equipment", "Air Terminals", "Spaces", "HVAC Zones", "Duct Systems"
                },
                KeyParams = new[] { "System Type", "System Name", "Flow", "Size", "Width", "Height", "Diameter", "Mark", "Comments" },
                Guidance = "HVAC duct distribution, equipment schedules, airflow, spaces/zones and mechanical system checks"
            },
            new Skill
            {
                Key = "electrical",
                Label = "Electrical",
                Categories = new[]
                {
                    "Electrical Equipment", "Electrical Fixtures", "Lighting Fixtures",
                    "Lighting Devices", "Conduits", "Conduit Fittings", "Cable Trays",
                    "Cable Tray Fittings", "Wires", "Data Devices", "Fire Alarm Devices"
                },
                KeyParams = new[] { "Apparent Load", "Voltage", "Number of Poles", "Panel", "Circuit Number", "System Type", "Mark", "Comments" },
                Guidance = "power and lighting layouts, panels, circuiting, load calculations and electrical device coordination"
            },
            new Skill
            {
                Key = "plumbing",
                Label = "Plumbing",
                Categories = new[]
                {
                    "Pipes", "Pipe Fittings", "Pipe Accessories", "Plumbing Fixtures",
                    "Sprinklers", "Pipe Insulations", "Piping Systems"
                },
                KeyParams = new[] { "System Type", "System Name", "Size", "Diameter", "Slope", "Flow", "Mark", "Comments" },
                Guidance = "piping systems (sanitary/supply), plumbing fixtures, fire protection and pipe sizing/slope"
            },
            new Skill
            {
                Key = "general",
                Label = "General",
                Categories = new string[0],
                KeyParams = new string[0],
                Guidance = "cross-discipline coordination, clash awareness, naming/consistency and whole-model questions"
            }
        };

        // User-created custom skills (persisted to custom_skills.json). Same shape as built-ins.
        private static readonly List<Skill> _custom = new List<Skill>();
        private static bool _customLoaded;
        /// <summary>
        /// Starts with built-ins only, so Get, LabelFor and ValidKeys work before LoadCustom has
        /// run; custom keys become visible only after a rebuild.
        /// </summary>
        private static Dictionary<string, Skill> _byKey =
            BuiltIn.ToDictionary(s => s.Key, s => s);

        // The lookup is rebuilt whenever the custom set changes.
        private static void RebuildIndex()
        {
            // A fresh map is built and swapped in whole, so readers never see a half-filled index.
            // Custom entries are added after built-ins, so on a key clash the custom one would win
            // here; LoadCustom and AddCustom keep keys distinct so that clash does not occur.
            var map = new Dictionary<string, Skill>();
            foreach (var s in BuiltIn)
            {
                map[s.Key] = s;
            }
            foreach (var s in _custom)
            {
                map[s.Key] = s;
            }
            _byKey = map;
        }

        /// <summary>Built-in first, then custom, in display order.</summary>
        public static IReadOnlyList<Skill> All => BuiltIn.Concat(_custom).ToList();

        /// <summary>All keys in display order (built-ins, then custom).</summary>
        public static IEnumerable<string> Keys()
        {
            // Enumerates a snapshot list from All, so changing the custom set while iterating does
            // not throw.
            return All.Select(s => s.Key);
        }

        /// <summary>(key, label) pairs for UI pickers, built-ins first.</summary>
        public static IEnumerable<(string Key, string Label)> Labels()
        {
            return All.Select(s => (s.Key, s.Label));
        }

        /// <summary>Looks up a skill by key; null when the key is unknown.</summary>
        public static Skill Get(string key)
        {
            // A null key returns null instead of throwing from TryGetValue.
            return key != null && _byKey.TryGetValue(key, out var s) ? s : null;
        }

        /// <summary>
        /// Unlike Get, never returns null for a known key and falls back to the key itself for an
        /// unknown one, e.g. "foo" -&gt; "foo"; a null key comes back as null.
        /// </summary>
        public static string LabelFor(string key)
        {
            return _byKey.TryGetValue(key ?? "", out var s) ? s.Label : key;
        }

        /// <summary>True for skills added in the UI (built-ins are read-only).</summary>
        public static bool IsCustom(string key)
        {
            // Built-in keys are never in _custom, so this is false for them even when the key
            // exists.
            return _custom.Any(s => s.Key == key);
        }

        /// <summary>
        /// Loads persisted custom skills once. Built-in keys win on collision; malformed
        /// entries are ignored so a handmade file cannot break the catalog.
        /// </summary>
        public static void LoadCustom()
        {
            // The flag is set before reading and cleared again when reading fails, so a later call
            // reads the file again before a save could rewrite it from a partial list.
            if (_customLoaded)
            {
                return;
            }
            _customLoaded = true;
            try
            {
                if (!File.Exists(CustomSkillsPath))
                {
                    // Every exit path rebuilds the index so it reflects whatever _custom holds.
                    RebuildIndex();
                    return;
                }
                // Any JSON that is not a top-level array is treated as no custom skills.
                var arr = JsonNode.Parse(File.ReadAllText(CustomSkillsPath)) as JsonArray;
                if (arr == null)
                {
                    RebuildIndex();
                    return;
                }
                var taken = new HashSet<string>(BuiltIn.Select(s => s.Key));
                foreach (var entry in arr.OfType<JsonObject>())
                {
                    // A number or bool is read as its JSON text, so one odd entry does not stop
                    // reading the rest of the file.
                    string key = JsonUtil.Str(entry, "key", null);
                    string label = JsonUtil.Str(entry, "label", null);
                    string guidance = JsonUtil.Str(entry, "guidance", null) ?? "";
                    if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(label))
                    {
                        continue;
                    }
                    // First occurrence wins; later entries with a built-in key or an
                    // already-loaded key are skipped.
                    if (taken.Contains(key) || _custom.Any(s => s.Key == key))
                    {
                        continue;
                    }
                    _custom.Add(new Skill
                    {
                        Key = key,
                        Label = label,
                        Categories = new string[0],
                        KeyParams = new string[0],
                        Guidance = guidance
                    });
                }
            }
            catch
            {
                // Corrupt or locked catalog file is non-fatal; built-ins still load.
                _customLoaded = false;
            }
            // Also runs after the catch, so skills read before a parse failure still become
            // visible.
            RebuildIndex();
        }

        /// <summary>
        /// Rewrites the whole file from memory; Categories and KeyParams are not persisted,
        /// matching LoadCustom which restores them as empty.
        /// </summary>
        private static void SaveCustom()
        {
            var arr = new JsonArray();
            foreach (var s in _custom)
            {
                arr.Add(new JsonObject { ["key"] = s.Key, ["label"] = s.Label, ["guidance"] = s.Guidance ?? "" });
            }
            string dir = Path.GetDirectoryName(CustomSkillsPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(CustomSkillsPath, JsonUtil.ToIndentedString(arr));
        }

        /// <summary>
        /// Adds a user-created skill (persisted to custom_skills.json). Returns the new key
        /// (slug of label, de-duplicated), or null if the label is blank or duplicates an
        /// existing skill. Custom skills carry no category/param metadata; the guidance text
        /// and learned notes still apply.
        /// </summary>
        public static string AddCustom(string label, string guidance = "")
        {
            // Ensures the file is loaded first, otherwise saving would overwrite previously
            // persisted custom skills.
            LoadCustom();
            label = (label ?? "").Trim();
            if (label.Length == 0)
            {
                return null;
            }
            // Label uniqueness is case-insensitive across built-ins and customs, e.g.
            // "architecture" is rejected.
            if (All.Any(s => string.Equals(s.Label, label, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            // A label with no ASCII letters or digits, e.g. "ÉÉ", slugs to empty and falls back to
            // "skill".
            string key = Slug(label);
            if (string.IsNullOrEmpty(key))
            {
                key = "skill";
            }
            string unique = key;
            int n = 2;
            // Suffixes count from 2 until free: "Fire Safety" -> "fire_safety", then
            // "fire_safety_2", "fire_safety_3".
            while (_byKey.ContainsKey(unique))
            {
                unique = key + "_" + n++;
            }
            _custom.Add(new Skill
            {
                Key = unique,
                Label = label,
                Categories = new string[0],
                KeyParams = new string[0],
                Guidance = (guidance ?? "").Trim()
            });
            // Index is rebuilt before saving so the new key is usable even if the write throws.
            RebuildIndex();
            SaveCustom();
            return unique;
        }

        /// <summary>Removes a UI-created skill. Built-ins cannot be removed (returns false).</summary>
        public static bool RemoveCustom(string key)
        {
            // Loading first keeps the save below from dropping skills that exist only on disk.
            LoadCustom();
            int i = _custom.FindIndex(s => s.Key == key);
            if (i < 0)
            {
                return false;
            }
            _custom.RemoveAt(i);
            RebuildIndex();
            SaveCustom();
            return true;
        }

        /// <summary>
        /// Lowercases, keeps a-z and 0-9, collapses each run of other characters to one underscore
        /// and trims edge underscores: "HVAC / Fire 2" -&gt; "hvac_fire_2".
        /// </summary>
        private static string Slug(string label)
        {
            var sb = new StringBuilder();
            bool sep = false;
            foreach (char ch in label.ToLowerInvariant())
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    sb.Append(ch);
                    sep = false;
                }
                else if (!sep)
                {
                    sb.Append('_');
                    sep = true;
                }
            }
            return sb.ToString().Trim('_');
        }

        // ---------------------------------------------------------------
        // Normalization
        // ---------------------------------------------------------------

        /// <summary>Cap on the number of notes kept per skill.</summary>
        public const int MaxNotes = 12;

        /// <summary>Per-note soft cap applied when notes are merged in.</summary>
        public const int MaxNoteChars = 240;

        /// <summary>
        /// Filters a skill selection down to keys the catalog actually knows; dedupes while
        /// preserving order. An empty result means "no active skill" (default behavior).
        /// </summary>
        public static List<string> ValidKeys(IEnumerable<string> candidate)
        {
            // Filtering uses _byKey, so custom keys count only after LoadCustom; keys are
            // case-sensitive.
            var seen = new HashSet<string>();
            var keep = new List<string>();
            foreach (string k in candidate ?? Enumerable.Empty<string>())
            {
                if (k != null && _byKey.ContainsKey(k) && seen.Add(k))
                {
                    keep.Add(k);
                }
            }
            return keep;
        }

        /// <summary>
        /// Builds the prompt addendum from the user's chosen skills, the present categories and
        /// learned per-skill preferences. Empty string when nothing applies; bounded.
        /// </summary>
        public static string Section(IEnumerable<string> activeKeys, IReadOnlyCollection<string> presentCategories, SkillMemory memory)
        {
            var active = ValidKeys(activeKeys);
            if (active.Count == 0)
            {
                return "";
            }
            // A null set means category presence is unknown, so the full category list is shown
            // instead of an intersection.
            var present = presentCategories != null ? new HashSet<string>(presentCategories) : null;
            string labels = string.Join(", ", active.Select(LabelFor));
            var sb = new StringBuilder();
            sb.Append(" The user is working in these Revit discipline(s): ").Append(labels).Append('.');
            sb.Append(" Focus your help accordingly. When a request does not specify scope, prioritize the").Append(" categories and parameters listed below: query them first with get_elements_by_category /").Append(" get_all_elements and read their key parameters before anything else. Do not refuse")
                .Append(" cross-discipline questions -- just lead with the active discipline(s).");
            foreach (string key in active)
            {
                // Safe indexer: every key in active came through ValidKeys against this same
                // index.
                Skill s = _byKey[key];
                string cats;
                // With presence known, only categories actually in the model are listed, keeping
                // catalog order.
                if (present != null && s.Categories.Length > 0)
                {
                    var inModel = s.Categories.Where(present.Contains).ToList();
                    cats = inModel.Count > 0 ? string.Join(", ", inModel) : "(none of this discipline's usual categories are present in this model)";
                }
                else
                {
                    cats = s.Categories.Length > 0 ? string.Join(", ", s.Categories) : "(any category)";
                }
                sb.Append("\n- ").Append(s.Label).Append(": ").Append(s.Guidance).Append('.');
                sb.Append("\n  Priority categories: ").Append(cats).Append('.');
                if (s.KeyParams.Length > 0)
                {
                    sb.Append("\n  Key parameters: ").Append(string.Join(", ", s.KeyParams)).Append('.');
                }
                // Notes are emitted exactly as stored; the bound on their count and length comes
                // from CleanNotes at write time.
                var notes = memory?.NotesFor(key);
                if (notes != null && notes.Count > 0)
                {
                    sb.Append("\n  Learned preferences for ").Append(s.Label).Append(" (apply these unless the user says otherwise):");
                    foreach (string note in notes)
                    {
                        sb.Append("\n    * ").Append(note);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Trims, caps length, dedupes and bounds the note list before persisting.</summary>
        internal static List<string> CleanNotes(IEnumerable<string> notes)
        {
            var keep = new List<string>();
            var seen = new HashSet<string>();
            foreach (string n in notes ?? Enumerable.Empty<string>())
            {
                // Null and whitespace-only notes are dropped.
                string note = (n ?? "").Trim();
                if (note.Length == 0)
                {
                    continue;
                }
                if (note.Length > MaxNoteChars)
                {
                    // A long note keeps its first 240 characters (less trailing spaces) plus
                    // "...", so the stored note can be up to 243 characters.
                    note = note.Substring(0, MaxNoteChars).TrimEnd() + "...";
                }
                // Dedup is case-insensitive on the truncated text; the first spelling seen is
                // kept.
                if (!seen.Add(note.ToLowerInvariant()))
                {
                    continue;
                }
                keep.Add(note);
                // Caps at 12; because earlier items come first, existing notes take precedence
                // over later incoming ones.
                if (keep.Count >= MaxNotes)
                {
                    break;
                }
            }
            return keep;
        }
    }
}
