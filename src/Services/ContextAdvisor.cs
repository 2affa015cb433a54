/*
 * Keeps a chat history, held as a JSON array of role/content messages, in check. It counts user
 * turns, asks a language model whether a new question fits earlier topics, and condenses the
 * history into a short handoff summary. JudgeRelevance and BuildCompact both read user text
 * through UserText, shorten it with Clip, and call the client's SimpleText under a 20-second
 * cancellation token, so an exception from that call gives Unknown or a local fallback instead of
 * reaching the caller. NumSuffix and StripNumSuffix handle titles that end in a bracketed number,
 * such as "Chat (3)".
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SELTERO.Addin.Services
{
    public static class ContextAdvisor
    {
        public enum Verdict { Related, Unrelated, Unknown }

        public const int SuggestFromQuestions = 10;
        public const int ForceSuggestFromQuestions = 20;
        public const int MinHistoryTokens = 6000;
        public const int SuppressQuestions = 3;
        public const int JudgeMaxTokens = 96;
        public const int CompactMaxTokens = 700;
        public const string SummaryMarker = "[Earlier conversation summary]";

        /// <summary>
        /// Counts user messages that carry text. Plain string content counts once, and array
        /// content counts once if at least one block has type "text", so a user turn made only of
        /// other block types is not counted.
        /// </summary>
        public static int CountQuestions(JsonArray messages)
        {
            int n = 0;
            foreach (JsonNode? node in messages)
            {
                if (node is not JsonObject m) continue;
                if (S(m, "role") != "user") continue;
                JsonNode? content = m["content"];
                if (content is JsonValue) { n++; continue; }
                if (content is JsonArray arr)
                    foreach (JsonNode? b in arr)
                    {
                        // The break makes a message with several text blocks count as a single
                        // question.
                        if (b is JsonObject bo && S(bo, "type") == "text") { n++; break; }
                    }
            }
            return n;
        }

        /// <summary>
        /// Takes up to the first 12 non-blank user messages, each flattened to one line and cut to
        /// 100 characters plus "...". It puts them in a prompt with the new question, clipped to
        /// 200 characters. It returns Unknown with an empty reason if there is no prior user text,
        /// the call throws, or the reply is blank.
        /// </summary>
        public static (Verdict v, string reason) JudgeRelevance(DeepSeekClient client, JsonArray messages, string newQuestion)
        {
            var prior = new List<string>();
            foreach (JsonNode? node in messages)
            {
                if (node is not JsonObject m) continue;
                if (S(m, "role") != "user") continue;
                string t = UserText(m);
                if (string.IsNullOrWhiteSpace(t)) continue;
                t = t.Replace('\n', ' ').Trim();
                if (t.Length > 100) t = t.Substring(0, 100) + "...";
                prior.Add("- " + t);
                if (prior.Count >= 12) break;
            }
            if (prior.Count == 0) return (Verdict.Unknown, "");

            string prompt =
                "Compare the new question with the previous conversation topics below.\n" +
                "Reply with exactly one line: RELATED or UNRELATED, then ' | ' and a one-sentence reason.\n\n" +
                "Previous questions:\n" + string.Join("\n", prior) + "\n\n" +
                "New question: " + Clip(newQuestion, 200);

            string raw;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                raw = client.SimpleText(prompt, JudgeMaxTokens, cts.Token, Config.DefaultReadModel);
            }
            catch { return (Verdict.Unknown, ""); }

            if (string.IsNullOrWhiteSpace(raw)) return (Verdict.Unknown, "");

            // Only the first line of the reply is read. For example, "UNRELATED | switched to
            // billing" gives Unrelated with the reason "switched to billing", and a line with no
            // bar gives an empty reason.
            string line = raw.Trim().Split('\n')[0].Trim();
            string reason = "";
            int bar = line.IndexOf('|');
            if (bar >= 0)
            {
                reason = line.Substring(bar + 1).Trim();
                line = line.Substring(0, bar).Trim();
            }
            if (line.StartsWith("UNRELATED", StringComparison.OrdinalIgnoreCase)) return (Verdict.Unrelated, reason);
            if (line.StartsWith("RELATED", StringComparison.OrdinalIgnoreCase)) return (Verdict.Related, reason);
            // A reply that starts with neither word still passes back any reason that was parsed.
            return (Verdict.Unknown, reason);
        }

        /// <summary>
        /// Turns each message into lines for the summary prompt. Every role other than "user" is
        /// labelled Assistant, text is clipped to 300 characters, and tool_use blocks become a line
        /// naming the tool. It returns null only when no lines were gathered.
        /// </summary>
        public static string? BuildCompact(DeepSeekClient client, JsonArray messages, string appLabel)
        {
            var lines = new List<string>(); int total = 0;
            foreach (JsonNode? node in messages)
            {
                if (node is not JsonObject m) continue;
                string role = S(m, "role") == "user" ? "User" : "Assistant";
                JsonNode? content = m["content"];
                if (content is JsonValue jv) { string t = jv.GetValue<string>() ?? ""; lines.Add(role + ": " + Clip(t, 300)); total += t.Length; }
                else if (content is JsonArray arr)
                    foreach (JsonNode? block in arr)
                    {
                        if (block is not JsonObject b) continue;
                        string? type = S(b, "type");
                        if (type == "text") { string t = S(b, "text") ?? ""; lines.Add(role + ": " + Clip(t, 300)); total += t.Length; }
                        else if (type == "tool_use") { lines.Add("Assistant called tool: " + S(b, "name")); }
                    }
                // The total adds up unclipped text lengths and is checked after each whole
                // message. Once it passes 8000, "..." marks the cut and later messages are
                // dropped.
                if (total > 8000) { lines.Add("..."); break; }
            }
            if (lines.Count == 0) return null;

            string prompt =
                $"Summarize this {appLabel} assistant conversation for handoff to a new conversation.\n" +
                "Keep it under 300 words. Preserve: current model/document state, unfinished tasks, key script function names or signatures, and the last error message if any.\n\n" +
                string.Join("\n", lines);
            string? summary;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                summary = client.SimpleText(prompt, CompactMaxTokens, cts.Token, Config.DefaultReadModel);
            }
            catch { summary = null; }
            if (!string.IsNullOrWhiteSpace(summary)) return summary.Trim();

            // Used when the model gives nothing. It lists the first five non-blank user texts,
            // each clipped to 80 characters, for example "The chat covered: a; b.".
            var first = new List<string>();
            foreach (JsonNode? node in messages)
            {
                if (node is not JsonObject m) continue;
                if (S(m, "role") != "user") continue;
                string t = UserText(m);
                if (string.IsNullOrWhiteSpace(t)) continue;
                first.Add(Clip(t, 80));
                if (first.Count >= 5) break;
            }
            return "The chat covered: " + string.Join("; ", first) + ".";
        }

        public static int? NumSuffix(string? title)
        {
            if (string.IsNullOrWhiteSpace(title)) return null;
            // "Report (12) " gives 12 and "Report" gives null. Digits too large for an int also
            // give null because TryParse fails.
            var m = Regex.Match(title!, @"\s*\((\d+)\)\s*$");
            if (!m.Success) return null;
            return int.TryParse(m.Groups[1].Value, out int n) ? n : null;
        }

        public static string StripNumSuffix(string? title)
        {
            // Null or blank titles come back unchanged. "Report (12)" becomes "Report".
            if (string.IsNullOrWhiteSpace(title)) return title!;
            return Regex.Replace(title!, @"\s*\(\d+\)\s*$", "").Trim();
        }

        /// <summary>
        /// Returns string content as it is, otherwise the text of the first "text" block, otherwise
        /// an empty string.
        /// </summary>
        internal static string UserText(JsonObject msg)
        {
            JsonNode? content = msg["content"];
            if (content is JsonValue jv) return jv.GetValue<string>() ?? "";
            if (content is JsonArray arr)
                foreach (JsonNode? b in arr)
                    if (b is JsonObject bo && S(bo, "type") == "text") return S(bo, "text") ?? "";
            return "";
        }
        /// <summary>
        /// Returns a value only when the property is a JSON string. A number or boolean makes
        /// GetValue throw, and the catch turns that into null.
        /// </summary>
        private static string? S(JsonObject o, string key)
        {
            if (o != null && o.TryGetPropertyValue(key, out JsonNode? n) && n is JsonValue jv)
            {
                try { return jv.GetValue<string>(); } catch { return null; }
            }
            return null;
        }
        /// <summary>
        /// Returns an empty string for null or empty input. A clipped result is n characters plus
        /// "...", so it can be three characters longer than n.
        /// </summary>
        internal static string Clip(string? s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s!.Length <= n ? s : s.Substring(0, n) + "...";
        }
    }
}
