using System;
using System.IO;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services
{
    /// <summary>
    /// Single-slot autosave of the current conversation, separate from the named sessions file.
    /// </summary>
    public static class ChatHistory
    {
        /// <summary>Persist the neutral conversation (model + saved timestamp + messages).</summary>
        public static void Save(string model, JsonArray messages)
        {
            // Any failure, including a full disk, is swallowed, so a save can be lost without
            // notice.
            try
            {
                Directory.CreateDirectory(Config.AppDataDir);
                var doc = new JsonObject
                {
                    ["model"] = model,
                    ["saved"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["messages"] = messages.DeepClone()
                };
                File.WriteAllText(Config.HistoryPath, doc.ToJsonString());
            }
            catch { }
        }

        /// <summary>
        /// Read the saved conversation. Returns all nulls if the file is absent,
        /// and an error message if it cannot be parsed.
        /// </summary>
        public static (JsonArray messages, string savedAt, string error) Load()
        {
            // A missing file gives (null, null, null), which callers must tell apart from a parse
            // error.
            if (!File.Exists(Config.HistoryPath)) return (null, null, null);
            try
            {
                var text = File.ReadAllText(Config.HistoryPath);
                var doc = JsonNode.Parse(text) as JsonObject;
                var msgs = doc?["messages"] as JsonArray;
                var saved = doc?["saved"]?.GetValue<string>();
                // A parsed file without a messages array still loads as an empty conversation, not
                // an error.
                return (msgs ?? new JsonArray(), saved, null);
            }
            catch (Exception e)
            {
                return (null, null, e.Message);
            }
        }
    }
}
