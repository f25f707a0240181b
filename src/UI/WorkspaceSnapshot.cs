/*
 * Holds a shell kind and a directory taken from the active pane, storing a null directory as
 * empty.
 */
using ShellFrame.Models;

namespace ShellFrame.UI;

internal sealed class WorkspaceSnapshot
{
    public WorkspaceSnapshot(ShellKind shellKind, string directory)
    {
        ShellKind = shellKind;
        Directory = directory ?? string.Empty;
    }

    public ShellKind ShellKind { get; private set; }

    public string Directory { get; private set; }
}
