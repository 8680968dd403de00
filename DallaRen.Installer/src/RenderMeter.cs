/*
 * Counts named events and times named scopes, but only while CountRenders is set. Enter bumps a
 * counter and returns a Scope, and disposing it adds the elapsed timestamp ticks for that name
 * under the shared lock. Snapshot turns the totals into milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DallaRen.Installer;

/// <summary>
/// Opt-in measurement of repeated user-interface work: counts named events and
/// accumulates the elapsed time of named scopes.
/// </summary>
internal static class RenderMeter
{
    internal static bool CountRenders;
    private static readonly Dictionary<string, long> counts = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> ticks = new(StringComparer.Ordinal);
    private static readonly object gate = new();
    /// <summary>
    /// Only scopes that close at thread depth zero add here, so nested time is not counted twice.
    /// </summary>
    private static long outermostTicks;
    [ThreadStatic]
    private static int depth;

    internal static Scope Enter(string name)
    {
        // The default Scope has a null name, which makes Dispose do nothing.
        if (!CountRenders) return default;
        Increment(name);
        return new Scope(name);
    }

    internal static void Increment(string name, long amount = 1)
    {
        if (!CountRenders) return;
        lock (gate) counts[name] = counts.GetValueOrDefault(name) + amount;
    }

    internal static IReadOnlyDictionary<string, long> Snapshot()
    {
        lock (gate)
        {
            var result = new SortedDictionary<string, long>(counts, StringComparer.Ordinal);
            long scopedTicks = 0;
            foreach (var (name, value) in ticks)
            {
                scopedTicks += value;
                // Integer division truncates, so with Frequency 10,000,000, a value of 25,000,009
                // ticks gives 2500 ms.
                result[name + "ElapsedMs"] = value * 1000 / Stopwatch.Frequency;
            }
            // This can exceed elapsedMs because a nested scope's time also counts in its enclosing
            // scope.
            result["summedScopeElapsedMs"] = scopedTicks * 1000 / Stopwatch.Frequency;
            result["elapsedMs"] = outermostTicks * 1000 / Stopwatch.Frequency;
            return result;
        }
    }

    internal readonly struct Scope : IDisposable
    {
        private readonly string? name;
        private readonly long started;
        internal Scope(string name) { this.name = name; started = Stopwatch.GetTimestamp(); depth++; }
        public void Dispose()
        {
            if (name is null) return;
            // Depth drops before the check, so closing the outermost scope sees zero.
            long elapsed = Stopwatch.GetTimestamp() - started; depth--;
            lock (gate)
            {
                ticks[name] = ticks.GetValueOrDefault(name) + elapsed;
                if (depth == 0) outermostTicks += elapsed;
            }
        }
    }
}
