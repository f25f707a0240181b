/*
 * Runs PowerShellSession against temporary folders, covering folder tracking, written and parse
 * errors, cancelling, disposing mid-command and cmdlet completion, with every wait capped at 60
 * seconds.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ShellFrame.Sessions;
using Xunit;

namespace ShellFrame.Tests;

public class PowerShellSessionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task RunsACommandAndFollowsTheFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
        using var session = new PowerShellSession(folder);

        // The folder change must reach both the result and the session.
        var result = await session.ExecuteAsync("Set-Location sub; 'hello'", CancellationToken.None).WaitAsync(Timeout);

        Assert.Equal(new[] { "hello" }, result.OutputLines);
        Assert.Empty(result.ErrorLines);
        Assert.Equal(0, result.ExitCode);
        Assert.Equal(sub, result.CurrentDirectory);
        Assert.Equal(sub, session.CurrentDirectory);
    }

    [Fact]
    public async Task WrittenAndParseErrorsComeBackWithANonZeroExitCode()
    {
        using var session = new PowerShellSession(Path.GetTempPath());

        var written = await session.ExecuteAsync("Write-Error 'boom'", CancellationToken.None).WaitAsync(Timeout);
        // Write-Error goes to the error stream, while the unclosed string fails to parse and
        // throws; both must give a nonzero exit code.
        var parse = await session.ExecuteAsync("'unclosed", CancellationToken.None).WaitAsync(Timeout);

        Assert.Contains(written.ErrorLines, line => line.Contains("boom"));
        Assert.NotEqual(0, written.ExitCode);
        Assert.NotEmpty(parse.ErrorLines);
        Assert.NotEqual(0, parse.ExitCode);
    }

    [Fact]
    public async Task CancelStopsALongCommand()
    {
        using var session = new PowerShellSession(Path.GetTempPath());
        Assert.False(session.TryCancelCurrentCommand());

        var running = session.ExecuteAsync("Start-Sleep -Seconds 30", CancellationToken.None);
        // ExecuteAsync runs synchronously up to its first await, so _pipeline is already set when
        // this cancel is called.
        Assert.True(session.TryCancelCurrentCommand());
        var result = await running.WaitAsync(Timeout);

        Assert.True(result.IsCancelled);
        // The session is free again because EndCommand runs in ExecuteAsync's finally.
        Assert.False(session.IsBusy);
    }

    [Fact]
    public async Task DisposeDuringACommandEndsItAsCancelled()
    {
        var session = new PowerShellSession(Path.GetTempPath());
        var running = session.ExecuteAsync("Start-Sleep -Seconds 30", CancellationToken.None);

        // Dispose comes while Start-Sleep is still running, and the result must still come back as
        // cancelled.
        session.Dispose();

        Assert.True((await running.WaitAsync(Timeout)).IsCancelled);
    }

    [Fact]
    public async Task CompletesACmdletName()
    {
        using var session = new PowerShellSession(Path.GetTempPath());

        var completion = await session.CompleteInputAsync("Get-ChildI", 10, CancellationToken.None).WaitAsync(Timeout);

        Assert.Equal("Get-ChildItem", completion.Text);
        // 13 is the length of "Get-ChildItem", since the whole typed word was replaced from index
        // 0.
        Assert.Equal(13, completion.CaretIndex);
    }
}
