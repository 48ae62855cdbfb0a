/*
 * Appends timestamped lines to a per-user log file and trims the file when it grows past a size
 * cap. The static constructor finds and creates the folder once; if that fails, the path stays
 * null and every Write returns at once. Writes share one lock, and all exceptions are caught so
 * that logging failures never reach callers.
 */
using System;
using System.IO;
using System.Text;

namespace Toolpaths.Licensing
{
    /// <summary>
    /// Append-only diagnostic log under
    /// <c>%AppData%\Toolpaths\toolpaths.log</c>.
    /// Keeps the most recent entries after rotation at ~512 KB.
    /// </summary>
    public static class ToolpathsDebugLog
    {
        /// <summary>
        /// The lock is held across the append, the size check and the rewrite, so that concurrent
        /// writers cannot lose lines during rotation.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly string? LogPath;
        private const long MaxBytes = 512 * 1024;

        static ToolpathsDebugLog()
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Toolpaths");

                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                LogPath = Path.Combine(dir, "toolpaths.log");
            }
            catch
            {
                LogPath = null;
            }
        }

        public static void Write(string message)
        {
            if (LogPath == null)
                return;

            try
            {
                // The round-trip "O" format gives an ISO 8601 UTC timestamp.
                var line = $"{DateTime.UtcNow:O} {message}{Environment.NewLine}";

                lock (Gate)
                {
                    File.AppendAllText(LogPath, line, Encoding.UTF8);

                    var info = new FileInfo(LogPath);
                    if (info.Length <= MaxBytes)
                        return;

                    try
                    {
                        var lines = File.ReadAllLines(LogPath, Encoding.UTF8);
                        // Keeps the newest half of the lines, and at least one: a file of 10 lines
                        // keeps its last 5, while a single oversized line leaves the file as it
                        // is.
                        var keep = Math.Max(lines.Length / 2, 1);
                        if (keep >= lines.Length)
                            return;

                        var tail = new string[keep];
                        Array.Copy(lines, lines.Length - keep, tail, 0, keep);
                        File.WriteAllLines(LogPath, tail, Encoding.UTF8);
                    }
                    catch
                    {
                        /* best-effort rotation */
                    }
                }
            }
            catch
            {
                /* best-effort */
            }
        }
    }
}
