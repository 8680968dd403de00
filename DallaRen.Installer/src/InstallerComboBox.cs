using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

// The combo field with its popup border restyled: 8px corners, a 1px border, no padding.
internal sealed class InstallerComboBox : ComboBox
{
    public InstallerComboBox()
    {
        // The built-in ComboBox template is used; without this the control would look up a
        // template keyed to its own type.
        DefaultStyleKey = typeof(ComboBox);
        Style = ((Style)Application.Current.Resources["InstallerSelectStyle"]);
        // The popup border is restyled on every open, not only when the template is applied.
        DropDownOpened += (_, _) => StylePopup();
    }

    /// <summary>The selected item's string tag, or the fallback when none is selected.</summary>
    public string Selected(string fallback) => (SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Restyled on each template and again on each open.
        StylePopup();
    }

    // Reentrant; a template without the popup border is left alone.
    private void StylePopup()
    {
        // Before a template is applied there is no such part, so this returns quietly.
        if (GetTemplateChild("PopupBorder") is not Border border)
        {
            return;
        }

        border.CornerRadius = new CornerRadius(8);
        border.BorderThickness = new Thickness(1);
        border.Padding = new Thickness(0);
    }
}
