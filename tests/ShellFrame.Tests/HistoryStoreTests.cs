/*
 * Checks that HistoryStore trims commands and skips blank ones. It also checks that only the
 * newest 5000 lines are kept, both on load and after an append.
 */
using System;
using System.IO;
using System.Linq;
using ShellFrame.Helpers;
using Xunit;

namespace ShellFrame.Tests;

/// <summary>
/// ApplicationData follows XDG_CONFIG_HOME on Linux, so each test points it at a new folder.
/// </summary>
public class HistoryStoreTests
{
    private static string UseNewFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        // Returns the file the store is expected to use, so a test can seed it or read it
        // directly.
        return Path.Combine(folder, "ShellFrame", "history.txt");
    }

    [Fact]
    public void AppendedCommandsLoadBackWithoutBlankOnes()
    {
        UseNewFolder();

        HistoryStore.Append("  dir  ");
        HistoryStore.Append("   ");
        HistoryStore.Append("cd src");

        Assert.Equal(new[] { "dir", "cd src" }, HistoryStore.Load());
    }

    [Fact]
    public void KeepsOnlyTheNewest5000Lines()
    {
        var file = UseNewFolder();
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // 5200 lines are 200 over the limit. Loading drops cmd0..cmd199, and one more append drops
        // cmd200 from the file as well.
        File.WriteAllLines(file, Enumerable.Range(0, 5200).Select(i => "cmd" + i));

        var loaded = HistoryStore.Load();
        HistoryStore.Append("newest");
        var stored = File.ReadAllLines(file);

        Assert.Equal(5000, loaded.Count);
        Assert.Equal("cmd200", loaded[0]);
        Assert.Equal(5000, stored.Length);
        Assert.Equal("cmd201", stored[0]);
        Assert.Equal("newest", stored[^1]);
    }
}
