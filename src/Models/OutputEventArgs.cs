/*
 * Event data for one output line with its kind; a null line is stored as an empty string.
 */
using System;

namespace ShellFrame.Models
{
    internal sealed class OutputEventArgs : EventArgs
    {
        public OutputEventArgs(string line, OutputKind kind)
        {
            Line = line ?? string.Empty;
            Kind = kind;
        }

        public string Line { get; private set; }

        public OutputKind Kind { get; private set; }
    }
}
