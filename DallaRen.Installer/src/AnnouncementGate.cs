namespace DallaRen.Installer;

/// <summary>
/// Remembers the last announced value per key, so a screen reader hears a line once per real
/// change rather than on every repaint.
/// </summary>
internal sealed class AnnouncementGate
{
    readonly Dictionary<string, (string Value, bool Important)> last = new();

    /// <summary>
    /// True when the value (or its importance) differs from the last one recorded for the key, and
    /// records it. An empty value is never news.
    /// </summary>
    public bool Changed(string key, string value, bool important = false)
    {
        if (last.TryGetValue(key, out var seen) ? seen == (value, important) : value.Length == 0) return false;
        last[key] = (value, important);
        return true;
    }

    /// <summary>Forgets every key, so the next values are announced again (a new task or operation).</summary>
    public void Reset() => last.Clear();
}
