/*
 * Declares four output categories: Standard, Error, Command and System.
 */
namespace ShellFrame.Models;

internal enum OutputKind
{
    Standard,
    Error,
    Command,
    System
}
