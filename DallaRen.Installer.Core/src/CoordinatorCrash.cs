/*
 * Reduces the tail of crash output to a compact signature. It finds the first "panic: " marker, or
 * failing that "fatal error: ", and takes the message after the first ": " on that line. It then
 * walks the stack lines after the first "goroutine " header, turning each call line and its
 * indented location line into one short frame, up to MaximumFrames. SafeKind is a separate filter
 * that passes a kind string through only if its length and characters are within bounds.
 */
namespace DallaRen.Installer;

public static class CoordinatorCrash
{
    public const int MaximumFrames = 16;

    public sealed record Evidence(IReadOnlyList<string> Frames, string Code);

    public static Evidence Signature(string tail)
    {
        var panic = tail.IndexOf("panic: ", StringComparison.Ordinal);
        if (panic < 0) panic = tail.IndexOf("fatal error: ", StringComparison.Ordinal);
        // With no marker there is nothing to parse, so the result has no frames and an empty code.
        if (panic < 0) return new([], "");
        var lines = tail[panic..].Replace("\r", "").Split('\n');
        var panicLine = lines[0];
        // Drops the " [recovered]" tag, so "panic: boom [recovered]" yields "boom".
        var message = panicLine[(panicLine.IndexOf(": ", StringComparison.Ordinal) + 2)..].Replace(" [recovered]", "").Trim();
        var frames = new List<string>();
        var first = Array.FindIndex(lines, line => line.StartsWith("goroutine ", StringComparison.Ordinal));
        string Shorten(string function) => function[(function.LastIndexOf('/') + 1)..];
        // If there is no goroutine header, first is -1 and no frames are read; a blank line also
        // ends the stack.
        for (var index = first + 1; first >= 0 && index < lines.Length && frames.Count < MaximumFrames; index++)
        {
            var line = lines[index];
            if (line.Length == 0) break;
            // Tab-indented lines are locations, which are read through the index + 1 lookahead
            // below.
            if (line.StartsWith('\t')) continue;
            // Cuts the argument list, so "main.run(0x1)" becomes "main.run"; "created by" lines
            // are kept whole.
            var call = line.EndsWith(')') && line.LastIndexOf('(') is > 0 and var open && !line.StartsWith("created by ", StringComparison.Ordinal)
                ? line[..open] : line;
            if (call.StartsWith("created by ", StringComparison.Ordinal))
            {
                // Removes a trailing " in goroutine N" from creator lines.
                var worker = call.IndexOf(" in goroutine", StringComparison.Ordinal);
                if (worker > 0) call = call[..worker];
            }
            // Shorten keeps the text after the last '/', and 11 is the length of "created by ".
            var function = call.StartsWith("created by ", StringComparison.Ordinal) ? "created by " + Shorten(call[11..]) : Shorten(call);
            var location = index + 1 < lines.Length && lines[index + 1].StartsWith('\t') ? lines[index + 1].Trim() : "";
            var offset = location.IndexOf(" +0x", StringComparison.Ordinal);
            if (offset > 0) location = location[..offset];
            // "/src/app/main.go:42 +0x1d" ends up as "main.go:42" after the offset and the
            // directories are cut.
            location = location[(Math.Max(location.LastIndexOf('/'), location.LastIndexOf('\\')) + 1)..];
            frames.Add(location.Length > 0 ? $"{function} ({location})" : function);
        }
        return new(frames, DiagnosticCode.IsCode(message) ? message : "");
    }

    /// <summary>
    /// Returns null for an empty string, more than 256 characters, or any character outside ASCII
    /// letters, digits and the listed punctuation.
    /// </summary>
    public static string? SafeKind(string kind)
        => kind is { Length: > 0 and <= 256 } && kind.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is ' ' or '(' or ')' or '*' or ',' or '-' or '.' or '>' or '_')
            ? kind : null;
}
