/*
 * Turns a local file into one JSON content block for a chat message, choosing the handling by file
 * extension. Known image types are read as bytes and base64-encoded. Known text types are read as
 * a string, capped in length, and prefixed with the file name. PDF, Office and all other
 * extensions are refused. Either way the caller gets a pair: a block with a display label, or a
 * null block with a message explaining why.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services
{
    public static class Attachments
    {
        /// <summary>
        /// Case-insensitive, so ".CSV" and ".csv" both match. This set is only consulted after the
        /// image, PDF and Office checks have failed.
        /// </summary>
        static readonly HashSet<string> TextTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".csv", ".txt", ".json", ".md", ".log", ".xml", ".tsv",
            ".yaml", ".yml", ".ini", ".py", ".cs", ".ps1", ".bat",
            ".html", ".htm", ".css", ".js", ".sql"
        };
        /// <summary>
        /// The value is the MIME type that goes into the block's media_type field.
        /// </summary>
        static readonly Dictionary<string, string> ImageTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".webp", "image/webp" },
        };
        /// <summary>
        /// Measured in string characters (string.Length), not bytes. Longer text is cut to this
        /// length and marked as truncated.
        /// </summary>
        const int MaxTextChars = 200000;
        /// <summary>
        /// 10 MiB, i.e. 10,485,760 bytes, checked against the raw file bytes before base64 encoding
        /// enlarges them by about a third.
        /// </summary>
        const int MaxImageBytes = 10 * 1024 * 1024;
        /// <summary>
        /// File-dialog filter made of label|patterns pairs. The "All files" entry lets any file be
        /// picked, and FileToBlock then rejects unsupported ones with a message.
        /// </summary>
        public const string FileFilter =
            "Images|*.jpg;*.jpeg;*.png;*.gif;*.webp|" +
            "Text files|*.csv;*.txt;*.json;*.md;*.log;*.xml;*.tsv;*.yaml;*.yml;*.ini;" +
            "*.py;*.cs;*.ps1;*.bat;*.html;*.css;*.js;*.sql|" +
            "All files|*.*";

        /// <summary>
        /// Convert a local file to a content block:
        /// returns (JsonObject block, displayName). Unsupported → (null, reason).
        /// </summary>
        public static (JsonObject block, string display) FileToBlock(string path)
        {
            string name = Path.GetFileName(path);
            // The extension includes the leading dot, matching the keys in both tables.
            string ext = Path.GetExtension(path);

            if (ImageTypes.TryGetValue(ext, out string mime))
            {
                byte[] bytes;
                // The whole file is read before any size check. Read errors such as a missing or
                // locked file become a reason string rather than an exception.
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception ex) { return (null, $"{name}: read failed ({ex.Message})"); }
                if (bytes.Length == 0)
                    return (null, $"{name}: image is empty.");
                if (bytes.Length > MaxImageBytes)
                    return (null, $"{name}: image too large ({bytes.Length / 1024 / 1024} MB; max {MaxImageBytes / 1024 / 1024} MB). Resize the image and try again.");
                var block = new JsonObject
                {
                    ["type"] = "image",
                    ["source"] = new JsonObject
                    {
                        ["type"] = "base64",
                        ["media_type"] = mime,
                        ["data"] = Convert.ToBase64String(bytes),
                    }
                };
                return (block, name + " (image)");
            }

            // PDF: not supported (no text extraction) — let user know.
            if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                return (null, $"{name}: PDF not supported. Export to CSV/TXT first.");

            // Word/Excel: no reliable text extraction — ask to export
            if (ext.Equals(".docx", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".doc", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                return (null, $"{name}: Office files not supported. Export to CSV/TXT first.");

            if (TextTypes.Contains(ext))
            {
                string text;
                // ReadAllText detects the encoding from a byte-order mark and otherwise assumes
                // UTF-8.
                try { text = File.ReadAllText(path); }
                catch (Exception ex) { return (null, $"{name}: read failed ({ex.Message})"); }
                // Example: a 250,000-character file keeps its first 200,000 characters, gets the
                // marker appended, and is labelled "name (truncated)".
                bool truncated = text.Length > MaxTextChars;
                if (truncated) text = text.Substring(0, MaxTextChars);
                // The name prefix and marker are added after the cut, so the body can be slightly
                // longer than MaxTextChars.
                string body = $"Attached file \"{name}\":\n\n{text}";
                if (truncated) body += "\n\n[...truncated...]";
                return (new JsonObject { ["type"] = "text", ["text"] = body },
                        name + (truncated ? " (truncated)" : ""));
            }

            // Fallback for every extension not matched above.
            return (null, $"{name}: unsupported type \"{ext}\". Use CSV, TXT, JSON, or other text-based formats. For Excel, export the sheet as CSV.");
        }
    }
}
