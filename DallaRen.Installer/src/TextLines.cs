/*
 * Estimates how many lines a wrapped TextBlock occupies and how many characters sit on its last
 * line, by measuring the block again with substituted text and restoring the original text after
 * each measurement.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace DallaRen.Installer;

internal static class TextLines
{
    public static (int Lines, int Orphan) Of(TextBlock block)
    {
        var text = block.Text;
        // Empty text returns (0, 0). A block that has not been measured yet counts as one line
        // holding all of its text.
        if (text.Length == 0 || block.ActualWidth <= 0)
            return (text.Length == 0 ? 0 : 1, text.Length);
        // The horizontal margins are added back because Measure receives the available size
        // including the margin.
        var width = block.ActualWidth + block.Margin.Left + block.Margin.Right;
        var singleHeight = Height(block, "A", double.PositiveInfinity);
        // The line count is the rendered height divided by the height of one line. For example, 62
        // / 20.5 ≈ 3.02 rounds to 3.
        var total = Math.Max(1, (int)Math.Round(block.ActualHeight / singleHeight));
        if (total == 1) return (1, text.Length);
        // The loop scans backward for the last break point whose prefix still fits in total-1
        // lines, within 0.5 of tolerance. The trimmed remainder after that point is the orphan
        // length.
        for (var end = text.Length - 1; end > 0; end--)
        {
            if (!IsBreak(text, end)) continue;
            if (Height(block, text[..end], width) > (total - 1) * singleHeight + 0.5) continue;
            return (total, text[end..].Trim().Length);
        }
        return (total, text.Length);
    }

    private static bool IsBreak(string text, int end)
    {
        // A break is allowed after whitespace, or next to any character at or above U+2E80.
        return char.IsWhiteSpace(text[end - 1]) || IsWide(text[end - 1]) || IsWide(text[end]);
    }

    private static bool IsWide(char value)
        => value >= '\u2E80';

    private static double Height(TextBlock block, string text, double width)
    {
        var original = block.Text;
        try
        {
            block.Text = text;
            block.Measure(new(width, double.PositiveInfinity));
            return block.DesiredSize.Height - block.Margin.Top - block.Margin.Bottom;
        }
        finally
        {
            block.Text = original;
            // Invalidating after the restore makes the next layout pass measure the original text
            // again.
            block.InvalidateMeasure();
        }
    }
}
