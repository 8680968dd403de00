using System.Globalization;

namespace DallaRen.Installer;

/// How a span of time and a point in time read on a progress page.
public static class DurationText {
    /// Minutes and seconds, with the hours in front once the span reaches one
    /// hour. A negative span reads as zero.
    public static string Format(TimeSpan value) {
        if (value < TimeSpan.Zero) { value = TimeSpan.Zero; }
        // TotalHours is used rather than Hours so that a span beyond a day keeps counting hours.
        // For example, 26 h 5 min 3 s reads "26:05:03", while 59 min 59 s reads "59:59". Fractions
        // of a second are dropped.
        return value.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(long)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{value.Minutes:00}:{value.Seconds:00}");
    }

    /// <inheritdoc cref="Clock(DateTimeOffset, DateTimeOffset)"/>
    public static string Clock(DateTimeOffset value) => Clock(value, DateTimeOffset.Now);

    /// A clock reading for a progress step's completion time: <c>HH:mm</c>
    /// today, adding <c>MM-dd</c> on another calendar day of the same year,
    /// and <c>yyyy-MM-dd HH:mm</c> otherwise. Read against the local clock
    /// when <paramref name="now"/> is omitted.
    public static string Clock(DateTimeOffset value, DateTimeOffset now) {
        var local = value.ToLocalTime();
        // Both times are taken to local time before their dates are compared, so the day boundary
        // is the machine's, not that of the offset value carries.
        var today = now.ToLocalTime().Date;
        var pattern = local.Date == today ? "HH:mm"
            : local.Year == today.Year ? "MM-dd HH:mm"
            : "yyyy-MM-dd HH:mm";
        // Invariant culture keeps the separators fixed whatever the user's locale.
        return local.ToString(pattern, CultureInfo.InvariantCulture);
    }
}
