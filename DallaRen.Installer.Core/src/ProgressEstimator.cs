using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Controls and rate for one resolved useful-progress sample.</summary>
public sealed record ProgressReading(
    ProgressSample? Sample,
    double? Rate,
    TimeSpan? Remaining,
    TimeSpan Elapsed,
    bool Stale,
    bool Drives = false)
{
    /// <summary>Whether the accepted bar value is terminal evidence awaiting verification output.</summary>
    public bool Confirming => Drives && Sample?.Scope == "operation" && Sample.State == "completed";
}

/// <summary>Resolves replaceable samples while keeping one monotonic clock for the active operation.</summary>
public sealed class ProgressEstimator(Func<long>? milliseconds = null, Func<DateTimeOffset>? utcNow = null)
{
    /// <summary>
    /// Operation-scope identity keys start with this prefix, so stage retirement can always tell
    /// them apart and never retires them.
    /// </summary>
    const string OperationPrefix = "operation\0";

    readonly Func<long> clock = milliseconds ?? (() => Environment.TickCount64);
    readonly Func<DateTimeOffset> utc = utcNow ?? (() => DateTimeOffset.UtcNow);
    readonly Queue<ProgressSample> samples = new();
    readonly HashSet<string> retired = new(StringComparer.Ordinal);
    readonly HashSet<string> operations = new(StringComparer.Ordinal);
    readonly Dictionary<string, ProgressSample> operationLast = new(StringComparer.Ordinal);
    string operation = "";
    string identity = "";
    string barProducer = "";
    string ownerIdentity = "";
    ProgressSample? current;
    bool drives;
    long started = (milliseconds ?? (() => Environment.TickCount64))();
    long received;
    TimeSpan priorElapsed;
    DateTimeOffset? created;
    TimeSpan? frozen;

    /// <summary>Starts a fresh odometer, optionally resuming from a persisted creation time.</summary>
    public void Reset(string id, DateTimeOffset? createdAt = null)
    {
        operation = id;
        identity = barProducer = ownerIdentity = "";
        samples.Clear();
        retired.Clear();
        operations.Clear();
        operationLast.Clear();
        current = null;
        drives = false;
        started = received = clock();
        created = createdAt;
        frozen = null;
        // Never goes negative even under clock skew.
        priorElapsed = createdAt is { } anchor && utc() > anchor ? utc() - anchor : TimeSpan.Zero;
    }

    TimeSpan Live()
    {
        return priorElapsed + TimeSpan.FromMilliseconds(Math.Max(0, clock() - started));
    }

    /// <summary>Pins elapsed time at the canonical terminal instant when one is chronologically valid.</summary>
    public void Stop(DateTimeOffset? endedAt = null)
    {
        // An end before creation falls back to live time. The ??= keeps an earlier pin instead of
        // replacing it.
        if (endedAt is { } end && created is { } begun && end >= begun)
        {
            frozen = end - begun;
            return;
        }
        frozen ??= Live();
    }

    /// <summary>Lets a stopped odometer advance again after a relaunch.</summary>
    public void Resume()
    {
        frozen = null;
    }

    /// <summary>Discards a concrete stage while denying its replayed samples.</summary>
    public void ClearStage()
    {
        if (identity.Length > 0 && !identity.StartsWith(OperationPrefix, StringComparison.Ordinal))
        {
            retired.Add(identity);
        }
        identity = "";
        samples.Clear();
        current = null;
        drives = false;
    }

    /// <summary>Discards rate history without changing elapsed time, sample identity, or the accepted current sample.</summary>
    public void ResetWindow()
    {
        // The current sample is kept, so a rate appears again after one more accepted sample.
        samples.Clear();
    }

    /// <summary>Accepts one producer sample when it is well-formed and represents valid forward progress.</summary>
    public bool Accept(ProgressSample value)
    {
        if (value.OperationId != operation || value.Completed < 0 || value.ElapsedMs < 0 ||
            value.Total is < 0 || value.Sequence < 1 || value.Unit is not ("bytes" or "items") || !value.Bounded)
        {
            return false;
        }
        var owner = value.Scope == "operation";
        var producer = value.Producer;
        // A producer that has sent an operation-scope sample loses its stage-scope samples until
        // Reset.
        if (!owner && operations.Contains(producer))
        {
            return false;
        }
        // Operation keys ignore stage, artifact and unit, so one producer keeps one identity per
        // attempt. Stage keys include the unit, so switching between bytes and items starts a new
        // identity.
        var key = owner
            ? OperationPrefix + producer + '\0' + value.Attempt
            : value.Stage + '\0' + value.Artifact + '\0' + value.Attempt + '\0' + value.Unit;
        // Only operation keys keep their last sample across identity switches. Stage keys are
        // compared only with the current sample.
        ProgressSample? previous = owner && operationLast.TryGetValue(key, out var seen) ? seen : null;
        if (previous is not null &&
            (value.Sequence <= previous.Sequence || value.ElapsedMs < previous.ElapsedMs ||
             value.Overall is int now && previous.Overall is int then && now < then))
        {
            return false;
        }
        if (key != identity)
        {
            // A retired stage key is refused until Reset, so replayed samples from a finished
            // stage cannot take the bar back.
            if (retired.Contains(key))
            {
                return false;
            }
            if (identity.Length > 0 && !identity.StartsWith(OperationPrefix, StringComparison.Ordinal))
            {
                retired.Add(identity);
            }
            identity = key;
            // A concrete stage owns the bar; stale evidence from its predecessor cannot move it.
            samples.Clear();
            current = null;
        }
        if (current is { } previousCurrent)
        {
            if (value.Sequence <= previousCurrent.Sequence || value.ElapsedMs < previousCurrent.ElapsedMs)
            {
                return false;
            }
            // Regressions inside one identity are still accepted, but the rate window restarts so
            // the delta never spans the drop.
            if (value.Completed < previousCurrent.Completed || value.Stage != previousCurrent.Stage ||
                value.Artifact != previousCurrent.Artifact ||
                value.Processed is long processed && previousCurrent.Processed is long seenAmount && processed < seenAmount)
            {
                // Any same-identity regression starts a new measurement window.
                samples.Clear();
            }
        }
        if (owner)
        {
            operations.Add(producer);
            operationLast[key] = value;
        }
        // The first non-preliminary operation sample, or phase sample with a positive total,
        // claims the bar. Only Reset releases it.
        if (barProducer.Length == 0 && !value.Preliminary &&
            (owner || (value.Scope == "phase" && value.Total is > 0)))
        {
            barProducer = producer;
        }
        // The bar then binds to that producer's first operation key, so a later attempt from the
        // same producer does not drive it.
        if (owner && ownerIdentity.Length == 0 && producer == barProducer)
        {
            ownerIdentity = key;
        }
        drives = !value.Preliminary && (barProducer.Length == 0 || producer == barProducer) &&
                 (ownerIdentity.Length == 0 || key == ownerIdentity);
        current = value;
        received = clock();
        samples.Enqueue(value);
        // Trims to 5 seconds of producer time but always keeps the newest sample. The count cap
        // then bounds bursts.
        while (samples.Count > 1 && value.ElapsedMs - samples.Peek().ElapsedMs > 5_000)
        {
            samples.Dequeue();
        }
        while (samples.Count > 32)
        {
            samples.Dequeue();
        }
        return true;
    }

    /// <summary>Snapshots controls and an old-sample rate for the current display interval.</summary>
    public ProgressReading Read(bool active = true)
    {
        var now = clock();
        // Staleness uses the local clock, and Reset counts as a receipt, so a fresh operation is
        // not stale for 3 seconds.
        var stale = now - received > 3000;
        double? rate = null;
        TimeSpan? remaining = null;
        if (active && !stale && current is { State: "running" } measured && samples.Count > 1)
        {
            var first = samples.Peek();
            var elapsed = measured.ElapsedMs - first.ElapsedMs;
            // Processed is used only when both ends carry it. For example, 10,000,000 units over
            // 2,000 ms gives 5,000 per ms, or 5,000,000 per second. With 30,000,000 left, that
            // leaves 6 seconds.
            var delta = measured.Processed is not null && first.Processed is not null
                ? measured.Processed.Value - first.Processed.Value
                : measured.Completed - first.Completed;
            if (elapsed >= 500 && delta >= 0)
            {
                rate = delta * 1000.0 / elapsed;
                // The time estimate needs a wider span and more samples than the rate does.
                if (elapsed >= 2_000 && samples.Count >= 3 && rate > 0 &&
                    measured.Total is { } amount && amount > measured.Completed)
                {
                    var seconds = (amount - measured.Completed) / rate.Value;
                    // A tiny rate can produce seconds beyond TimeSpan's range, and FromSeconds
                    // would throw on them.
                    if (double.IsFinite(seconds) && seconds <= TimeSpan.MaxValue.TotalSeconds)
                    {
                        remaining = TimeSpan.FromSeconds(seconds);
                    }
                }
            }
        }
        // The pinned value applies only when inactive. An active read always counts live time.
        var elapsedNow = !active && frozen is { } pinned ? pinned : priorElapsed + TimeSpan.FromMilliseconds(Math.Max(0, now - started));
        return new ProgressReading(current, rate, remaining, elapsedNow, stale, current is not null && drives);
    }

    /// <summary>Reads a persisted record's ISO creation stamp, returning null when it is missing, malformed, or wrongly typed.</summary>
    public static DateTimeOffset? CreatedAt(JsonElement record)
    {
        // Checks the kind first because TryGetProperty throws on a non-object element.
        return record.ValueKind == JsonValueKind.Object &&
            record.TryGetProperty("createdAt", out var value) &&
            value.ValueKind == JsonValueKind.String &&
            value.TryGetDateTimeOffset(out var parsed)
                ? parsed
                : null;
    }

    /// <summary>Reads a persisted record's last-write stamp, returning null when it is missing, malformed, or wrongly typed.</summary>
    public static DateTimeOffset? UpdatedAt(JsonElement record)
    {
        return record.ValueKind == JsonValueKind.Object &&
            record.TryGetProperty("updatedAt", out var value) &&
            value.ValueKind == JsonValueKind.String &&
            value.TryGetDateTimeOffset(out var parsed)
                ? parsed
                : null;
    }

    /// <summary>Lets a live byte sample advance below the authoritative legacy percentage.</summary>
    public static int? Percentage(bool active, int? authoritative, ProgressSample? sample)
    {
        if (active && sample is { State: "running" } && sample.Total is > 0 &&
            (authoritative is null || sample.Scope is "phase" or "operation"))
        {
            // Capped at 99 and truncated, so 750 of 1,000 gives 75 and an overshoot gives 99.
            return (int)Math.Clamp(sample.Completed * 100.0 / sample.Total.Value, 0, 99);
        }
        return authoritative;
    }

    /// <summary>Reserves 100% for the measurement that is actually driving the visible bar.</summary>
    public static int? Percentage(bool active, int? authoritative, ProgressReading reading)
    {
        if (!active)
        {
            return authoritative;
        }
        // While active, even a persisted 100 shows as 99.
        var cap = authoritative is { } persisted ? Math.Min(99, persisted) : (int?)null;
        if (!reading.Drives)
        {
            return cap;
        }
        // An operation sample's Overall is divided by 100 and capped: 4,567 gives 45, and 10,000
        // gives 99. Without Overall it yields null, not the cap.
        return reading.Sample is { Scope: "operation" } operation
            ? (operation.Overall is { } overall ? Math.Min(99, overall / 100) : null)
            : Percentage(true, cap, reading.Sample);
    }
}

/// <summary>The four overview rows shared by every human progress surface.</summary>
public sealed record ProgressRows(string Phase, string Percent, string Detail, string Timing, int? Value)
{
    /// <summary>Accessible description of the table, useful when a renderer-specific table handler is absent.</summary>
    public string Accessible => string.Join(" · ", new[] { Phase, Percent, Detail, Timing }.Where(part => part.Length > 0));
}
