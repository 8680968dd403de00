/*
 * Tracks the active diagnostic scope per async flow through AsyncLocal. Begin sets a new id such
 * as "page.action#1a2b" and Dispose restores the id that was active before, so scopes should be
 * disposed in the reverse order of their creation. Journal envelopes read Current to tag each
 * event.
 */
using System.Security.Cryptography;

namespace DallaRen.Installer;

public sealed class DiagnosticScope : IDisposable {
    private static readonly AsyncLocal<DiagnosticScopeId?> current = new();
    private readonly DiagnosticScopeId? previous;
    public DiagnosticScopeId Id { get; }
    private DiagnosticScope(DiagnosticScopeId id) { previous = current.Value; Id = id; current.Value = id; }
    public static DiagnosticScopeId? Current => current.Value;
    public static DiagnosticScope Begin(string action, string page) {
        var visible = new DiagnosticWord(page).Value;
        var name = new DiagnosticWord(action).Value;
        var prefix = (visible.Length == 0 ? "" : visible + ".") + (name.Length == 0 ? "action" : name);
        return new DiagnosticScope(new DiagnosticScopeId(prefix + "#" + Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant()));
    }
    public void Dispose() => current.Value = previous;
}
