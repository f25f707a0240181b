/*
 * Runs commands one at a time through a single long-lived cmd process and detects each command's
 * end by a session-unique marker echoed on both streams. ExecuteAsync claims the session, resets
 * the per-command state under _sync and writes the command line with the marker echoes. The output
 * handlers add lines to the pending result and raise them until both markers arrive.
 * CompletePending is the only place a command finishes, and only the first of marker arrival,
 * write failure, cancellation, disposal or interpreter exit takes effect. Events from a replaced
 * interpreter are dropped by comparing the sender with _process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ShellFrame.Helpers;
using ShellFrame.Models;

namespace ShellFrame.Sessions
{
    /// <summary>
    /// Drives one long-lived command interpreter through its redirected standard streams. After
    /// each command the interpreter echoes a marker line, on standard output with the exit code and
    /// the current folder and on standard error alone; the command ends when both have arrived.
    /// </summary>
    internal sealed class CmdSession : TerminalSession
    {
        private readonly object _sync = new object();
        /// <summary>
        /// A fresh GUID per session makes it unlikely that ordinary command output contains the
        /// marker.
        /// </summary>
        private readonly string _marker = "__SHELLFRAME_" + Guid.NewGuid().ToString("N") + "__";
        private Process _process;
        /// <summary>
        /// A non-null value means a command is pending; SendInput and cancellation check this.
        /// </summary>
        private TaskCompletionSource<CommandResult> _completion;
        private CommandResult _result;
        /// <summary>
        /// These record which stream's marker has arrived for the pending command.
        /// </summary>
        private bool _outputDone;
        private bool _errorDone;

        public CmdSession(string initialDirectory)
            : base(ShellKind.Cmd, initialDirectory)
        {
            // Handlers lock _sync before comparing their process with _process, so a line arriving
            // during start waits until the field is assigned.
            lock (_sync)
            {
                _process = StartInterpreter();
            }
        }

        public override async Task<CommandResult> ExecuteAsync(string command, CancellationToken cancellationToken)
        {
            if (!TryBeginCommand())
            {
                return CreateBusyResult();
            }

            // The result is set from output reader threads, so the caller's continuation must not
            // run inline there.
            var completion = new TaskCompletionSource<CommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool sent;
            lock (_sync)
            {
                _completion = completion;
                // Lines are pushed through RaiseOutput as they arrive, in addition to being
                // collected here.
                _result = new CommandResult { CurrentDirectory = CurrentDirectory, OutputWasStreamed = true };
                _outputDone = false;
                _errorDone = false;
                // Delayed expansion (!NAME!) reads the exit code and folder after the command has
                // run. The marker shares the command's line, so a line sent later through
                // SendInput reaches a command that reads one.
                var prefix = string.IsNullOrWhiteSpace(command) ? string.Empty : command + " & ";
                sent = TryWrite(prefix + "echo " + _marker + " !ERRORLEVEL! !CD! & echo " + _marker + " 1>&2");
            }

            // The completion is already stored, so CompletePending finds it and ends the command
            // at once with exit code 1.
            if (!sent)
            {
                CompletePending(result =>
                {
                    result.ErrorLines.Add("The command interpreter is not running.");
                    result.ExitCode = 1;
                    result.OutputWasStreamed = false;
                });
            }

            // Disposing the registration after completion stops a later cancellation from
            // restarting the interpreter.
            using (cancellationToken.Register(() => TryCancelCurrentCommand()))
            {
                return await completion.Task.ConfigureAwait(false);
            }
        }

        public override bool SendInput(string input)
        {
            lock (_sync)
            {
                // Input is forwarded only while a command is pending; null becomes an empty line.
                return _completion != null && TryWrite(input ?? string.Empty);
            }
        }

        /// <summary>
        /// Ends the interpreter with everything it started and puts a fresh one in the last known
        /// folder; the old one's late output and exit are ignored.
        /// </summary>
        public override bool TryCancelCurrentCommand()
        {
            Process cancelled;
            lock (_sync)
            {
                if (_completion == null || _process == null)
                {
                    return false;
                }

                // The replacement is installed under the lock, so from here on OnLine and OnExited
                // reject everything from the old process.
                cancelled = _process;
                _process = StartInterpreter();
            }

            Stop(cancelled);
            // Lines collected before cancellation stay in the result.
            CompletePending(result => result.IsCancelled = true);
            return true;
        }

        public override Task<InputCompletionResult> CompleteInputAsync(string input, int caretIndex, CancellationToken cancellationToken)
        {
            // Completion runs synchronously on the known folder; the token is not consulted.
            return Task.FromResult(CmdCompletion.Complete(input, caretIndex, CurrentDirectory));
        }

        protected override void DisposeManaged()
        {
            Process process;
            lock (_sync)
            {
                process = _process;
                // Clearing the field first makes the killed process's Exited handler return early,
                // so no closed event is raised on disposal.
                _process = null;
            }

            Stop(process);
            CompletePending(result => result.IsCancelled = true);
        }

        private static void Stop(Process process)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                // The whole tree is killed so programs started by the command end too.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // It has already exited.
            }

            process.Dispose();
        }

        /// <summary>
        /// The program named by ComSpec, as Windows sets it, with echo off and delayed expansion on.
        /// </summary>
        private Process StartInterpreter()
        {
            // The working directory is the folder last read from a marker, so a restart after
            // cancel resumes there.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", "/Q /V:ON")
                {
                    WorkingDirectory = CurrentDirectory,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            // Each handler captures its own process so it can be matched against _process.
            process.OutputDataReceived += (sender, e) => OnLine(process, e.Data, OutputKind.Standard);
            process.ErrorDataReceived += (sender, e) => OnLine(process, e.Data, OutputKind.Error);
            process.Exited += (sender, e) => OnExited(process);
            process.Start();
            // Asynchronous reading can only begin after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Writes one line to the interpreter; the caller holds the lock.
        /// </summary>
        private bool TryWrite(string line)
        {
            if (_process == null)
            {
                return false;
            }

            try
            {
                _process.StandardInput.WriteLine(line);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private void OnLine(Process process, string line, OutputKind kind)
        {
            // Null data marks the end of a stream.
            if (line == null)
            {
                return;
            }

            // Text a command wrote without a line end, such as a prompt, stands before the marker.
            var markerIndex = line.IndexOf(_marker, StringComparison.Ordinal);
            var text = markerIndex < 0 ? line : line.Substring(0, markerIndex);
            // "Continue? M 0 C:\x" yields the shown text "Continue? ", while a bare marker line
            // yields nothing to show; an empty line without a marker is still shown.
            var shown = markerIndex < 0 || text.Length > 0;
            bool finished;
            lock (_sync)
            {
                if (!ReferenceEquals(process, _process))
                {
                    return;
                }

                if (shown)
                {
                    (kind == OutputKind.Error ? _result?.ErrorLines : _result?.OutputLines)?.Add(text);
                }

                if (markerIndex >= 0 && kind == OutputKind.Standard)
                {
                    // After the marker the status is, for example, "0 C:\Users".
                    ReadStatus(line.Substring(markerIndex + _marker.Length).Trim());
                    _outputDone = true;
                }
                else if (markerIndex >= 0)
                {
                    _errorDone = true;
                }

                // The command ends on whichever stream's marker comes second.
                finished = markerIndex >= 0 && _outputDone && _errorDone;
            }

            // Events are raised outside the lock so handlers cannot block the stream readers of
            // other threads.
            if (shown)
            {
                RaiseOutput(text, kind);
            }

            if (finished)
            {
                CompletePending(null);
            }
        }

        /// <summary>
        /// Reads "exit-code folder" from the marker line.
        /// </summary>
        private void ReadStatus(string status)
        {
            // "9009 C:\Work Dir" splits at index 4 into exit code 9009 and folder "C:\Work Dir";
            // only the first space counts, so folders may contain spaces.
            var space = status.IndexOf(' ');
            if (space < 0 || _result == null)
            {
                return;
            }

            // An unparsable code leaves ExitCode unchanged while the folder is still updated.
            if (int.TryParse(status.Substring(0, space), out var exitCode))
            {
                _result.ExitCode = exitCode;
            }

            CurrentDirectory = status.Substring(space + 1);
            _result.CurrentDirectory = CurrentDirectory;
        }

        private void OnExited(Process process)
        {
            lock (_sync)
            {
                // A replaced interpreter is not waited on.
                if (!ReferenceEquals(process, _process))
                {
                    return;
                }
            }

            // Waiting again lets the last output lines arrive first.
            process.WaitForExit();
            var exitCode = process.ExitCode;
            lock (_sync)
            {
                // Cancellation or disposal may have replaced the process during the wait.
                if (!ReferenceEquals(process, _process))
                {
                    return;
                }

                // No new interpreter is started here; later writes fail and report that it is not
                // running.
                _process = null;
            }

            CompletePending(result => result.ExitCode = exitCode);
            RaiseClosed("The command interpreter exited with code " + exitCode + ".");
            process.Dispose();
        }

        private void CompletePending(Action<CommandResult> update)
        {
            TaskCompletionSource<CommandResult> completion;
            CommandResult result;
            lock (_sync)
            {
                completion = _completion;
                result = _result;
                _completion = null;
                _result = null;
            }

            if (completion == null)
            {
                return;
            }

            // The update works on the detached result outside the lock.
            update?.Invoke(result);
            // The session is released before the caller receives the result.
            EndCommand();
            completion.TrySetResult(result);
        }
    }
}
