/*
 * Keeps entered commands in a text file under the user's roaming application-data folder, holding
 * at most the newest 5000 non-blank lines. Load and Append share one lock and a cached line count.
 * The count lets Append skip rereading the file until the cap is passed, and only then does Append
 * rewrite the file with its newest lines. Errors are swallowed: Load falls back to an empty list
 * and Append does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ShellFrame.Helpers
{
    internal static class HistoryStore
    {
        private const int MaxPersistedLines = 5000;

        private static readonly object Sync = new object();
        /// <summary>
        /// -1 means the count is unknown; Append then rereads the file once to learn it.
        /// </summary>
        private static int _cachedLineCount = -1;

        public static List<string> Load()
        {
            lock (Sync)
            {
                try
                {
                    var historyFile = GetHistoryFilePath();
                    if (!File.Exists(historyFile))
                    {
                        _cachedLineCount = 0;
                        return new List<string>();
                    }

                    var lines = File.ReadAllLines(historyFile)
                        .Where(line => !string.IsNullOrWhiteSpace(line))
                        .ToList();

                    // Only the returned list is capped; a file of 5200 lines yields its last 5000
                    // and stays on disk unchanged until an Append trims it.
                    if (lines.Count > MaxPersistedLines)
                    {
                        lines = lines.Skip(lines.Count - MaxPersistedLines).ToList();
                    }

                    _cachedLineCount = lines.Count;
                    return lines;
                }
                catch
                {
                    _cachedLineCount = 0;
                    return new List<string>();
                }
            }
        }

        public static void Append(string command)
        {
            // Whitespace-only commands are not stored.
            var trimmed = (command ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return;
            }

            lock (Sync)
            {
                try
                {
                    var historyFile = GetHistoryFilePath();
                    var directory = Path.GetDirectoryName(historyFile);
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    File.AppendAllText(historyFile, trimmed + Environment.NewLine);

                    if (_cachedLineCount >= 0)
                    {
                        _cachedLineCount++;
                    }

                    // With 4999 cached lines, an Append brings the count to 5000 and returns; the
                    // next one reaches 5001 and triggers the reread and rewrite.
                    if (_cachedLineCount >= 0 && _cachedLineCount <= MaxPersistedLines)
                    {
                        return;
                    }

                    // Blank lines are filtered here as well, so a rewrite also drops them from the
                    // file.
                    var lines = File.ReadAllLines(historyFile)
                        .Where(line => !string.IsNullOrWhiteSpace(line))
                        .ToList();

                    if (lines.Count <= MaxPersistedLines)
                    {
                        _cachedLineCount = lines.Count;
                        return;
                    }

                    var trimmedLines = lines.Skip(lines.Count - MaxPersistedLines).ToArray();
                    File.WriteAllLines(historyFile, trimmedLines);
                    _cachedLineCount = trimmedLines.Length;
                }
                catch
                {
                }
            }
        }

        private static string GetHistoryFilePath()
        {
            var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appDataDirectory, "ShellFrame", "history.txt");
        }
    }
}
