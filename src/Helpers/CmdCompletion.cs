/*
 * Replaces the whitespace-delimited word ending at the caret with the first matching file-system
 * name, as tab-style completion of a command line. Complete cuts out that token and drops any
 * leading quotes. A token holding a slash, backslash or colon goes to TryCompletePathLike first.
 * When that yields nothing, TryCompleteExecutable gathers matches from the current directory and
 * every PATH entry through CollectFromDirectory. Both pick the alphabetically first
 * case-insensitive prefix match. The chosen name is spliced back into the text with the caret
 * after it, and null means there was nothing to complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShellFrame.Models;

namespace ShellFrame.Helpers
{
    internal static class CmdCompletion
    {
        public static InputCompletionResult Complete(string input, int caretIndex, string currentDirectory)
        {
            var raw = input ?? string.Empty;
            // The caret is clamped into the text, so a caretIndex of 99 on "dir x" (length 5)
            // becomes 5 and a negative one becomes 0.
            var caret = Math.Max(0, Math.Min(caretIndex, raw.Length));

            // Scans left to the previous whitespace; for "cd Doc" with the caret at 6 this stops
            // at 3, giving the token "Doc".
            var tokenStart = caret;
            while (tokenStart > 0 && !char.IsWhiteSpace(raw[tokenStart - 1]))
            {
                tokenStart--;
            }

            var token = raw.Substring(tokenStart, caret - tokenStart);
            // A caret at the start or just after whitespace yields an empty token, so there is
            // nothing to complete.
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            // Every leading quote character is dropped before matching, and exactly one is put
            // back in front of the completed name.
            var quoted = token.StartsWith("\"", StringComparison.Ordinal);
            var normalized = quoted ? token.TrimStart('\"') : token;

            // Path completion is tried first; the executable search runs whenever it returns null,
            // whether the token was not path-like, had no match or threw.
            var completed = TryCompletePathLike(normalized, currentDirectory)
                            ?? TryCompleteExecutable(normalized, currentDirectory);

            if (string.IsNullOrWhiteSpace(completed))
            {
                return null;
            }

            var replacement = quoted ? "\"" + completed : completed;
            // Text after the caret is kept as it is; for "cd Doc rest" with the caret at 6 and a
            // match "Documents", this gives "cd Documents rest" with the caret at 12.
            var newText = raw.Substring(0, tokenStart) + replacement + raw.Substring(caret);
            var newCaret = tokenStart + replacement.Length;
            return new InputCompletionResult(newText, newCaret);
        }

        private static string TryCompletePathLike(string token, string currentDirectory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return null;
                }

                // Bare words without a separator or colon are left to the executable search.
                if (!token.Contains("\\") && !token.Contains("/") && !token.Contains(":"))
                {
                    return null;
                }

                // A relative directory part resolves against the session directory, or the user
                // profile when none is given.
                var baseDirectory = string.IsNullOrWhiteSpace(currentDirectory)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    : currentDirectory;

                // Forward slashes become backslashes, so the returned path always uses
                // backslashes.
                var cleanToken = token.Replace('/', '\\');
                // A drive root such as "C:\" or "C:" has no directory part of its own, so the root
                // itself, with its backslash, is searched and kept in front of the match.
                var directoryPart = Path.GetDirectoryName(cleanToken)
                    ?? (Path.GetPathRoot(cleanToken) ?? string.Empty).TrimEnd('\\') + "\\";
                // For "src\Hel" the directory part is "src" and the leaf is "Hel"; with a trailing
                // separator, as in "src\", the leaf is empty and matches every entry.
                var leafPart = Path.GetFileName(cleanToken) ?? string.Empty;

                var searchDirectory = Path.IsPathRooted(directoryPart)
                    ? directoryPart
                    : Path.Combine(baseDirectory, directoryPart);

                if (!Directory.Exists(searchDirectory))
                {
                    return null;
                }

                // Both files and directories are candidates, and the case-insensitively first
                // sorted name wins.
                var candidateName = Directory.EnumerateFileSystemEntries(searchDirectory)
                    .Select(Path.GetFileName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Where(name => name.StartsWith(leafPart, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();

                if (string.IsNullOrWhiteSpace(candidateName))
                {
                    return null;
                }

                // A token with a colon but no drive or folder, such as "ab:c", has no directory
                // part, so only the bare entry name comes back.
                if (string.IsNullOrWhiteSpace(directoryPart))
                {
                    return candidateName;
                }

                // Trimming first avoids a doubled separator after a drive root, so "C:\" with the
                // match "Windows" gives "C:\Windows".
                var trimmedDirectory = directoryPart.TrimEnd('\\');
                return trimmedDirectory + "\\" + candidateName;
            }
            catch
            {
                // Invalid path characters, denied access and similar errors count as no match,
                // which lets Complete fall back to the executable search.
                return null;
            }
        }

        private static string TryCompleteExecutable(string token, string currentDirectory)
        {
            try
            {
                // The case-insensitive set merges the same name found in several directories.
                var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                CollectFromDirectory(candidates, currentDirectory, token);

                var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
                // PATH is split on semicolons with empty entries dropped, and each entry is
                // trimmed before use.
                var dirs = pathValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < dirs.Length; i++)
                {
                    CollectFromDirectory(candidates, dirs[i].Trim(), token);
                }

                // The choice is alphabetical, not by PATH order, and only the bare name comes
                // back, without its directory.
                var best = candidates
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();

                return string.IsNullOrWhiteSpace(best) ? null : best;
            }
            catch
            {
                return null;
            }
        }

        private static void CollectFromDirectory(ISet<string> candidates, string directory, string prefix)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    return;
                }

                // PATHEXT is read on every call, with a fixed fallback list when the variable is
                // unset.
                var pathExt = Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.BAT;.CMD;.COM";
                var extensions = pathExt.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(ext => ext.Trim())
                    .Where(ext => ext.Length > 0)
                    .ToArray();

                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    var name = Path.GetFileName(file);
                    if (string.IsNullOrWhiteSpace(name) || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var ext = Path.GetExtension(name);
                    // Path.GetExtension includes the dot, so ".EXE" matches "cmd.exe"; a file with
                    // no extension gives an empty string and is never listed.
                    if (extensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                    {
                        candidates.Add(name);
                    }
                }

                // Subdirectories matching the prefix are offered too, whatever their names end
                // with.
                foreach (var subDirectory in Directory.EnumerateDirectories(directory))
                {
                    var name = Path.GetFileName(subDirectory);
                    if (!string.IsNullOrWhiteSpace(name) && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        candidates.Add(name);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
