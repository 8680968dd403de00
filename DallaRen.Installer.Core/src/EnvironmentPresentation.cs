using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>User-facing Home vocabulary derived from the existing target and environment model.</summary>
public static class EnvironmentPresentation
{
    /// <summary>
    /// An entry counts as local only when its transport is exactly "wsl"; every other transport is
    /// treated as remote.
    /// </summary>
    private static bool IsLocal(JsonElement target) =>
        MaintenancePresentation.Text(target, "transport") == "wsl";

    /// <summary>Transport label used only inside an entry's connection details; local entries
    /// keep the operating-system registry name as their Home title.</summary>
    public static string TargetLabel(JsonElement target, Func<string, string> text) =>
        IsLocal(target) ? text("installerEditorWSL") : EnvironmentCatalog.DisplayTarget(target);

    public static string Where(JsonElement target, Func<string, string> text, bool fullAddress = false)
    {
        if (IsLocal(target)) return text("installerEditorWSL");
        var user = MaintenancePresentation.Text(target, "user");
        var host = user.Length > 0 ? user + "@" + MaintenancePresentation.Text(target, "host") : MaintenancePresentation.Text(target, "host");
        var port = MaintenancePresentation.Text(target, "port");
        // The port is hidden when it is empty, "0" or "22", unless fullAddress is set, and empty
        // or "0" shows as 22. For example, port "" gives "u@h" or, with fullAddress, "u@h:22";
        // port "2222" gives "u@h:2222".
        return fullAddress || port is not ("" or "0" or "22") ? host + ":" + (port is "" or "0" ? "22" : port) : host;
    }

    /// <summary>Calm, unique flow destination used only after the operator confirms it.</summary>
    public static string FlowTarget(JsonElement target, string name, Func<string, string> text, bool fullAddress = false)
    {
        var where = Where(target, text, fullAddress);
        var expected = (name?.Trim() ?? "");
        // The name is dropped when it is blank or only repeats either address form, the display
        // target, or the localized default local name. Otherwise the result is "name · where".
        return expected.Length == 0
            || expected.Equals(where, StringComparison.OrdinalIgnoreCase)
            || expected.Equals(Where(target, text, !fullAddress), StringComparison.OrdinalIgnoreCase)
            || expected.Equals(EnvironmentCatalog.DisplayTarget(target), StringComparison.OrdinalIgnoreCase)
            || (IsLocal(target) && expected == text("installerHomeDefaultLocalName"))
            ? where : expected + " · " + where;
    }

    /// <summary>
    /// A blank entry falls back to the same default title that RowTitle and FlowTarget recognise,
    /// so such names are not shown twice.
    /// </summary>
    public static string NewEntryName(JsonElement target, string entered, Func<string, string> text) =>
        string.IsNullOrWhiteSpace(entered)
            ? IsLocal(target) ? text("installerHomeDefaultLocalName") : EnvironmentCatalog.DisplayTarget(target)
            : entered.Trim();

    public static string NameHintKey(string transport) =>
        transport == "ssh" ? "installerEditorTargetNameHintRemote" : "installerEditorTargetNameHint";

    /// <summary>Shows the default local target under the localized default environment title.</summary>
    public static string RowTitle(EnvironmentEntry entry, Func<string, string> text) =>
        IsLocal(entry.Target) && entry.Name == EnvironmentCatalog.DisplayTarget(entry.Target)
            ? text("installerHomeDefaultLocalName") : entry.Name;
}
