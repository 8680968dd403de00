using System.Globalization;

namespace DallaRen.Installer;

/// How a measured size is carried onto a count of bytes.
public enum SizeRounding {
    /// <summary>
    /// Half away from zero.
    /// </summary>
    Nearest,
    /// Ceiling.
    Up,
    /// <summary>
    /// Floor.
    /// </summary>
    Down,
}

/// The installer's one notation for a size, binary (<c>1 KB = 1024 B</c>)
/// throughout.
public static class ByteSize {
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// A measured size, one decimal below ten of a unit, trailing <c>.0</c>
    /// omitted. Rounds half away from zero: the rounded number crosses into
    /// the next unit before it is written.
    public static string Format(double bytes) {
        if (!double.IsFinite(bytes) || bytes < 0) { bytes = 0; }
        var value = bytes;
        var unit = 0;
        // The test rounds at the precision that will be written, so 1023.6 bytes reads "1 KB"
        // rather than "1024 B".
        while (unit < Units.Length - 1 && Math.Round(value, unit == 0 || value >= 10 ? 0 : 1, MidpointRounding.AwayFromZero) >= 1024) {
            value /= 1024;
            unit++;
        }
        // For example, 512 reads "512 B", 1536 reads "1.5 KB" and 15360 reads "15 KB".
        return unit == 0
            ? Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + " B"
            : (value < 10 ? Math.Round(value, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture) : Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture))
                + " " + Units[unit];
    }

    /// A size with one fraction digit, or whole bytes below <c>1 KB</c>.
    /// <c>rounding</c> picks which way the last digit rounds; a value that
    /// rounds onto 1024 of a unit crosses into the next unit before it is
    /// written. Non-finite or negative input reads as zero.
    public static string Precise(double bytes, SizeRounding rounding = SizeRounding.Nearest) {
        if (!double.IsFinite(bytes) || bytes < 0) { bytes = 0; }
        if (bytes < 1024) {
            var whole = rounding switch {
                SizeRounding.Up => Math.Ceiling(bytes),
                SizeRounding.Down => Math.Floor(bytes),
                _ => Math.Round(bytes, MidpointRounding.AwayFromZero),
            };
            return whole.ToString("0", CultureInfo.InvariantCulture) + " B";
        }
        // The cap is 2^95, inside decimal's range, so the cast cannot overflow. Decimal keeps the
        // tenths exact.
        var value = bytes >= 39614081257132168796771975168d ? 39614081257132168796771975168m : (decimal)bytes;
        var unit = 0;
        // TB is the last unit, so a larger size stays in TB at more than 1024.
        while (unit < Units.Length - 1 && value >= 1024m) {
            value /= 1024m;
            unit++;
        }
        var tenths = value * 10;
        // For example, 1025 B is about 1.00098 KB, which writes "1.1 KB" with Up and "1.0 KB" with
        // Down or Nearest.
        tenths = rounding switch {
            SizeRounding.Up => Math.Ceiling(tenths),
            SizeRounding.Down => Math.Floor(tenths),
            _ => Math.Round(tenths, MidpointRounding.AwayFromZero),
        };
        // The value is below 1024 here, so rounding reaches at most 10240 tenths, and that becomes
        // exactly 10 tenths of the next unit. So 1023.96 KB reads "1.0 MB".
        if (tenths >= 10240m && unit < Units.Length - 1) {
            tenths = Math.Ceiling(tenths / 1024m);
            unit++;
        }
        // "0.0" keeps a zero fraction digit, unlike Format: 1024 B reads "1.0 KB".
        return (tenths / 10).ToString("0.0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
