/*
 * Lists the two shell kinds a terminal pane can be created with.
 */
namespace ShellFrame.Models;

internal enum ShellKind
{
    PowerShell,
    Cmd
}
