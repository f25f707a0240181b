/*
 * Puts one shell session in a pane: output lines go into a read-only rich text box, and commands
 * are typed in a one-line box beside a prompt that shows the session's folder. Enter runs the
 * line, or feeds it to a command already running. Tab asks the session for a completion, Up and
 * Down walk a history loaded from HistoryStore, and Ctrl+C with nothing selected cancels. Session
 * events come from other threads and go through the dispatcher before they touch controls. Every
 * output line is also kept as a Run in _lines, which the find search walks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ShellFrame.Helpers;
using ShellFrame.Models;
using ShellFrame.Sessions;

namespace ShellFrame.UI;

/// <summary>
/// One shell session in a rounded frame: a read-only output area above an input line whose prompt
/// shows the current folder.
/// </summary>
internal sealed class TerminalPane : UserControl, IDisposable
{
    private readonly TerminalSession _session;
    private readonly RichTextBox _output;
    private readonly TextBlock _prompt;
    private readonly TextBox _input;
    /// <summary>
    /// One Run per output line, in display order, matching the paragraphs of the output document.
    /// </summary>
    private readonly List<Run> _lines = new List<Run>();
    private readonly List<string> _history;
    /// <summary>
    /// Position in _history. A value equal to _history.Count means past the newest entry, shown as
    /// an empty input line.
    /// </summary>
    private int _historyIndex;

    public TerminalPane(ShellKind shell, string initialDirectory, FontFamily monoFont)
    {
        // Any kind other than Cmd gets a PowerShell session.
        _session = shell == ShellKind.Cmd
            ? new CmdSession(initialDirectory)
            : new PowerShellSession(initialDirectory);

        // Session events arrive on other threads.
        _session.OutputReceived += (sender, e) => Dispatcher.InvokeAsync(() => AppendLine(e.Line, e.Kind));
        _session.SessionClosed += (sender, e) => Dispatcher.InvokeAsync(() => OnSessionClosed(e.Reason));

        _history = HistoryStore.Load();
        // Starts past the newest entry, so the first Up shows the most recent command.
        _historyIndex = _history.Count;

        _output = new RichTextBox
        {
            IsReadOnly = true,
            IsInactiveSelectionHighlightEnabled = true,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontFamily = monoFont,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Document = new FlowDocument { PagePadding = new Thickness(0) }
        };

        _prompt = new TextBlock { FontFamily = monoFont, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        _prompt.SetResourceReference(TextBlock.ForegroundProperty, "PromptBrush");

        _input = new TextBox { FontFamily = monoFont, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _input.SetResourceReference(ForegroundProperty, "OutputStandardBrush");
        _input.SetResourceReference(TextBox.CaretBrushProperty, "OutputStandardBrush");
        _input.PreviewKeyDown += OnInputKeyDown;

        var inputLine = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(_prompt, Dock.Left);
        inputLine.Children.Add(_prompt);
        inputLine.Children.Add(_input);

        var layout = new DockPanel();
        DockPanel.SetDock(inputLine, Dock.Bottom);
        layout.Children.Add(inputLine);
        layout.Children.Add(_output);

        var frame = new RoundedClipBorder { BorderThickness = new Thickness(1), Padding = new Thickness(8), Child = layout };
        frame.SetResourceReference(Border.BackgroundProperty, "PaneBackgroundBrush");
        frame.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
        frame.SetResourceReference(Border.CornerRadiusProperty, "PaneCornerRadius");
        Content = frame;

        UpdatePrompt();
    }

    public event EventHandler? Activated;

    public event EventHandler? TitleChanged;

    public ShellKind Kind => _session.Kind;

    public string CurrentDirectory => _session.CurrentDirectory;

    public string TabTitle
    {
        get
        {
            var folder = Path.GetFileName(CurrentDirectory.TrimEnd('\\', '/'));
            // The kind's name plus the last folder name: "/tmp/work/" gives "PowerShell: work".
            // For "/" the trimmed name is empty, so the full path is used instead.
            return Kind + ": " + (folder.Length > 0 ? folder : CurrentDirectory);
        }
    }

    public void FocusInput()
    {
        // A pane just added to the tree can take focus only after the next layout pass.
        Dispatcher.InvokeAsync(() => _input.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Selects the next case-insensitive match after the current selection, wrapping round once.
    /// </summary>
    public bool FindAndSelectText(string query)
    {
        if (string.IsNullOrEmpty(query) || _lines.Count == 0)
        {
            return false;
        }

        var from = _output.Selection.End;
        // FindIndex gives -1 when the selection lies after the end of every line, and Max turns
        // that into 0, so the search wraps to the first line.
        var first = Math.Max(0, _lines.FindIndex(line => line.ContentEnd.CompareTo(from) >= 0));

        // The starting line is searched after the selection first and again from its start last.
        for (var step = 0; step <= _lines.Count; step++)
        {
            var line = _lines[(first + step) % _lines.Count];
            var offset = step == 0 ? line.ContentStart.GetOffsetToPosition(from) : 0;
            // The offset to the selection can be negative or past the end when the selection isn't
            // inside this line; Clamp keeps it in 0..Text.Length.
            var index = line.Text.IndexOf(query, Math.Clamp(offset, 0, line.Text.Length), StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                // Inside a Run each character is one position, so text indexes map straight to
                // offsets from ContentStart.
                _output.Selection.Select(line.ContentStart.GetPositionAtOffset(index), line.ContentStart.GetPositionAtOffset(index + query.Length));
                line.BringIntoView();
                return true;
            }
        }

        return false;
    }

    public void Dispose()
    {
        _session.Dispose();
    }

    /// <summary>
    /// Keyboard focus entering the input or the output bubbles up here and marks this pane active.
    /// </summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        Activated?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        // The preview event sees a click even where the output box handles it, so clicking the
        // output also activates the pane.
        base.OnPreviewMouseDown(e);
        Activated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hooked to PreviewKeyDown so that Enter, Tab and the arrows are taken before the text box
    /// moves the caret or Tab moves focus.
    /// </summary>
    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            RunInput();
        }
        else if (e.Key == Key.Tab)
        {
            CompleteInput();
        }
        else if (e.Key == Key.Up || e.Key == Key.Down)
        {
            WalkHistory(e.Key == Key.Up ? -1 : 1);
        }
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && _input.SelectionLength == 0)
        {
            _session.TryCancelCurrentCommand();
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    private async void RunInput()
    {
        // The box is read-only once the session has closed, so nothing more is sent.
        if (_input.IsReadOnly)
        {
            return;
        }

        var command = _input.Text;
        _input.Clear();
        // While a command runs, the line goes to it as input and is neither echoed nor kept in
        // history.
        if (_session.IsBusy)
        {
            _session.SendInput(command);
            return;
        }

        AppendLine(_prompt.Text + " " + command, OutputKind.Command);
        // The raw line goes to the history file, which skips blank lines on load. The in-memory
        // list keeps only non-blank lines, trimmed.
        HistoryStore.Append(command);
        if (!string.IsNullOrWhiteSpace(command))
        {
            _history.Add(command.Trim());
        }

        _historyIndex = _history.Count;
        var result = await _session.ExecuteAsync(command, CancellationToken.None);

        // Lines the session already streamed through OutputReceived were shown as they arrived;
        // printing the result's copies would double them.
        if (!result.OutputWasStreamed)
        {
            result.OutputLines.ForEach(line => AppendLine(line, OutputKind.Standard));
            result.ErrorLines.ForEach(line => AppendLine(line, OutputKind.Error));
        }

        if (result.IsCancelled)
        {
            AppendLine("Cancelled.", OutputKind.System);
        }

        if (result.IsTimeout)
        {
            AppendLine("Timed out.", OutputKind.System);
        }

        if (result.ExitCode != 0)
        {
            AppendLine("Exit code " + result.ExitCode + ".", OutputKind.System);
        }

        // After each command the prompt, and with it the title, picks up any change of folder.
        UpdatePrompt();
    }

    private async void CompleteInput()
    {
        var completion = await _session.CompleteInputAsync(_input.Text, _input.CaretIndex, CancellationToken.None);
        if (completion is not null)
        {
            _input.Text = completion.Text;
            _input.CaretIndex = completion.CaretIndex;
        }
    }

    private void WalkHistory(int step)
    {
        var index = _historyIndex + step;
        if (index < 0 || index > _history.Count)
        {
            return;
        }

        // One step past the newest entry gives an empty line again.
        _historyIndex = index;
        // With history ["a", "b"] and index 2, Up shows "b" and Up again shows "a", while a third
        // Up is ignored. Down from "b" gives an empty line.
        _input.Text = index < _history.Count ? _history[index] : string.Empty;
        _input.CaretIndex = _input.Text.Length;
    }

    private void OnSessionClosed(string reason)
    {
        AppendLine(reason, OutputKind.System);
        _input.IsReadOnly = true;
    }

    /// <summary>
    /// Shows the session's folder in the prompt; a changed folder changes the title too.
    /// </summary>
    private void UpdatePrompt()
    {
        var prompt = (Kind == ShellKind.PowerShell ? "PS " : string.Empty) + CurrentDirectory + ">";
        // The first call, in the constructor, comes before anything can subscribe, so only later
        // folder changes raise TitleChanged.
        if (prompt != _prompt.Text)
        {
            _prompt.Text = prompt;
            TitleChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void AppendLine(string text, OutputKind kind)
    {
        var line = new Run(text);
        // The brush key is built from the kind's name; OutputKind.Error looks up
        // "OutputErrorBrush".
        line.SetResourceReference(TextElement.ForegroundProperty, "Output" + kind + "Brush");
        _output.Document.Blocks.Add(new Paragraph(line) { Margin = new Thickness(0) });
        _lines.Add(line);
        _output.ScrollToEnd();
    }
}
