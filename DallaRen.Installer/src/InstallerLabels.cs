using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Globalization;

namespace DallaRen.Installer;

// Translated strings with their controls, so retranslating a live page means assigning new text,
// never rebuilding a tree the page still holds.
internal sealed class InstallerLabels
{
    /// <summary>
    /// Called at registration and again on each Refresh, so it must return the current language's
    /// string.
    /// </summary>
    private readonly Func<string, string> text;

    public InstallerLabels(Func<string, string> text) => this.text = text;

    /// <summary>
    /// These lists only grow. Every registered control stays referenced as long as this object
    /// lives.
    /// </summary>
    public List<(ContentControl Control, string Key)> Labels { get; } = [];
    public List<(TextBlock Block, string Key)> Texts { get; } = [];
    public List<(FrameworkElement Control, string Key)> Fields { get; } = [];

    public static TextBlock Wrapped(double size = 14)
    {
        TextBlock text = InstallerTheme.Text("", false);
        text.FontSize = size;
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    // Register a translated string onto a header or button.
    public void Label(ContentControl control, string key)
    {
        Labels.Add((control, key));
        // Replaces any existing content with the translated string.
        control.Content = text(key);
    }

    // Returns the wrapped paragraph it added to the parent.
    public TextBlock Note(Panel parent, string key, double size = 14)
    {
        TextBlock block = Wrapped(size);
        Texts.Add((block, key));
        block.Text = text(key);
        parent.Children.Add(block);
        return block;
    }

    public TextBlock Heading(Panel parent, string key)
    {
        TextBlock block = InstallerTheme.Heading(text(key), 18);
        Texts.Add((block, key));
        parent.Children.Add(block);
        return block;
    }

    // Register a translated string onto a field and its accessible name.
    public void Field(Panel parent, string key, FrameworkElement control)
    {
        // The visible paragraph is tracked in Texts and the field's accessible name in Fields, so
        // both follow a language change.
        Note(parent, key);
        parent.Children.Add(control);
        Fields.Add((control, key));
        // The accessible name matches the visible label text.
        AutomationProperties.SetName(control, text(key));
    }

    // A disclosure headed by the translated string, stretched to its host's width.
    public Expander Details(string key, FrameworkElement content)
    {
        TextBlock block = Wrapped();
        // Tracked like a note, so the expander header retranslates without rebuilding the
        // expander.
        Texts.Add((block, key));
        block.Text = text(key);
        return new Expander
        {
            Header = block,
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Sets control properties, so it must run on the controls' UI thread. A control registered
    /// twice is simply assigned twice.
    /// </summary>
    public void Refresh()
    {
        foreach ((ContentControl control, string key) in Labels)
        {
            control.Content = text(key);
        }

        foreach ((TextBlock block, string key) in Texts)
        {
            block.Text = text(key);
        }

        foreach ((FrameworkElement control, string key) in Fields)
        {
            AutomationProperties.SetName(control, text(key));
        }
    }
}
