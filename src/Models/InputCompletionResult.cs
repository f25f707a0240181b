/*
 * Immutable text-and-caret pair from a completion; null text becomes empty and a negative caret
 * becomes 0.
 */
using System;

namespace ShellFrame.Models
{
    internal sealed class InputCompletionResult
    {
        public InputCompletionResult(string text, int caretIndex)
        {
            Text = text ?? string.Empty;
            CaretIndex = Math.Max(0, caretIndex);
        }

        public string Text { get; private set; }

        public int CaretIndex { get; private set; }
    }
}
