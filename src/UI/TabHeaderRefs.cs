/*
 * Holds one settable TextBlock reference and has no logic of its own.
 */
using System.Windows.Controls;

namespace ShellFrame.UI
{
    internal sealed class TabHeaderRefs
    {
        public TextBlock TitleText { get; set; }
    }
}
