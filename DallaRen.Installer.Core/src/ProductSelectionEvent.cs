/*
 * Turns a catalog product-selection result, given as JSON, plus the requested version, channel and
 * transport, into a diagnostic event. From decides acceptance, reads the result code and collects
 * violation codes from rejected entries; Level then reports Warn for any selection that was not
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Katalog-Produktauswahl: Produktversion, Kanal, Transport, ob die Auswahl angenommen wurde,
/// der Ergebniscode und ggf. die Verletzungscodes abgelehnter Einträge.</summary>
public sealed record ProductSelectionEvent(
    DiagnosticVersion ProductVersion,
    DiagnosticWord Channel,
    DiagnosticWord Transport,
    bool Accepted,
    DiagnosticCode Code,
    IReadOnlyList<DiagnosticCode> Violations
) : DiagnosticEvent
{
    public override string Kind => "catalog.product-selection";

    /// <summary>Nicht angenommene Auswahl — `warn`.</summary>
    public override DiagnosticLevel Level => Accepted ? DiagnosticLevel.Info : DiagnosticLevel.Warn;

    /// <summary>Liest Annahme, Code und Verletzungscodes (je höchstens 20 Einträge, ohne Duplikate) aus dem Ergebnis.</summary>
    public static ProductSelectionEvent From(JsonElement result, string version, string channel, string transport)
    {
        // Only a "plan" property holding a JSON object counts as accepted; a missing plan or a
        // null one means rejected.
        bool accepted = result.TryGetProperty("plan", out JsonElement plan) && plan.ValueKind == JsonValueKind.Object;
        // A missing or non-string "code" becomes an empty string.
        string code = result.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() ?? "" : "";
        List<DiagnosticCode> violations = [];
        // At most 20 rejected entries with 20 violations each are read, so up to 400 codes before
        // duplicates are removed.
        if (result.TryGetProperty("rejected", out JsonElement rejected) && rejected.ValueKind == JsonValueKind.Array)
            foreach (JsonElement entry in rejected.EnumerateArray().Take(20))
                if (entry.TryGetProperty("violations", out JsonElement vs) && vs.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement v in vs.EnumerateArray().Take(20))
                        if (v.TryGetProperty("code", out JsonElement vc) && vc.ValueKind == JsonValueKind.String)
                            violations.Add(new DiagnosticCode(vc.GetString()));
        // Distinct drops repeated codes according to DiagnosticCode equality.
        return new ProductSelectionEvent(
            (DiagnosticVersion)version, (DiagnosticWord)channel, (DiagnosticWord)transport, accepted,
            (DiagnosticCode)code, violations.Distinct().ToArray());
    }
}
