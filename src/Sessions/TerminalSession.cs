/*
 * Abstract base for shell sessions: it holds the shell kind and current directory, and raises
 * output and closed events. It also gives subclasses a one-command-at-a-time busy flag and
 * disposal that runs only once. A subclass calls TryBeginCommand before running, returns
 * CreateBusyResult when refused and calls EndCommand when done. Both flags are ints changed
 * through Interlocked and Volatile, so any thread can read them without a lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ShellFrame.Models;

namespace ShellFrame.Sessions
{
    internal abstract class TerminalSession : IDisposable
    {
        /// <summary>
        /// 0 means idle and 1 means a command holds the session.
        /// </summary>
        private int _busyFlag;
        private int _disposedFlag;

        protected TerminalSession(ShellKind kind, string initialDirectory)
        {
            Kind = kind;
            // A blank initial directory falls back to the user profile.
            CurrentDirectory = string.IsNullOrWhiteSpace(initialDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : initialDirectory;
        }

        public event EventHandler<OutputEventArgs> OutputReceived;

        public event EventHandler<SessionClosedEventArgs> SessionClosed;

        public ShellKind Kind { get; private set; }

        public string CurrentDirectory { get; protected set; }

        public bool IsBusy
        {
            get { return Volatile.Read(ref _busyFlag) == 1; }
        }

        protected bool IsDisposed
        {
            get { return Volatile.Read(ref _disposedFlag) == 1; }
        }

        public abstract Task<CommandResult> ExecuteAsync(string command, CancellationToken cancellationToken);

        public virtual bool SendInput(string input)
        {
            return false;
        }

        public abstract bool TryCancelCurrentCommand();

        public abstract Task<InputCompletionResult> CompleteInputAsync(string input, int caretIndex, CancellationToken cancellationToken);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The exchange lets only the first Dispose call, even among concurrent ones, run the
            // cleanup.
            if (Interlocked.Exchange(ref _disposedFlag, 1) != 0)
            {
                return;
            }

            if (disposing)
            {
                DisposeManaged();
            }

            // Clearing the busy flag on both paths leaves IsBusy false after disposal.
            EndCommand();
        }

        protected bool TryBeginCommand()
        {
            ThrowIfDisposed();
            // Only one caller can move the flag from 0 to 1; a concurrent second caller gets
            // false, and after disposal the call throws ObjectDisposedException.
            return Interlocked.CompareExchange(ref _busyFlag, 1, 0) == 0;
        }

        /// <summary>
        /// What ExecuteAsync returns, without running anything, when TryBeginCommand is refused.
        /// </summary>
        protected CommandResult CreateBusyResult()
        {
            var result = new CommandResult { CurrentDirectory = CurrentDirectory, ExitCode = 1 };
            result.ErrorLines.Add("A command is already running.");
            return result;
        }

        protected void EndCommand()
        {
            Volatile.Write(ref _busyFlag, 0);
        }

        protected void ThrowIfDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        protected abstract void DisposeManaged();

        protected void RaiseOutput(string line, OutputKind kind)
        {
            // Copying the delegate first means an unsubscribe between the check and the call
            // cannot cause a null invocation; handlers run synchronously on the raising thread.
            var handler = OutputReceived;
            if (handler != null)
            {
                handler(this, new OutputEventArgs(line, kind));
            }
        }

        protected void RaiseClosed(string reason)
        {
            var handler = SessionClosed;
            if (handler != null)
            {
                handler(this, new SessionClosedEventArgs(reason));
            }
        }
    }
}
