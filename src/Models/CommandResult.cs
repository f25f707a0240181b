/*
 * Holds the outcome of one command: captured output and error lines, the exit code, the directory
 * afterwards, and flags for cancellation, timeout and streamed output.
 */
using System.Collections.Generic;

namespace ShellFrame.Models
{
    internal sealed class CommandResult
    {
        public CommandResult()
        {
            // The lists exist from construction and have private setters, so callers add to them
            // rather than replace them.
            OutputLines = new List<string>();
            ErrorLines = new List<string>();
        }

        public List<string> OutputLines { get; private set; }

        public List<string> ErrorLines { get; private set; }

        public int ExitCode { get; set; }

        public string CurrentDirectory { get; set; }

        public bool IsCancelled { get; set; }

        public bool IsTimeout { get; set; }

        public bool OutputWasStreamed { get; set; }
    }
}
