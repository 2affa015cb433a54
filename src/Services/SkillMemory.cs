/*
 * Holds learned notes for each skill key in memory and loads them from, or saves them to, the JSON
 * file at SkillCatalog.SkillMemoryPath. Merge replaces a skill's list, and AddNotes appends to it.
 * Both drop keys that SkillCatalog.Get does not know, clean lists through SkillCatalog.CleanNotes
 * and stamp the change time. Custom skills must therefore be loaded into the catalog before they
 * can gain notes. Changes stay in memory until Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services
{
    /// <summary>
    /// Per-skill learned preferences the assistant noted over time. Persisted at
    /// %APPDATA%\SELTERO\skill_memory.json; bounded and injected into the active-skill prompt
    /// section.
    /// </summary>
    public sealed class SkillMemory
    {
        /// <summary>
        /// Maps each skill key to its note list. A key loaded from the file without a readable
        /// timestamp has a list here but no entry in the timestamp map.
        /// </summary>
        private readonly Dictionary<string, List<string>> _notes = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, string> _updated = new Dictionary<string, string>();

        public List<string> NotesFor(string key)
        {
            // Returns the stored list itself, so a caller's edits change this memory. An unknown
            // or null key gets a fresh empty list that is not stored.
            return _notes.TryGetValue(key ?? "", out var n) ? n : new List<string>();
        }

        /// <summary>Loads the memory file; a missing or corrupt file yields empty memory.</summary>
        public static SkillMemory Load()
        {
            var m = new SkillMemory();
            try
            {
                string path = SkillCatalog.SkillMemoryPath;
                if (!File.Exists(path))
                {
                    return m;
                }
                if (!(JsonNode.Parse(File.ReadAllText(path)) is JsonObject root))
                {
                    return m;
                }
                // Each top-level property is one skill key. Keys are not checked against the
                // catalog here, and a key whose value is not an object is skipped.
                foreach (var entry in root)
                {
                    if (!(entry.Value is JsonObject o))
                    {
                        continue;
                    }
                    var notes = new List<string>();
                    if (o["notes"] is JsonArray arr)
                    {
                        foreach (var item in arr)
                        {
                            // Only non-empty string items are kept. Numbers, objects and empty
                            // strings are dropped, and notes are not capped or deduplicated on
                            // load.
                            if (item is JsonValue v && v.TryGetValue<string>(out string t) && !string.IsNullOrEmpty(t))
                            {
                                notes.Add(t);
                            }
                        }
                    }
                    m._notes[entry.Key] = notes;
                    if (o["updated"] is JsonValue u && u.TryGetValue<string>(out string ts))
                    {
                        m._updated[entry.Key] = ts;
                    }
                }
            }
            catch
            {
                // Corrupt preference file is non-fatal; empty memory is the default state.
            }
            return m;
        }

        public void Save()
        {
            var root = new JsonObject();
            foreach (var entry in _notes)
            {
                var arr = new JsonArray();
                foreach (string n in entry.Value)
                {
                    arr.Add(n);
                }
                // A key with no recorded time is written with the current time. Keys whose lists
                // are empty are still written.
                root[entry.Key] = new JsonObject
                {
                    ["notes"] = arr,
                    ["updated"] = _updated.TryGetValue(entry.Key, out string ts) ? ts : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
            }
            string path = SkillCatalog.SkillMemoryPath;
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Directory or write errors are not caught here and reach the caller.
            File.WriteAllText(path, JsonUtil.ToIndentedString(root));
        }

        /// <summary>
        /// Replaces the notes for each given key with the supplied (already merged) list.
        /// Unknown keys are ignored; entries are capped and deduped. Returns how many skills were
        /// updated.
        /// </summary>
        public int Merge(IDictionary<string, List<string>> perSkillNotes)
        {
            if (perSkillNotes == null)
            {
                return 0;
            }
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int changed = 0;
            foreach (var entry in perSkillNotes)
            {
                if (SkillCatalog.Get(entry.Key) == null)
                {
                    continue;
                }
                var cleaned = SkillCatalog.CleanNotes(entry.Value);
                // The cleaned list replaces any existing notes. A null or all-blank list clears
                // them, and the key still counts as changed.
                _notes[entry.Key] = cleaned;
                _updated[entry.Key] = stamp;
                changed++;
            }
            return changed;
        }

        /// <summary>
        /// Appends newly noted preferences for each discipline. Empty notes are
        /// ignored; duplicates (case-insensitive) and overflow are dropped. Returns how many
        /// disciplines gained at least one note.
        /// </summary>
        public int AddNotes(IDictionary<string, List<string>> perSkillNotes)
        {
            if (perSkillNotes == null)
            {
                return 0;
            }
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int changed = 0;
            foreach (var entry in perSkillNotes)
            {
                if (SkillCatalog.Get(entry.Key) == null)
                {
                    continue;
                }
                var incoming = SkillCatalog.CleanNotes(entry.Value);
                if (incoming.Count == 0)
                {
                    continue;
                }
                var existing = _notes.TryGetValue(entry.Key, out var cur) ? cur : new List<string>();
                int before = existing.Count;
                // Existing notes go first, so once a skill holds 12 notes, CleanNotes fills the
                // cap from them and every new note is dropped.
                var merged = SkillCatalog.CleanNotes(existing.Concat(incoming));
                _notes[entry.Key] = merged;
                _updated[entry.Key] = stamp;
                // For example, 3 existing plus 2 new distinct notes gives 5, which is counted. 12
                // existing plus 1 new stays at 12 and is not counted, although the stamp still
                // moves.
                if (merged.Count != before || before == 0)
                {
                    changed++;
                }
            }
            return changed;
        }
    }
}
