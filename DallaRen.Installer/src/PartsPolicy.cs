/*
 * Pure layout, styling and naming rules for installer UI parts, covering dialog button plans, size
 * clamps, tile columns, step and tile labels, tab positions and colour contrast. No state is kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DallaRen.Installer;

internal static class PartsPolicy {
    public const string DialogNeutralStyle = "LabDialogNeutral";
    public const string DialogPrimaryStyle = "LabDialogPrimary";
    public const string DialogDangerStyle = "LabDialogDanger";
    public const double ButtonChrome = 30;
    public const double ChevronColumn = 16;

    /// <summary>
    /// Any unlisted kind throws. Confirm alone defaults to Primary and does not focus Close on
    /// open, and Info alone has no primary button.
    /// </summary>
    public static DialogPlan Dialog(DialogKind kind) =>
        kind switch {
            DialogKind.Info => new(DialogNeutralStyle, DialogNeutralStyle, DialogNeutralStyle, DialogDefault.None, true, false),
            DialogKind.Confirm => new(DialogPrimaryStyle, DialogNeutralStyle, DialogNeutralStyle, DialogDefault.Primary, false, true),
            DialogKind.ConfirmSafe => new(DialogPrimaryStyle, DialogNeutralStyle, DialogNeutralStyle, DialogDefault.Close, true, true),
            DialogKind.Destructive => new(DialogDangerStyle, DialogNeutralStyle, DialogNeutralStyle, DialogDefault.None, true, true),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

    /// <summary>
    /// Leaves 180 units for chrome but never goes below 96, so a window 200 high gives 96.
    /// </summary>
    public static double DialogContentMaxHeight(double windowHeight) => Math.Max(96, windowHeight - 180);

    /// <summary>
    /// Clamped to 0–480, so 600 gives 480 and 50 gives 0.
    /// </summary>
    public static double DialogContentWidth(double windowWidth) => Math.Max(0, Math.Min(480, windowWidth - 80));

    /// <summary>
    /// Starts at 144 and widens to fit the widest label. A 120.3 label gives 121+30=151, and a menu
    /// label of 100 gives 100+30+32=162.
    /// </summary>
    public static double CommandColumnWidth(IEnumerable<double> labelWidths, IEnumerable<double> menuLabelWidths) {
        double width = 144;
        foreach (double label in labelWidths)
            width = Math.Max(width, Math.Ceiling(label) + ButtonChrome);
        foreach (double label in menuLabelWidths)
            width = Math.Max(width, Math.Ceiling(label) + ButtonChrome + 32);
        return width;
    }

    /// <summary>
    /// Two columns only when there are at least two tiles and the pane is 580 or wider.
    /// </summary>
    public static int TileColumns(double paneWidth, int tiles) =>
        tiles < 2 || paneWidth < 580 ? 1 : 2;

    public static string RowButtonId(string entryKey, string action) => $"row:{entryKey}:{action}";

    public static bool FactLabelAbove(double rowWidth) => rowWidth < 360;
    public static double FactLabelMaxWidth(double rowWidth) => Math.Floor(rowWidth * 0.4);

    /// <summary>
    /// The index is passed 1-based as {0}, with count, label and state as {1}–{3}.
    /// </summary>
    public static string StepName(string format, int index, int count, string label, string state) =>
        string.Format(CultureInfo.CurrentCulture, format, index + 1, count, label, state);

    public static bool StepShowsLabel(StepState state, double toolbarWidth) =>
        state is StepState.Current or StepState.Failed
        || !FramePolicy.CompactHeader(toolbarWidth);

    public static string StepGlyph(StepState state) => state switch {
        StepState.Done => "\uE73E",
        StepState.Failed => "\uE711",
        _ => "",
    };

    /// <summary>
    /// An empty state yields the title alone. Otherwise " → " in the state is replaced by
    /// versionChange.
    /// </summary>
    public static string TileName(string title, string state, string versionChange) =>
        state.Length == 0 ? title : $"{title}, {state.Replace(" → ", versionChange, StringComparison.Ordinal)}";

    public static string CommandHelp(string environment) => environment;

    public static bool TabSelectionClicks(bool selected, bool enabled) => enabled && !selected;

    /// <summary>
    /// Place is the 1-based position among visible tabs, or 0 if this tab is hidden. For
    /// [true,false,true], index 2 gives (2,2).
    /// </summary>
    public static (int Place, int Count) TabPlace(IReadOnlyList<bool> tabVisible, int index) {
        int visible = tabVisible.Count(session => session);
        int place = tabVisible.Take(index + 1).Count(session => session);
        return (tabVisible[index] ? place : 0, visible);
    }

    /// <summary>
    /// An empty visible label always counts as covered.
    /// </summary>
    public static bool NameCoversLabel(string name, string visible) =>
        visible.Length == 0 || name.Contains(visible, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The result is at least 1 and does not depend on argument order. Black against white gives
    /// 1.05/0.05 = 21.
    /// </summary>
    public static double Contrast((byte R, byte G, byte B) first, (byte R, byte G, byte B) second) {
        double a = Luminance(first);
        double b = Luminance(second);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// An orphan is a single-character or empty last line after at least one other line.
    /// </summary>
    public static bool LastLineIsOrphan(int lastLineLength, int lines) => lines > 1 && lastLineLength < 2;

    /// <summary>
    /// Linearizes one 0–255 channel before weighting in Luminance.
    /// </summary>
    internal static double Channel(byte value) {
        double c = value / 255.0;
        return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    internal static double Luminance((byte R, byte G, byte B) c) =>
        0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
}
