/*
 * Drives CmdSession through the script at stubs/cmd, which the static constructor finds by walking
 * up from the test output folder and puts in ComSpec. The tests cover streamed output with exit
 * code and folder, input sent to a running command, cancelling one command while the session goes
 * on, and exit ending the session. Every wait is capped at 30 seconds, so a hung session fails the
 * test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ShellFrame.Models;
using ShellFrame.Sessions;
using Xunit;

namespace ShellFrame.Tests;

/// <summary>
/// Runs CmdSession against the stand-in stubs/cmd, which runs each line with bash.
/// </summary>
public class CmdSessionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    static CmdSessionTests()
    {
        var directory = AppContext.BaseDirectory;
        // Goes one folder up per step from the build output until stubs/cmd is found.
        while (!File.Exists(Path.Combine(directory, "stubs", "cmd")))
        {
            directory = Path.GetDirectoryName(directory);
        }

        Environment.SetEnvironmentVariable("ComSpec", Path.Combine(directory, "stubs", "cmd"));
    }

    [Fact]
    public async Task StreamsOutputAndReportsExitCodeAndFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
        using var session = new CmdSession(folder);
        var streamed = new List<string>();
        // The handler locks because it may be called from more than one thread.
        session.OutputReceived += (sender, e) => { lock (streamed) { streamed.Add(e.Kind + ":" + e.Line); } };

        // "cd sub" first moves the session into sub, and "false" last makes the exit code 1.
        var result = await session.ExecuteAsync("cd sub & echo hello & echo oops 1>&2 & false", CancellationToken.None).WaitAsync(Timeout);

        // Streamed lines still land in OutputLines and ErrorLines as well.
        Assert.True(result.OutputWasStreamed);
        Assert.Equal(new[] { "hello" }, result.OutputLines);
        Assert.Equal(new[] { "oops" }, result.ErrorLines);
        Assert.Equal(1, result.ExitCode);
        Assert.Equal(sub, result.CurrentDirectory);
        Assert.Equal(sub, session.CurrentDirectory);
        lock (streamed)
        {
            // Each stream is read on its own, so the order between them is not fixed.
            streamed.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { "Error:oops", "Standard:hello" }, streamed);
        }
    }

    [Fact]
    public async Task SendInputReachesACommandThatReadsALine()
    {
        using var session = new CmdSession(Path.GetTempPath());
        // No command is running, so there is nothing to receive the input.
        Assert.False(session.SendInput("too early"));

        // The answer is written without a line end, so it arrives on the marker's line.
        var running = session.ExecuteAsync("read -r answer & printf \"$answer\"", CancellationToken.None);
        Assert.True(session.SendInput("yes"));
        var result = await running.WaitAsync(Timeout);

        Assert.Equal(new[] { "yes" }, result.OutputLines);
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public async Task CancelEndsTheCommandAndTheSessionGoesOn()
    {
        using var session = new CmdSession(Path.GetTempPath());
        var closed = false;
        session.SessionClosed += (sender, e) => closed = true;
        // Nothing is running, so a cancel has nothing to stop.
        Assert.False(session.TryCancelCurrentCommand());

        var running = session.ExecuteAsync("sleep 30", CancellationToken.None);
        Assert.True(session.TryCancelCurrentCommand());
        var cancelled = await running.WaitAsync(Timeout);
        var next = await session.ExecuteAsync("echo after", CancellationToken.None).WaitAsync(Timeout);

        Assert.True(cancelled.IsCancelled);
        Assert.Equal(new[] { "after" }, next.OutputLines);
        // The cancel ended only the command; the shell stayed up to run "echo after".
        Assert.False(closed);
    }

    [Fact]
    public async Task ExitClosesTheSession()
    {
        using var session = new CmdSession(Path.GetTempPath());
        var closed = new TaskCompletionSource<SessionClosedEventArgs>();
        session.SessionClosed += (sender, e) => closed.TrySetResult(e);

        await session.ExecuteAsync("exit", CancellationToken.None).WaitAsync(Timeout);
        var args = await closed.Task.WaitAsync(Timeout);

        Assert.False(string.IsNullOrWhiteSpace(args.Reason));
        // Once the shell has exited, input has nowhere to go.
        Assert.False(session.SendInput("echo nobody"));
    }
}
