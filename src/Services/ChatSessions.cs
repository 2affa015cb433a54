/*
 * Stores named conversations in a single chat_sessions.json file in the app data folder. Load
 * rebuilds a list of ChatSession objects from that file, and Save rewrites the whole file from
 * such a list. On the way out, each message copy loses its reasoning_content field. Both methods
 * swallow errors, so callers never see an exception and are not told when a write fails.
 * ChatSession also gives a rough token estimate for display.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services
{
    /// <summary>
    /// After Load, Messages is never null; a missing messages field becomes an empty array.
    /// </summary>
    public class ChatSession
    {
        public string Id;
        public string Title;
        public string Saved;           // timestamp when saved
        public string Model;           // model active when saved
        public JsonArray Messages = new JsonArray();

        /// <summary>Estimate tokens (text length / 3.5), counting text content only.</summary>
        public int TokenCount => EstimateTokens(Messages);

        /// <summary>
        /// Counts only characters of string content or of "text" blocks inside array content, so
        /// images and other block types add nothing. 700 counted characters give 200 tokens.
        /// </summary>
        public static int EstimateTokens(JsonArray messages)
        {
            if (messages == null || messages.Count == 0) return 0;
            int chars = 0;
            foreach (var n in messages)
            {
                // Entries that are not objects are skipped rather than failing the count.
                if (n is not JsonObject obj) continue;
                var content = obj["content"];
                if (content is JsonValue jv) chars += (jv.GetValue<string>() ?? "").Length;
                else if (content is JsonArray blocks)
                    foreach (var b in blocks)
                        if (b is JsonObject bo && bo["type"]?.GetValue<string>() == "text")
                            chars += (bo["text"]?.GetValue<string>() ?? "").Length;
            }
            // The cast truncates: 10 characters give 2.857, which becomes 2.
            return (int)(chars / 3.5); // rough: 1 token ≈ 3.5 chars
        }

        /// <summary>
        /// Below 1000 the count is shown as a plain integer; from 1000 up it is shown with one
        /// decimal and a "k", so 1540 becomes "1.5k".
        /// </summary>
        public string TokenDisplay
        {
            get
            {
                var t = TokenCount;
                if (t < 1000) return t.ToString();
                return $"{t / 1000.0:F1}k";
            }
        }
    }

    public static class ChatSessions
    {
        public static string SessionsPath => Path.Combine(Config.AppDataDir, "chat_sessions.json");

        public static List<ChatSession> Load()
        {
            var list = new List<ChatSession>();
            // A missing file yields an empty list, never null.
            if (!File.Exists(SessionsPath)) return list;
            try
            {
                var doc = JsonNode.Parse(File.ReadAllText(SessionsPath));
                // Accepts both an object wrapping a "sessions" array and a bare top-level array;
                // anything else gives an empty list.
                var arr = (doc as JsonObject)?["sessions"] as JsonArray ?? (doc as JsonArray);
                if (arr == null) return list;
                foreach (var n in arr)
                {
                    if (n is not JsonObject o) continue;
                    // Missing fields become null. Messages are deep-cloned because a JSON node can
                    // belong to only one parent, and this also keeps them apart from the parsed
                    // document.
                    list.Add(new ChatSession
                    {
                        Id = o["id"]?.GetValue<string>(),
                        Title = o["title"]?.GetValue<string>(),
                        Saved = o["saved"]?.GetValue<string>(),
                        Model = o["model"]?.GetValue<string>(),
                        Messages = (o["messages"] as JsonArray)?.DeepClone() as JsonArray ?? new JsonArray(),
                    });
                }
            }
            catch { }
            // If parsing throws partway through, the sessions already added are still returned.
            return list;
        }

        /// <summary>
        /// Overwrites the entire file with the given list, so any session left out of the list is
        /// dropped from disk.
        /// </summary>
        public static void Save(List<ChatSession> sessions)
        {
            try
            {
                Directory.CreateDirectory(Config.AppDataDir);
                var arr = new JsonArray();
                foreach (var s in sessions)
                    arr.Add(new JsonObject
                    {
                        ["id"] = s.Id,
                        ["title"] = s.Title,
                        ["saved"] = s.Saved,
                        ["model"] = s.Model,
                        ["messages"] = StripReasoning(s.Messages ?? new JsonArray()),
                    });
                // Always writes the wrapped form, which Load reads first.
                var doc = new JsonObject { ["sessions"] = arr };
                File.WriteAllText(SessionsPath, doc.ToJsonString());
            }
            catch { }
        }

        /// <summary>
        /// Remove reasoning_content from session messages to prevent token bloat
        /// when loading old sessions that carry thinking token baggage.
        /// </summary>
        static JsonArray StripReasoning(JsonArray messages)
        {
            if (messages == null) return new JsonArray();
            // Works on a clone, so the in-memory sessions keep reasoning_content and only the
            // saved copy loses it.
            var clean = messages.DeepClone() as JsonArray ?? new JsonArray();
            foreach (var n in clean)
                if (n is JsonObject obj)
                    obj.Remove("reasoning_content");
            return clean;
        }
    }
}
