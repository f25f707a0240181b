/*
 * Runs PowerShell commands inside this process on one runspace that the constructor opens, points
 * at the starting folder and keeps until Dispose. Each ExecuteAsync and each completion first
 * claims the session through TryBeginCommand and releases it with EndCommand, so the two never use
 * the runspace at the same time. The command now running is kept in _pipeline under _sync, so
 * TryCancelCurrentCommand, called from another thread or through the cancellation token, can stop
 * it. After every command the folder is read back from the runspace, which is how a Set-Location
 * in one command reaches the next result and the prompt.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using ShellFrame.Models;

namespace ShellFrame.Sessions
{
    /// <summary>
    /// Hosts PowerShell in-process. One runspace lives as long as the session, so variables,
    /// functions and the location carry from one command to the next.
    /// </summary>
    internal sealed class PowerShellSession : TerminalSession
    {
        /// <summary>
        /// Guards _pipeline, which ExecuteAsync writes on its own thread while
        /// TryCancelCurrentCommand may read it from another.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Runspace _runspace;
        private PowerShell _pipeline;

        public PowerShellSession(string initialDirectory)
            : base(ShellKind.PowerShell, initialDirectory)
        {
            _runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
            _runspace.Open();

            using (var shell = PowerShell.Create())
            {
                shell.Runspace = _runspace;
                // LiteralPath keeps characters such as brackets in the folder name from being
                // taken as wildcards.
                shell.AddCommand("Set-Location").AddParameter("LiteralPath", CurrentDirectory).Invoke();
            }

            CurrentDirectory = ReadLocation();
        }

        public override async Task<CommandResult> ExecuteAsync(string command, CancellationToken cancellationToken)
        {
            if (!TryBeginCommand())
            {
                return CreateBusyResult();
            }

            // Starts with the folder from before the command, so a result whose location can't be
            // read afterwards still reports one.
            var result = new CommandResult { CurrentDirectory = CurrentDirectory };

            try
            {
                using (var shell = PowerShell.Create())
                {
                    shell.Runspace = _runspace;
                    // Out-String -Stream formats the output line by line as the console shows it;
                    // Write-Host text joins it in order.
                    shell.AddScript(command ?? string.Empty).AddCommand("Out-String").AddParameter("Stream");
                    // Commands[0] is the script. Merging its information records, such as
                    // Write-Host text, into its output sends them through Out-String with
                    // everything else.
                    shell.Commands.Commands[0].MergeMyResults(PipelineResultTypes.Information, PipelineResultTypes.Output);

                    lock (_sync)
                    {
                        _pipeline = shell;
                    }

                    try
                    {
                        var invocation = shell.InvokeAsync();
                        // The pipeline is already stored in _pipeline here. A token that is
                        // already cancelled runs the callback at once, which stops the pipeline
                        // that was just started.
                        using (cancellationToken.Register(() => TryCancelCurrentCommand()))
                        {
                            foreach (var line in await invocation.ConfigureAwait(false))
                            {
                                result.OutputLines.Add(line?.ToString() ?? string.Empty);
                            }
                        }
                    }
                    catch (PipelineStoppedException)
                    {
                        // PipelineStoppedException derives from RuntimeException, so this catch
                        // must stay above the next one, or a stop would be reported as an error
                        // line.
                        result.IsCancelled = true;
                    }
                    catch (RuntimeException ex)
                    {
                        // Parse errors and terminating errors end the pipeline with an exception.
                        result.ErrorLines.Add(ex.Message);
                    }
                    finally
                    {
                        lock (_sync)
                        {
                            // Cleared in finally so that a cancel arriving after the pipeline
                            // ended finds nothing and returns false.
                            _pipeline = null;
                        }
                    }

                    // Non-terminating errors such as Write-Error don't throw. They are collected
                    // here after the run and follow any exception message.
                    foreach (var error in shell.Streams.Error)
                    {
                        result.ErrorLines.Add(error.ToString());
                    }

                    // The exit code is 1 whenever any error line was gathered and 0 otherwise.
                    result.ExitCode = result.ErrorLines.Count > 0 ? 1 : 0;
                }

                // A runspace closed by Dispose has no location to read.
                if (!IsDisposed)
                {
                    CurrentDirectory = ReadLocation();
                    result.CurrentDirectory = CurrentDirectory;
                }

                return result;
            }
            finally
            {
                EndCommand();
            }
        }

        public override bool TryCancelCurrentCommand()
        {
            lock (_sync)
            {
                if (_pipeline == null)
                {
                    return false;
                }

                // Stopping is asynchronous; the running ExecuteAsync reports the cancel.
                _pipeline.BeginStop(null, null);
                return true;
            }
        }

        public override Task<InputCompletionResult> CompleteInputAsync(string input, int caretIndex, CancellationToken cancellationToken)
        {
            // The token only keeps the work from starting if it is already cancelled; Complete
            // itself doesn't watch it.
            return Task.Run(() => Complete(input ?? string.Empty, caretIndex), cancellationToken);
        }

        protected override void DisposeManaged()
        {
            _runspace.Dispose();
        }

        private string ReadLocation()
        {
            return _runspace.SessionStateProxy.Path.CurrentFileSystemLocation.ProviderPath;
        }

        /// <summary>
        /// Asks the engine for completions at the caret and puts the first one in place of the
        /// span it names. Null when nothing matches or a command holds the runspace.
        /// </summary>
        private InputCompletionResult Complete(string input, int caretIndex)
        {
            if (!TryBeginCommand())
            {
                return null;
            }

            try
            {
                using (var shell = PowerShell.Create())
                {
                    shell.Runspace = _runspace;
                    // Keeps the caret in 0..input.Length: with input "dir", a caret of 7 becomes 3
                    // and a caret of -2 becomes 0.
                    var caret = Math.Max(0, Math.Min(caretIndex, input.Length));
                    // Passing the shell makes the engine complete against this session's runspace,
                    // with its own functions, variables and folder.
                    var completion = CommandCompletion.CompleteInput(input, caret, null, shell);
                    if (completion.CompletionMatches.Count == 0)
                    {
                        return null;
                    }

                    var match = completion.CompletionMatches[0].CompletionText;
                    var end = completion.ReplacementIndex + completion.ReplacementLength;
                    // Only the span the engine names is replaced. For "Get-ChildI" with the caret
                    // at 10 the span is 0..10, which gives "Get-ChildItem" with the caret at 0 +
                    // 13 = 13.
                    var text = input.Substring(0, completion.ReplacementIndex) + match + input.Substring(end);
                    return new InputCompletionResult(text, completion.ReplacementIndex + match.Length);
                }
            }
            finally
            {
                EndCommand();
            }
        }
    }
}
