/*
 * Lays out terminal panes as a binary tree inside this grid. Each leaf wraps one TerminalPane, and
 * each branch owns a three-cell grid with its children in cells 0 and 2 and a splitter in cell 1.
 * SplitActive replaces the active leaf with a branch holding it plus a new pane, and
 * CloseActiveSplit disposes the active pane and moves its sibling into the parent branch's place.
 * Pane Activated events pick the active leaf, and ActivePaneChanged fires on every activation and
 * on title changes of the active pane. Dispose unwires and disposes every pane.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ShellFrame.Models;

namespace ShellFrame.UI;

internal sealed class TerminalWorkspace : Grid, IDisposable
{
    private readonly FontFamily _monoFont;
    private readonly string _initialDirectory;
    private Node? _root;
    private LeafNode? _activeLeaf;
    private bool _isDisposed;

    public TerminalWorkspace(ShellKind initialShell, string initialDirectory, FontFamily monoFont)
    {
        _monoFont = monoFont;
        // A blank or whitespace directory falls back to the user profile, and CreatePane later
        // reuses this value as its own fallback.
        _initialDirectory = string.IsNullOrWhiteSpace(initialDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : initialDirectory;

        var pane = CreatePane(initialShell, _initialDirectory);
        var leaf = new LeafNode { Pane = pane };
        _root = leaf;
        // The root node's view is the only child of this grid; ReplaceNode clears and refills
        // Children when the root changes.
        Children.Add(leaf.View);
        SetActiveLeaf(leaf);
    }

    public event EventHandler? ActivePaneChanged;

    /// <summary>
    /// Falls back to "Terminal" when no leaf is active, for example after Dispose.
    /// </summary>
    public string TabTitle => _activeLeaf?.Pane.TabTitle ?? "Terminal";

    public TerminalPane? ActivePane => _activeLeaf?.Pane;

    public WorkspaceSnapshot CreateSnapshot()
    {
        // With no active pane, the snapshot defaults to PowerShell in the initial directory.
        return _activeLeaf?.Pane is null
            ? new WorkspaceSnapshot(ShellKind.PowerShell, _initialDirectory)
            : new WorkspaceSnapshot(_activeLeaf.Pane.Kind, _activeLeaf.Pane.CurrentDirectory);
    }

    public void FocusActivePane()
    {
        _activeLeaf?.Pane.FocusInput();
    }

    public bool FindInActivePane(string query)
    {
        // A null active leaf gives null, which the comparison turns into false.
        return _activeLeaf?.Pane.FindAndSelectText(query) == true;
    }

    public bool FocusNextPane(int delta)
    {
        var leaves = new List<LeafNode>();
        // Leaves come out depth-first, First before Second, so the cycle runs from top or left
        // panes to bottom or right ones.
        CollectLeaves(_root, leaves);

        if (leaves.Count < 2)
        {
            return false;
        }

        var currentIndex = leaves.FindIndex(leaf => ReferenceEquals(leaf, _activeLeaf));
        // An active leaf missing from the tree is treated as index 0.
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        var nextIndex = currentIndex + delta;
        // Both loops wrap any delta into range: with 3 leaves, index 0 and delta -1 gives -1, then
        // 2; index 2 and delta 4 gives 6, then 3, then 0.
        while (nextIndex < 0)
        {
            nextIndex += leaves.Count;
        }

        while (nextIndex >= leaves.Count)
        {
            nextIndex -= leaves.Count;
        }

        SetActiveLeaf(leaves[nextIndex]);
        FocusActivePane();
        return true;
    }

    public bool SplitActive(Orientation orientation)
    {
        if (_activeLeaf is null)
        {
            return false;
        }

        var currentLeaf = _activeLeaf;
        // The new pane copies the active pane's shell kind and current directory.
        var newPane = CreatePane(currentLeaf.Pane.Kind, currentLeaf.Pane.CurrentDirectory);
        var newLeaf = new LeafNode { Pane = newPane };
        var branch = CreateBranch(orientation, currentLeaf, newLeaf);

        // CreateBranch must run first because ReplaceNode still reads the old leaf's Parent and
        // Slot, which it then rewrites to point into the new branch.
        ReplaceNode(currentLeaf, branch);
        SetActiveLeaf(newLeaf);
        FocusActivePane();
        return true;
    }

    public bool CloseActiveSplit()
    {
        // A root leaf has no parent, so the last remaining pane is never closed here.
        if (_activeLeaf?.Parent is null)
        {
            return false;
        }

        var leaf = _activeLeaf;
        var parent = leaf.Parent;
        var sibling = ReferenceEquals(parent.First, leaf) ? parent.Second : parent.First;
        // Focus moves to the first leaf, depth-first, of the sibling subtree, which may itself be
        // a branch.
        var replacementLeaf = FindFirstLeaf(sibling);

        // Unwiring before disposal stops the closed pane's events from reaching this workspace.
        UnwirePane(leaf.Pane);
        leaf.Pane.Dispose();
        // The sibling takes the parent branch's place and the parent's host grid drops out of the
        // tree; if the parent was the root, the sibling becomes the new root.
        ReplaceNode(parent, sibling);

        SetActiveLeaf(replacementLeaf);
        FocusActivePane();
        return true;
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        DisposeNode(_root);
        _root = null;
        _activeLeaf = null;
    }

    private TerminalPane CreatePane(ShellKind shell, string initialDirectory)
    {
        var pane = new TerminalPane(shell, string.IsNullOrWhiteSpace(initialDirectory) ? _initialDirectory : initialDirectory, _monoFont)
        {
            Margin = new Thickness(6)
        };

        // Every pane is wired here, so each removal must pass it through UnwirePane.
        pane.Activated += OnPaneActivated;
        pane.TitleChanged += OnPaneTitleChanged;
        return pane;
    }

    private void UnwirePane(TerminalPane? pane)
    {
        if (pane is null)
        {
            return;
        }

        pane.Activated -= OnPaneActivated;
        pane.TitleChanged -= OnPaneTitleChanged;
    }

    private BranchNode CreateBranch(Orientation orientation, LeafNode firstLeaf, LeafNode secondLeaf)
    {
        var host = new Grid
        {
            Background = Brushes.Transparent
        };

        // A WPF element can have only one visual parent, so both views leave their current panel
        // before joining the host.
        DetachView(firstLeaf.View);
        DetachView(secondLeaf.View);

        // Horizontal stacks the panes in rows, top and bottom; Vertical puts them side by side in
        // columns. Rows or columns 0 and 2 share space equally, and the auto-sized middle cell
        // holds the splitter.
        if (orientation == Orientation.Horizontal)
        {
            host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Inner margins are 3 on each side, so the gap at the splitter matches the outer 6.
            firstLeaf.Pane.Margin = new Thickness(6, 6, 6, 3);
            secondLeaf.Pane.Margin = new Thickness(6, 3, 6, 6);

            Grid.SetRow(firstLeaf.View, 0);
            Grid.SetRow(secondLeaf.View, 2);
            host.Children.Add(firstLeaf.View);
            host.Children.Add(CreateSplitter(orientation));
            host.Children.Add(secondLeaf.View);
        }
        else
        {
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            firstLeaf.Pane.Margin = new Thickness(6, 6, 3, 6);
            secondLeaf.Pane.Margin = new Thickness(3, 6, 6, 6);

            Grid.SetColumn(firstLeaf.View, 0);
            Grid.SetColumn(secondLeaf.View, 2);
            host.Children.Add(firstLeaf.View);
            host.Children.Add(CreateSplitter(orientation));
            host.Children.Add(secondLeaf.View);
        }

        return new BranchNode
        {
            Orientation = orientation,
            Host = host,
            First = firstLeaf,
            Second = secondLeaf
        };
    }

    private static GridSplitter CreateSplitter(Orientation orientation)
    {
        var splitter = new GridSplitter
        {
            Background = new SolidColorBrush(Color.FromArgb(0x6E, 0x4C, 0x62, 0x7E)),
            ShowsPreview = true
        };

        if (orientation == Orientation.Horizontal)
        {
            splitter.Height = 6;
            splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            splitter.VerticalAlignment = VerticalAlignment.Center;
            // PreviousAndNext resizes the star cells 0 and 2 on either side of the splitter's cell
            // 1.
            splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
            splitter.ResizeDirection = GridResizeDirection.Rows;
            splitter.Margin = new Thickness(12, 0, 12, 0);
            Grid.SetRow(splitter, 1);
        }
        else
        {
            splitter.Width = 6;
            splitter.HorizontalAlignment = HorizontalAlignment.Center;
            splitter.VerticalAlignment = VerticalAlignment.Stretch;
            splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
            splitter.ResizeDirection = GridResizeDirection.Columns;
            splitter.Margin = new Thickness(0, 12, 0, 12);
            Grid.SetColumn(splitter, 1);
        }

        return splitter;
    }

    private void ReplaceNode(Node oldNode, Node replacement)
    {
        if (oldNode is null || replacement is null)
        {
            return;
        }

        // Root case: the replacement may still sit inside the old root's host when a split is
        // closed, so it is detached before this grid's children are replaced.
        if (oldNode.Parent is null)
        {
            DetachView(replacement.View);
            Children.Clear();
            _root = replacement;
            replacement.Parent = null;
            replacement.Slot = 0;
            // In the split case this re-parents the old leaf to the new branch, giving it slot 0.
            EnsureBranchChildLinks(replacement);
            Children.Add(replacement.View);
            return;
        }

        // The parent is captured before EnsureBranchChildLinks can overwrite oldNode.Parent.
        var parent = oldNode.Parent;
        if (ReferenceEquals(parent.First, oldNode))
        {
            parent.First = replacement;
        }
        else
        {
            parent.Second = replacement;
        }

        replacement.Parent = parent;
        // The slot must be copied before EnsureBranchChildLinks runs, since in a split oldNode is
        // a child of replacement and gets reset to slot 0.
        replacement.Slot = oldNode.Slot;
        EnsureBranchChildLinks(replacement);

        // When a split is closed, the sibling still sits in the removed branch's host and has to
        // leave it before joining the parent's host.
        DetachView(replacement.View);
        parent.Host.Children.Remove(oldNode.View);
        AddNodeToBranch(parent, replacement);
    }

    private static void EnsureBranchChildLinks(Node? node)
    {
        if (node is not BranchNode branch)
        {
            return;
        }

        if (branch.First is not null)
        {
            branch.First.Parent = branch;
            // Slots 0 and 2 match the star rows or columns; slot 1 belongs to the splitter.
            branch.First.Slot = 0;
        }

        if (branch.Second is not null)
        {
            branch.Second.Parent = branch;
            branch.Second.Slot = 2;
        }
    }

    private static void AddNodeToBranch(BranchNode branch, Node node)
    {
        if (branch.Orientation == Orientation.Horizontal)
        {
            // Slot serves as the row index for horizontal branches and the column index for
            // vertical ones.
            Grid.SetRow(node.View, node.Slot);
        }
        else
        {
            Grid.SetColumn(node.View, node.Slot);
        }

        branch.Host.Children.Add(node.View);
    }

    private static void DetachView(UIElement view)
    {
        // Only a Panel parent is handled; a view with no parent or with another parent is left
        // alone.
        if (VisualTreeHelper.GetParent(view) is Panel panel)
        {
            panel.Children.Remove(view);
        }
    }

    private void OnPaneActivated(object? sender, EventArgs e)
    {
        if (sender is not TerminalPane pane)
        {
            return;
        }

        // The whole tree is searched; an event from a pane not in the tree is ignored.
        var leaf = FindLeafByPane(_root, pane);
        if (leaf is not null)
        {
            SetActiveLeaf(leaf);
        }
    }

    private void OnPaneTitleChanged(object? sender, EventArgs e)
    {
        // Title changes from panes that are not active raise nothing.
        if (_activeLeaf is not null && ReferenceEquals(sender, _activeLeaf.Pane))
        {
            ActivePaneChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SetActiveLeaf(LeafNode? leaf)
    {
        if (leaf is null)
        {
            return;
        }

        _activeLeaf = leaf;
        // The event fires even when the same leaf is activated again.
        ActivePaneChanged?.Invoke(this, EventArgs.Empty);
    }

    private static LeafNode? FindFirstLeaf(Node? node)
    {
        return node switch
        {
            null => null,
            LeafNode leaf => leaf,
            BranchNode branch => FindFirstLeaf(branch.First) ?? FindFirstLeaf(branch.Second),
            _ => null
        };
    }

    private static LeafNode? FindLeafByPane(Node? node, TerminalPane? pane)
    {
        if (pane is null)
        {
            return null;
        }

        return node switch
        {
            null => null,
            LeafNode leaf when ReferenceEquals(leaf.Pane, pane) => leaf,
            BranchNode branch => FindLeafByPane(branch.First, pane) ?? FindLeafByPane(branch.Second, pane),
            _ => null
        };
    }

    private static void CollectLeaves(Node? node, IList<LeafNode> leaves)
    {
        if (node is null || leaves is null)
        {
            return;
        }

        if (node is LeafNode leaf)
        {
            leaves.Add(leaf);
            return;
        }

        if (node is BranchNode branch)
        {
            CollectLeaves(branch.First, leaves);
            CollectLeaves(branch.Second, leaves);
        }
    }

    /// <summary>
    /// Walks the tree, unwiring and disposing each pane; branches only recurse.
    /// </summary>
    private void DisposeNode(Node? node)
    {
        if (node is null)
        {
            return;
        }

        if (node is LeafNode leaf)
        {
            UnwirePane(leaf.Pane);
            leaf.Pane.Dispose();
            return;
        }

        if (node is BranchNode branch)
        {
            DisposeNode(branch.First);
            DisposeNode(branch.Second);
        }
    }

    /// <summary>
    /// Parent is null only for the root, and Slot is the node's row or column index in its parent's
    /// host.
    /// </summary>
    private abstract class Node
    {
        public BranchNode? Parent { get; set; }

        public int Slot { get; set; }

        public abstract UIElement View { get; }
    }

    private sealed class LeafNode : Node
    {
        /// <summary>
        /// Set in every object initializer; the default! only silences the nullable warning.
        /// </summary>
        public TerminalPane Pane { get; set; } = default!;

        public override UIElement View => Pane;
    }

    private sealed class BranchNode : Node
    {
        public Orientation Orientation { get; set; }

        /// <summary>
        /// Host holds First's view, a splitter, then Second's view, in that child order.
        /// </summary>
        public Grid Host { get; set; } = default!;

        public Node First { get; set; } = default!;

        public Node Second { get; set; } = default!;

        public override UIElement View => Host;
    }
}
