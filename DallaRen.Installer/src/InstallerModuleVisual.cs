/*
 * Gives installer modules an icon glyph and a brush resource key, then turns a module checkbox
 * into a tile by applying a shared style and passing these visuals, with the caller's text blocks,
 * to InstallerParts.Attach.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Text;

namespace DallaRen.Installer;

internal static class InstallerModuleVisual
{
    /// <summary>
    /// Ids not listed get the fallback glyph, so "chemical-registry" has its own brush but the
    /// default icon.
    /// </summary>
    internal static string Glyph(string id) => id switch
    {
        "alchemist" => "\uE8F2",
        "server" => "\uE71D",
        "client" => "\uE8DA",
        "device-service" => "\uE713",
        "speech" => "\uE720",
        "literature-parser" => "\uE8A5",
        "web-search" => "\uE909",
        _ => "\uE8F1"
    };

    /// <summary>
    /// Returns a resource key name rather than a brush; unlisted ids become blue.
    /// </summary>
    internal static string Brush(string id) => id switch
    {
        "speech" => "LabModulePurpleBrush",
        "literature-parser" => "LabModuleOrangeBrush",
        "chemical-registry" => "LabModuleGreenBrush",
        _ => "LabModuleBlueBrush"
    };

    public static CheckBox Attach(CheckBox choice, string id, TextBlock description, TextBlock state)
    {
        choice.Style = (Style)Application.Current.Resources["InstallerModuleStyle"];
        choice.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Returns the same checkbox, so callers can build and attach in one expression.
        InstallerParts.Attach(choice, new InstallerParts.TileVisual(Glyph(id), Brush(id), description, state));
        return choice;
    }
}
