using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaRen.Installer;

/// Decisions for self-updating the maintenance executable, kept free of Win32, Burn
/// processes and the reelevation handshake so the risky ordering is fully testable.
public static class MaintenanceSelfUpdatePolicy
{
    /// A canonical major.minor.revision package revision; the Burn engine version can end
    /// with a fourth number and is deliberately not one.
    public static bool IsRevision(string value) =>
        Version.TryParse(value, out var version) && version.Build >= 0 && version.Revision < 0;

    /// The revision the installed bundle needs: the maintenance component's expected
    /// package revision in its native receipt, or null for any pre-update receipt that
    /// carries none.
    public static string? RequiredRevision(JsonElement receipt)
    {
        if (receipt.ValueKind != JsonValueKind.Object) return null;
        try
        {
            var revision = NativeReceipt.Packages(receipt)
                .FirstOrDefault(p => p.ComponentId == ComponentIdentities.Maintenance.CatalogId)?.PackageRevision;
            // Only a three-part revision counts. A four-part or malformed value reads as no
            // requirement.
            return revision is not null && IsRevision(revision) ? revision : null;
        }
        catch (Exception exception) when (exception is InvalidDataException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// What Current must do before trusting self-reported maintenance state.
    public static MaintenanceUpdateStep Decide(
        NativeComponent installed, string? required, MaintenanceUpdateOffer? offer)
    {
        // An unidentifiable or absent maintenance executable cannot offer its own repair.
        if (!installed.Installed || !IsRevision(required))
            return MaintenanceUpdateStep.SetupRequired;
        // No identified upgrade edge (a visible downgrade included) needs nothing.
        if (!NativeServicingPolicy.IsUpgrade(installed, required!))
            return MaintenanceUpdateStep.NotNeeded;
        // An offer on any other channel is treated as no offer at all.
        var usable = offer is { Channel: "stable" or "beta" } ? offer : null;
        // The offer must be for exactly this required revision and must not offer anything older.
        return usable is not null && usable.RequiredRevision == required
                                  && Version.Parse(usable.OfferedRevision) >= Version.Parse(required!)
            ? MaintenanceUpdateStep.UpdateTool
            : MaintenanceUpdateStep.SetupRequired;
    }

    /// Whether the installed maintenance executable is at or past the required revision.
    public static bool UpdateInstalled(NativeComponent maintenance, string revision) =>
        IsRevision(revision) && maintenance.Installed
        && Version.TryParse(maintenance.ServicingVersion, out var installed)
        && installed >= Version.Parse(revision);

    /// The reviewed state of a prepared tool answer, validated against its bytes. Digest
    /// equality is called verification only within the advisory-trust baseline.
    public static PreparedToolUpdate Prepared(JsonElement answer, MaintenanceUpdateOffer offer)
    {
        var executable = MaintenancePresentation.Text(answer, "executable");
        var digest = MaintenancePresentation.Text(answer, "sha256");
        var installer = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("installer", out var i) ? i : default;
        var receipt = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("nativeReceipt", out var r) ? r : default;
        var delivery = installer.ValueKind == JsonValueKind.Object && installer.TryGetProperty("delivery", out var d) ? d : default;
        // A missing or non-integer size becomes -1, and the positive-size check below rejects it
        // along with zero.
        var recordedSize = delivery.ValueKind == JsonValueKind.Object && delivery.TryGetProperty("size", out var s)
                           && s.TryGetInt64(out var size) ? size : -1;
        var revision = MaintenancePresentation.Text(answer, "offeredRevision");
        // The receipt must describe a maintenance-only delivery whose bundle digest equals the
        // answer's digest.
        var mainLink = receipt.ValueKind == JsonValueKind.Object
                       && MaintenancePresentation.Text(receipt, "deliveryType") == "maintenance-only"
                       && receipt.TryGetProperty("bundle", out var bundle)
                       && MaintenancePresentation.Text(bundle, "sha256") == digest;
        // All of these causes raise one error code: the executable must be a local fully qualified
        // path rather than a UNC path, the digest exactly 64 lowercase hex characters, the
        // delivery size positive, and the offer, receipt and installer must all agree.
        if (!Path.IsPathFullyQualified(executable) || executable.StartsWith(@"\\")
            || !Regex.IsMatch(digest, "^[0-9a-f]{64}$")
            || recordedSize <= 0 || MaintenancePresentation.Text(delivery, "sha256") != digest
            || !mainLink
            || revision != offer.OfferedRevision
            || MaintenancePresentation.Text(answer, "requiredRevision") != offer.RequiredRevision
            || RequiredRevision(receipt) != revision
            || MaintenancePresentation.Text(installer, "version") != offer.InstallerVersion)
        {
            throw new CoordinatorException("TOOL_UPDATE_SOURCE_INVALID", null);
        }
        return new PreparedToolUpdate(executable, digest, recordedSize, revision, offer.InstallerVersion);
    }
}

/// The reviewed stack change a tool update interrupts: restored after exactly one newer
/// maintenance executable resumes, or discarded with its reason.
public sealed record ToolUpdateResume(
    int SchemaVersion,
    string Id,
    DateTimeOffset CreatedAt,
    string RequiredRevision,
    string OfferedRevision,
    string Channel,
    string OfflineDirectory,
    string ReviewedDigest,
    string StackId,
    string Action,
    string[] Modules,
    string TargetId,
    string Transport,
    bool Automatic)
{
    /// <summary>
    /// This is the window in which a resumed run may still restore the record.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    public void Validate(string id, DateTimeOffset now)
    {
        // CreatedAt may sit up to 5 minutes ahead of now, and its age may be at most Lifetime. For
        // example, a record created at 10:00 is still accepted at 10:30 and rejected at 10:31. The
        // ?? "" guards are there because deserialized strings can be null.
        bool valid = SchemaVersion == 1 && Id == id && Guid.TryParseExact(Id, "N", out _)
            && CreatedAt <= now.AddMinutes(5) && now - CreatedAt <= Lifetime
            && MaintenanceSelfUpdatePolicy.IsRevision(RequiredRevision)
            && MaintenanceSelfUpdatePolicy.IsRevision(OfferedRevision)
            && Version.Parse(OfferedRevision) >= Version.Parse(RequiredRevision)
            && Channel is "stable" or "beta"
            && Regex.IsMatch(ReviewedDigest ?? "", "^[0-9a-f]{64}$")
            && Regex.IsMatch(StackId ?? "", "^[A-Za-z0-9._-]{1,128}$")
            && Action is "install" or "upgrade" or "repair"
            && Modules is { Length: > 0 } modules
            && modules.All(m => MaintenancePresentation.Modules.Any(module => module.Id == m))
            && modules.Distinct().Count() == modules.Length
            && TargetId is { Length: > 0 and <= 256 }
            && Transport is "wsl" or "ssh"
            // An automatic resume re-enters the orchestrator without inputs: only the
            // WSL continuation may carry one.
            && (!Automatic || Transport == "wsl")
            && (OfflineDirectory == "" || (Path.IsPathFullyQualified(OfflineDirectory ?? "")
                     && !(OfflineDirectory ?? "").StartsWith(@"\\") && !(OfflineDirectory ?? "").Contains('"')));
        if (!valid) throw new InvalidDataException("TOOL_UPDATE_RESUME_INVALID");
    }

    /// Why this record must not (yet) restore a reviewed stack change, or null when it
    /// may: no revision may ever be consumed by a host that cannot run it.
    public string? ContinuationRefusal(NativeComponent maintenance)
    {
        // Null means the installed servicing version has reached the required revision.
        return maintenance.Installed && Version.TryParse(maintenance.ServicingVersion, out var servicing)
               && servicing >= Version.Parse(RequiredRevision)
            ? null
            : "TOOL_UPDATE_NOT_INSTALLED";
    }

    /// Whether a later start request is the same stack change the record was reviewed
    /// for (module order aside): restoring a different change is a named fault instead.
    public bool SameChange(string stackId, string action, IEnumerable<string> modules) =>
        stackId == StackId && action == Action
        && modules.OrderBy(m => m, StringComparer.Ordinal)
            .SequenceEqual(Modules.OrderBy(m => m, StringComparer.Ordinal));

    /// Whether the answer engages a later maintenance self-update silently by design: the
    /// offered revision is the only answer the natural flow asks for, and the resume record
    /// then restores exactly the stack change the tool was started for.
    public static bool ContinuesAutomatically(
        string transport, bool credentialsEntered, bool secretsEntered, bool customSettings) =>
        transport == "wsl" && !credentialsEntered && !secretsEntered && !customSettings;
}

public static class ToolUpdateHandoffPolicy
{
    /// How long the take-over may wait for the previous acquirer's bounded attempt.
    public static readonly TimeSpan TakeOverWait = TimeSpan.FromSeconds(60);

    /// Whether the outcome a report and (if any) the reporter process prove is final:
    /// any installed report is, a reporter that exited without one proves failure, and
    /// a silence reaching the take-over wait does too.
    public static ToolUpdateHandoffState Decide(
        bool installerReported, bool installerExited, TimeSpan waited) =>
        installerReported ? ToolUpdateHandoffState.TookOver
            : installerExited || waited >= TakeOverWait ? ToolUpdateHandoffState.Failed
            : ToolUpdateHandoffState.Waiting;
}

/// Pending continuations, one JSON file per record under a local directory.
public static partial class ToolUpdateResumeStore
{
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DallaRen", "Maintenance", "tool-updates");

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    private static string FilePath(string directory, string id)
    {
        // An "N" GUID is 32 hex digits, so an id can never carry path separators.
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("TOOL_UPDATE_RESUME_INVALID");
        return Path.Combine(directory, id + ".json");
    }

    public static void Save(string directory, ToolUpdateResume record)
    {
        // Passing the record's own CreatedAt as now makes the age check pass trivially, so a save
        // checks only the record's shape.
        record.Validate(record.Id, record.CreatedAt);
        Directory.CreateDirectory(directory);
        // Expired records are reaped whenever a new record is saved.
        Sweep(directory, DateTimeOffset.UtcNow);
        var path = FilePath(directory, record.Id);
        // A unique temp name plus CreateNew means no other writer's file is ever truncated.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, record, json);
                // The data reaches disk before the rename, so the final name never holds partial
                // content.
                stream.Flush(flushToDisk: true);
            }
            // With overwrite off, saving an id that already exists throws, and the finally removes
            // the temp file.
            File.Move(temp, path, overwrite: false);
        }
        finally
        {
            // A temp file remains at this point only when something above failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// Claims the record, so a resumed run consumes it once; the claimed record is
    /// discarded whether or not its contents prove usable.
    public static ToolUpdateResume Take(string directory, string id, DateTimeOffset now)
    {
        var path = FilePath(directory, id);
        if (!File.Exists(path)) throw new InvalidDataException("TOOL_UPDATE_RESUME_INVALID");
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("TOOL_UPDATE_RESUME_INVALID");
        }
        // The record is deleted before it is parsed or validated, so malformed or expired records
        // are consumed too.
        Discard(directory, id); // A record offers exactly one continuation.
        ToolUpdateResume? record;
        try { record = JsonSerializer.Deserialize<ToolUpdateResume>(text, json); }
        catch (JsonException) { throw new InvalidDataException("TOOL_UPDATE_RESUME_INVALID"); }
        if (record is null) throw new InvalidDataException("TOOL_UPDATE_RESUME_INVALID");
        // Unlike Save, this runs against the real clock and the requested id.
        record.Validate(id, now);
        return record;
    }

    /// Reaps records past their lifetime: they can no longer be taken. Best-effort like
    /// Discard; a record that cannot be read is left for Take to refuse.
    public static void Sweep(string directory, DateTimeOffset now)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                var record = JsonSerializer.Deserialize<ToolUpdateResume>(File.ReadAllText(path), json);
                if (record is not null && now - record.CreatedAt > ToolUpdateResume.Lifetime) File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        }
    }

    public static void Discard(string directory, string id)
    {
        // Delete failures and malformed ids are swallowed, so discarding is best-effort.
        try { File.Delete(FilePath(directory, id)); }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }
}

/// Which recommendations the set-up answer implies: a module's declared recommendations
/// merge into a fresh install's initial selection — skipping unavailable or
/// already-installed modules — and a module un-selected after a recommendation merged is
/// remembered so a later reselection cannot resurrect it.
public sealed class ModuleRecommendations
{
    /// <summary>
    /// Declined holds opt-outs; automatic holds ids added by recommendation rather than by the
    /// user.
    /// </summary>
    private readonly HashSet<string> declined = new(StringComparer.Ordinal);
    private readonly HashSet<string> automatic = new(StringComparer.Ordinal);
    private bool initialDefaultsApplied;

    /// Forget everything: one reviewed operation's recommendations must never leak into
    /// the next. Carried opt-outs declined the same recommendation in an earlier
    /// operation (or a resumed one) and seed the new run the same way.
    public void Reset(IEnumerable<string>? savedOptOuts = null)
    {
        declined.Clear();
        automatic.Clear();
        initialDefaultsApplied = false;
        if (savedOptOuts is not null) declined.UnionWith(savedOptOuts);
    }

    /// The initial selection with first-install recommendations applied; only ever the
    /// first answer of a fresh install. Returns the (possibly grown) selection, unchanged
    /// when nothing triggers.
    public IReadOnlySet<string> ApplyInitialDefaults(
        IReadOnlyList<ProductModule> catalog, IEnumerable<string> current, string action)
    {
        var result = current.ToHashSet(StringComparer.Ordinal);
        // This runs once per Reset. An empty catalog does not use up that one run, so a later call
        // with a loaded catalog can still apply it.
        if (initialDefaultsApplied || catalog.Count == 0) return result;
        initialDefaultsApplied = true;
        // A non-install action uses up the one run without changing the selection.
        if (action != "install") return result;
        // The install-first situation detection reports as such: no module installed.
        if (catalog.All(m => m.InstalledVersion.Length == 0))
        {
            // Modules that any module recommends are not seeded directly. They enter only through
            // the recommendation of a selected module.
            var referenced = catalog.SelectMany(m => m.Recommended).ToHashSet(StringComparer.Ordinal);
            foreach (var module in catalog)
            {
                if (module.Available && !referenced.Contains(module.Id) && !declined.Contains(module.Id))
                    result.Add(module.Id);
            }
        }
        // The snapshot is needed because AddRecommendations grows result. Only direct
        // recommendations of the modules already chosen are merged; recommendations of
        // recommendations are not followed.
        foreach (var id in result.ToArray()) AddRecommendations(catalog, result, id);
        return result;
    }

    /// A selection answered outside the recommendation conversation (a custom or replayed
    /// stack): exactly its explicit modules count, so a later reselection of a dependency
    /// never resurrects anything the answer never chose.
    public void RestoreExplicitSelection(IReadOnlyList<ProductModule> catalog, IEnumerable<string> selected)
    {
        // This also drops any carried opt-outs. Every recommendation of a chosen module that the
        // answer left out is then recorded as declined.
        Reset();
        initialDefaultsApplied = true;
        var selection = selected.ToHashSet(StringComparer.Ordinal);
        declined.UnionWith(catalog.Where(m => selection.Contains(m.Id))
            .SelectMany(m => m.Recommended).Where(id => !selection.Contains(id)));
    }

    private void AddRecommendations(IReadOnlyList<ProductModule> catalog, HashSet<string> result,
        string id)
    {
        var module = catalog.FirstOrDefault(m => m.Id == id);
        // Only available, not-yet-installed modules pass their recommendations on.
        if (module is not { Available: true, InstalledVersion.Length: 0 }) return;
        foreach (var recommendation in module.Recommended)
        {
            var target = catalog.FirstOrDefault(m => m.Id == recommendation);
            if (target is not { Available: true, InstalledVersion.Length: 0 }
                || declined.Contains(recommendation)) continue;
            // Only ids this call adds are marked automatic. A module already in the selection
            // stays owned by the user.
            if (result.Add(recommendation)) automatic.Add(recommendation);
        }
    }

    /// The next selection after one module is toggled, merging or shedding recommendations
    /// exactly as the hosts present them once an answer chose a stack.
    public IReadOnlySet<string> Change(
        IReadOnlyList<ProductModule> catalog, IEnumerable<string> current, string id, bool selected, string action)
    {
        var result = current.ToHashSet(StringComparer.Ordinal);
        // Outside an install this is a plain toggle.
        if (selected) result.Add(id);
        else result.Remove(id);
        // Recommendations only follow toggles during an install.
        if (action != "install") return result;

        // The user's own click supersedes any previously merged recommendation ownership.
        automatic.Remove(id);
        // Un-selecting records an opt-out, so a later recommendation skips this module.
        if (selected) declined.Remove(id);
        else declined.Add(id);
        if (selected)
        {
            AddRecommendations(catalog, result, id);
            return result;
        }
        // Shed merged recommendations no selected module still recommends.
        var merged = automatic.ToArray();
        for (var index = 0; index < merged.Length; index++)
        {
            var candidate = merged[index];
            // A merged module stays while any selected module still recommends it.
            if (catalog.Any(m => result.Contains(m.Id) && m.Recommended.Contains(candidate)))
                continue;
            result.Remove(candidate);
            automatic.Remove(candidate);
        }
        return result;
    }
}

/// The ordering rule between the native bundle and everything the composite composer
/// rebases — enforced here, under test, rather than left implicit: a Burn dependency
/// provider is process-local, so the update bundle registers within the same execution
/// that installs or services targets, and the only allowed exit is process exit.
public sealed class NativeBurnGate
{
    public static void RefuseWhilePending(Func<bool> nativePending)
    {
        if (nativePending()) throw new CoordinatorException("NATIVE_OPERATION_PENDING", null);
    }

    /// Claims the execution two- or three-package composites rebase, provided no native
    /// bundle is pending: the claim is taken before the check, and released again when a
    /// native bundle turns out to be pending.
    private int composite;

    /// <summary>
    /// A non-zero value means a composite currently holds the execution.
    /// </summary>
    public bool CompositeClaimed => Volatile.Read(ref composite) != 0;

    public void ClaimComposite(Func<bool> nativePending)
    {
        // The flag is set before the pending check, and Exchange is a full fence. If a bundle is
        // pending, the flag is cleared again before the throw, so a refused claim leaves no flag
        // behind.
        Interlocked.Exchange(ref composite, 1);
        if (!nativePending()) return;
        ReleaseComposite();
        throw new CoordinatorException("NATIVE_OPERATION_PENDING", null);
    }

    public void ReleaseComposite() => Volatile.Write(ref composite, 0);
}
