/*
 * Turns raw bytes from logs and console output into text, choosing the encoding from a byte order
 * mark, a UTF-16 heuristic or a name the caller gives, and reports the name it used. DecodeConsole
 * tries strict UTF-8 first and falls back to the OEM code page. WithoutNul strips NUL characters
 * but rejects text in which many single NULs sit between other characters.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DallaRen.Installer;

public sealed class DiagnosticRedactionException : Exception {
    public DiagnosticRedactionException(string code) : base(code) { Code = code; }
    public string Code { get; }
}

public static class DiagnosticTextCodec {
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    [DllImport("kernel32.dll")] private static extern uint GetOEMCP();

    public static (string Text, string Encoding) Decode(ReadOnlySpan<byte> bytes) {
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return (Encoding.UTF8.GetString(bytes[3..]), "utf-8-bom");
        if (bytes.StartsWith(new byte[] { 0xFF, 0xFE })) return (Encoding.Unicode.GetString(bytes[2..]), "utf-16le");
        if (bytes.StartsWith(new byte[] { 0xFE, 0xFF })) return (Encoding.BigEndianUnicode.GetString(bytes[2..]), "utf-16be");
        // With no byte order mark, text whose sample looks like UTF-16LE is decoded that way,
        // dropping an odd trailing byte.
        if (LooksUtf16(bytes)) return (Encoding.Unicode.GetString(bytes[..(bytes.Length & ~1)]), "utf-16le");
        return (Encoding.UTF8.GetString(bytes), "utf-8");
    }

    /// <summary>
    /// Any other non-null name, including "utf-8-bom", decodes the bytes as UTF-8 exactly as given,
    /// so a leading mark would remain as U+FEFF.
    /// </summary>
    public static (string Text, string Encoding) Decode(ReadOnlySpan<byte> bytes, string? encoding) => encoding switch {
        "utf-16le" => (Encoding.Unicode.GetString(bytes[..(bytes.Length & ~1)]), encoding),
        "utf-16be" => (Encoding.BigEndianUnicode.GetString(bytes[..(bytes.Length & ~1)]), encoding),
        null => Decode(bytes),
        _ => (Encoding.UTF8.GetString(bytes), encoding)
    };

    public static string DecodeConsole(ReadOnlySpan<byte> bytes, int? oemCodePage = null) {
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) || bytes.StartsWith(new byte[] { 0xFF, 0xFE }) || bytes.StartsWith(new byte[] { 0xFE, 0xFF }) || LooksUtf16(bytes)) return Decode(bytes).Text;
        // StrictUtf8 throws on invalid bytes, and that exception triggers the code-page fallback.
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException) {
            var code = oemCodePage ?? (OperatingSystem.IsWindows() ? (int)GetOEMCP() : 65001);
            // UTF-8 is used when the code page is 65001 or when the provider returns no encoding
            // for it.
            return (code == 65001 ? null : CodePagesEncodingProvider.Instance.GetEncoding(code)) is { } encoding ? encoding.GetString(bytes) : Encoding.UTF8.GetString(bytes);
        }
    }

    public static string Sniff(ReadOnlySpan<byte> head) =>
        head.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? "utf-8-bom" :
        head.StartsWith(new byte[] { 0xFF, 0xFE }) ? "utf-16le" :
        head.StartsWith(new byte[] { 0xFE, 0xFF }) ? "utf-16be" :
        LooksUtf16(head) ? "utf-16le" : "utf-8";

    public static int UnitBytes(string encoding) => encoding is "utf-16le" or "utf-16be" ? 2 : 1;

    public static string WithoutNul(string text) {
        if (!text.Contains('\0')) return text;
        var runs = 0;
        // Only single NULs between two non-NUL characters are counted, and eight of them raise
        // DECODE_FAILED; runs of consecutive NULs are not counted.
        for (var index = 1; index + 1 < text.Length; index++)
            if (text[index] == '\0' && text[index - 1] != '\0' && text[index + 1] != '\0' && ++runs >= 8) throw new DiagnosticRedactionException("DECODE_FAILED");
        return text.Replace("\0", "");
    }

    private static bool LooksUtf16(ReadOnlySpan<byte> bytes) {
        // At most the first 4096 bytes are sampled, rounded down to an even count, and fewer than
        // four bytes never count as UTF-16.
        var sampleLength = Math.Min(bytes.Length & ~1, 4096);
        if (sampleLength < 4) return false;
        var zeroEven = 0; var zeroOdd = 0;
        for (var index = 0; index < sampleLength; index += 2) {
            if (bytes[index] == 0) zeroEven++;
            if (bytes[index + 1] == 0) zeroOdd++;
        }
        var unitCount = sampleLength / 2;
        // At least 60% of the units need a zero odd byte and fewer than 10% a zero even byte. For
        // 100 units with 70 and 5: 700 ≥ 600 and 50 < 100, so the sample counts as UTF-16.
        return zeroOdd * 10 >= unitCount * 6 && zeroEven * 10 < unitCount;
    }
}
