/*
 * Builds the application window in code: a find bar docked above a tab control, with one
 * TerminalWorkspace of split panes in each tab. Shortcuts are caught in the window's
 * PreviewKeyDown before a pane's input box sees them. Each one acts on the window itself (tabs,
 * find bar) or on the selected workspace. Closing a tab pushes a snapshot of its shell kind and
 * folder onto a stack, and Ctrl+Shift+T pops the newest one to reopen it. The window's backdrop
 * and rounded region are applied once the native handle exists, and the region is refreshed
 * whenever the size or state changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShellFrame.Helpers;
using ShellFrame.Models;

namespace ShellFrame.UI;

/// <summary>
/// The dark, rounded main window: a tab a workspace of split panes, the keys that drive them and a
/// find box.
/// </summary>
internal sealed class MainWindow : Window
{
    private const int WindowCornerRadius = 8;

    /// <summary>
    /// With a comma-separated list, WPF falls back to Consolas when Cascadia Mono is missing.
    /// </summary>
    private static readonly FontFamily MonoFont = new FontFamily("Cascadia Mono, Consolas");

    private readonly TabControl _tabs;
    private readonly DockPanel _findBar;
    private readonly TextBox _findBox;
    private readonly TextBlock _findStatus;
    /// <summary>
    /// The last closed tab sits on top, so repeated reopening goes from newest to oldest.
    /// </summary>
    private readonly Stack<WorkspaceSnapshot> _closedTabs = new Stack<WorkspaceSnapshot>();

    public MainWindow()
    {
        Title = "ShellFrame";
        Width = 1100;
        Height = 700;
        Resources.MergedDictionaries.Add(StyleDictionaryLoader.Load());
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");

        _tabs = new TabControl { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        // Switching tabs puts keyboard focus back into that workspace's active pane.
        _tabs.SelectionChanged += (sender, e) => ActiveWorkspace?.FocusActivePane();

        _findBox = new TextBox { Width = 260 };
        _findBox.KeyDown += OnFindKeyDown;
        _findStatus = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _findStatus.SetResourceReference(TextBlock.ForegroundProperty, "OutputSystemBrush");
        _findBar = new DockPanel { Margin = new Thickness(6), Visibility = Visibility.Collapsed };
        DockPanel.SetDock(_findBox, Dock.Left);
        _findBar.Children.Add(_findBox);
        _findBar.Children.Add(_findStatus);

        var layout = new DockPanel();
        DockPanel.SetDock(_findBar, Dock.Top);
        layout.Children.Add(_findBar);
        // Added last, the tab control fills the space the docked find bar leaves.
        layout.Children.Add(_tabs);
        Content = layout;

        // The window always opens with one PowerShell tab.
        AddTab(ShellKind.PowerShell);

        PreviewKeyDown += OnWindowKeyDown;
        SourceInitialized += (sender, e) =>
        {
            // SourceInitialized is the first point at which the native window handle exists.
            WindowBackdrop.Apply(this);
            WindowBackdrop.UpdateWindowRegion(this, WindowCornerRadius);
        };
        SizeChanged += (sender, e) => WindowBackdrop.UpdateWindowRegion(this, WindowCornerRadius);
        StateChanged += (sender, e) => WindowBackdrop.UpdateWindowRegion(this, WindowCornerRadius);
        // Program.Main starts the window transparent so that it never shows half drawn.
        ContentRendered += (sender, e) => Opacity = 1;
        Closed += (sender, e) =>
        {
            // A tab closed through CloseActiveTab was already removed from Items, so its workspace
            // isn't disposed a second time here.
            foreach (TabItem tab in _tabs.Items)
            {
                ((TerminalWorkspace)tab.Content).Dispose();
            }
        };
    }

    private TerminalWorkspace? ActiveWorkspace => (_tabs.SelectedItem as TabItem)?.Content as TerminalWorkspace;

    /// <summary>
    /// Without a folder the workspace opens in the user profile; a reopened tab passes the folder
    /// of its snapshot.
    /// </summary>
    private void AddTab(ShellKind shell, string? directory = null)
    {
        var workspace = new TerminalWorkspace(shell, directory, MonoFont);
        var header = new TabHeaderRefs { TitleText = new TextBlock { Text = workspace.TabTitle } };
        // The tab title follows whichever pane of the workspace is active.
        workspace.ActivePaneChanged += (sender, e) => header.TitleText.Text = workspace.TabTitle;

        var tab = new TabItem { Header = header.TitleText, Content = workspace, Tag = header };
        _tabs.Items.Add(tab);
        _tabs.SelectedItem = tab;
    }

    /// <summary>
    /// Disposes the tab's workspace and keeps its snapshot for reopening; the last tab closes the
    /// window.
    /// </summary>
    private void CloseActiveTab()
    {
        if (_tabs.SelectedItem is not TabItem tab || tab.Content is not TerminalWorkspace workspace)
        {
            return;
        }

        // The snapshot is taken before Dispose, while the workspace still holds its shell and
        // folder.
        _closedTabs.Push(workspace.CreateSnapshot());
        workspace.Dispose();
        _tabs.Items.Remove(tab);
        if (_tabs.Items.Count == 0)
        {
            Close();
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held the key comes as Key.System.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var controlShift = ModifierKeys.Control | ModifierKeys.Shift;
        var altShift = ModifierKeys.Alt | ModifierKeys.Shift;
        var workspace = ActiveWorkspace;

        // Modifiers are compared with ==. Ctrl+W (close tab) and Ctrl+Shift+W (close split) never
        // both match, and a key with extra modifiers held matches nothing.
        if (modifiers == controlShift && key == Key.D1)
        {
            AddTab(ShellKind.PowerShell);
        }
        else if (modifiers == controlShift && key == Key.D2)
        {
            AddTab(ShellKind.Cmd);
        }
        else if (modifiers == ModifierKeys.Control && key == Key.W)
        {
            CloseActiveTab();
        }
        else if (modifiers == controlShift && key == Key.T)
        {
            if (_closedTabs.Count > 0)
            {
                var snapshot = _closedTabs.Pop();
                AddTab(snapshot.ShellKind, snapshot.Directory);
            }
        }
        else if (modifiers == altShift && key == Key.OemMinus)
        {
            // OemMinus is the minus key and OemPlus the plus/equals key, both pressed with
            // Alt+Shift.
            workspace?.SplitActive(Orientation.Horizontal);
        }
        else if (modifiers == altShift && key == Key.OemPlus)
        {
            workspace?.SplitActive(Orientation.Vertical);
        }
        else if (modifiers == controlShift && key == Key.W)
        {
            workspace?.CloseActiveSplit();
        }
        else if (modifiers == ModifierKeys.Alt && (key == Key.Right || key == Key.Left))
        {
            // Alt+Right moves +1 and Alt+Left moves -1 through the panes.
            workspace?.FocusNextPane(key == Key.Right ? 1 : -1);
        }
        else if (modifiers == ModifierKeys.Control && key == Key.F)
        {
            _findBar.Visibility = Visibility.Visible;
            _findBox.SelectAll();
            _findBox.Focus();
        }
        else if (key == Key.Escape && _findBar.Visibility == Visibility.Visible)
        {
            // Escape is taken only while the find bar shows; otherwise it falls through to the
            // pane.
            _findBar.Visibility = Visibility.Collapsed;
            _findStatus.Text = string.Empty;
            workspace?.FocusActivePane();
        }
        else
        {
            // Unmatched keys return before Handled is set, so ordinary typing still reaches the
            // input box.
            return;
        }

        e.Handled = true;
    }

    private void OnFindKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // "== true" turns a missing workspace (null) into "not found". Each further Enter searches
        // on from the last selection.
        var found = ActiveWorkspace?.FindInActivePane(_findBox.Text) == true;
        _findStatus.Text = found ? string.Empty : "Not found.";
        e.Handled = true;
    }
}
