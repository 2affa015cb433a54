using System;
using System.IO;

namespace SELTERO.Addin.Services
{
    /// <summary>
    /// Tiny file logger. Deliberately exception-swallowing: a logging
    /// failure must never take the host application down.
    /// </summary>
    internal static class AddinLog
    {
        private static readonly object Sync = new object();

        /// <summary>Per-user log path under the shared SELTERO config folder.</summary>
        public static string LogPath
        {
            get
            {
                try
                {
                    // GetFolderPath can throw on unusual hosts; the temp folder is the fallback.
                    return Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "SELTERO",
                        "addin.log");
                }
                catch
                {
                    return Path.Combine(Path.GetTempPath(), "SELTERO-addin.log");
                }
            }
        }

        /// <summary>Writes a line; failures are swallowed.</summary>
        public static void Info(string message)
        {
            Write("[INFO ] " + message);
        }

        /// <summary>Error-level line; failures are swallowed.</summary>
        public static void Error(string message)
        {
            Write("[ERROR] " + message);
        }

        private static void Write(string line)
        {
            try
            {
                // The lock serializes appends from multiple threads so lines do not interleave or
                // collide on the file handle.
                lock (Sync)
                {
                    string path = LogPath;
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // Fixed tag written into every line, not read from the assembly.
                    string appVersion = "net8";
                    string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    File.AppendAllText(path, $"{stamp} [{appVersion}] {line}{Environment.NewLine}");
                }
            }
            catch
            {
                // Logging must never throw.
            }
        }
    }
}
