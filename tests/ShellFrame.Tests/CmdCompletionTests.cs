/*
 * Checks CmdCompletion in a temporary folder: a folder name completes in the middle of a line, and
 * a program completes by PATHEXT. A file whose extension isn't listed gets no completion.
 */
using System;
using System.IO;
using ShellFrame.Helpers;
using Xunit;

namespace ShellFrame.Tests;

public class CmdCompletionTests
{
    [Fact]
    public void CompletesAFolderOrAProgramInTheCurrentFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "toolbox"));
        File.WriteAllText(Path.Combine(folder, "tool.cmd"), string.Empty);
        File.WriteAllText(Path.Combine(folder, "tool.txt"), string.Empty);
        // Only .CMD counts as a program, so tool.txt is never offered and "tool.t" completes to
        // nothing.
        Environment.SetEnvironmentVariable("PATHEXT", ".CMD");

        var directory = CmdCompletion.Complete("toolb rest", 5, folder);
        var program = CmdCompletion.Complete("start tool.", 11, folder);

        Assert.Equal("toolbox rest", directory.Text);
        // The caret lands after "toolbox", which is 7 characters, and " rest" is kept.
        Assert.Equal(7, directory.CaretIndex);
        Assert.Equal("start tool.cmd", program.Text);
        Assert.Null(CmdCompletion.Complete("start tool.t", 12, folder));
    }
}
