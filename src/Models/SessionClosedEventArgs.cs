/*
 * Event data for a closed session; a null reason is replaced by a default message.
 */
using System;

namespace ShellFrame.Models
{
    internal sealed class SessionClosedEventArgs : EventArgs
    {
        public SessionClosedEventArgs(string reason)
        {
            Reason = reason ?? "Session closed.";
        }

        public string Reason { get; private set; }
    }
}
