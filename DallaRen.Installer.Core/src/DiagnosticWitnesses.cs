/*
 * Defines immutable diagnostic event records for UI actions, user-visible feedback, UI
 * invalidation, stale input and native operation phases, each deriving from DiagnosticEvent and
 * fixing its own Kind string. UiActionEvent, UiFeedbackEvent and NativePhaseEvent compute Level
 * from their fields, UiStaleInputEvent always reports Warn, and UiInvalidateEvent keeps the base
 * Level. Constructors and Deconstruct methods are written out by hand with the same parameter
 * names and order as the properties, so adding or reordering a property means editing both to keep
 * positional construction and deconstruction aligned.
 */
using System.Collections.Generic;

namespace DallaRen.Installer;

public sealed record UiActionEvent : DiagnosticEvent
{
    /// <summary>
    /// Only Action, Page and Result are required; Code, Transport and TargetId fall back to their
    /// type's default value and ElapsedMs to null.
    /// </summary>
    public UiActionEvent(
        DiagnosticWord Action, DiagnosticWord Page,
        UiActionResult Result,
        DiagnosticCode Code = default, DiagnosticWord Transport = default,
        DiagnosticId TargetId = default, long? ElapsedMs = null)
    { this.Action = Action; this.Page = Page; this.Result = Result; this.Code = Code; this.Transport = Transport; this.TargetId = TargetId; this.ElapsedMs = ElapsedMs; }

    public DiagnosticWord Action    { get; init; }
    public DiagnosticWord Page      { get; init; }
    public UiActionResult Result    { get; init; }
    public DiagnosticCode Code      { get; init; }
    public DiagnosticWord Transport { get; init; }
    public DiagnosticId   TargetId  { get; init; }
    public long?          ElapsedMs { get; init; }

    public override string Kind  => "ui.action";
    /// <summary>
    /// Only a Failed result raises the level to Warn; every other UiActionResult value logs as
    /// Info, whatever Code holds.
    /// </summary>
    public override DiagnosticLevel Level =>
        Result == UiActionResult.Failed ? DiagnosticLevel.Warn : DiagnosticLevel.Info;

    public void Deconstruct(
        out DiagnosticWord Action, out DiagnosticWord Page,
        out UiActionResult Result,
        out DiagnosticCode Code, out DiagnosticWord Transport,
        out DiagnosticId TargetId, out long? ElapsedMs)
    { Action = this.Action; Page = this.Page; Result = this.Result; Code = this.Code; Transport = this.Transport; TargetId = this.TargetId; ElapsedMs = this.ElapsedMs; }
}

public sealed record UiFeedbackEvent : DiagnosticEvent
{
    public UiFeedbackEvent(
        DiagnosticWord Severity, DiagnosticKey TitleKey, DiagnosticKey HintKey,
        DiagnosticCode Code, DiagnosticWord Page, bool Visible)
    { this.Severity = Severity; this.TitleKey = TitleKey; this.HintKey = HintKey; this.Code = Code; this.Page = Page; this.Visible = Visible; }

    public DiagnosticWord Severity { get; init; }
    public DiagnosticKey  TitleKey { get; init; }
    public DiagnosticKey  HintKey  { get; init; }
    public DiagnosticCode Code     { get; init; }
    public DiagnosticWord Page     { get; init; }
    public bool           Visible  { get; init; }

    public override string Kind  => "ui.feedback";
    /// <summary>
    /// The match on Severity.Value is exact and case-sensitive, so "warning" maps to Warn but
    /// "warn" or "Warning" falls through to Info.
    /// </summary>
    public override DiagnosticLevel Level => Severity.Value switch
    {
        "error"   => DiagnosticLevel.Error,
        "warning" => DiagnosticLevel.Warn,
        _         => DiagnosticLevel.Info,
    };

    public void Deconstruct(
        out DiagnosticWord Severity, out DiagnosticKey TitleKey, out DiagnosticKey HintKey,
        out DiagnosticCode Code, out DiagnosticWord Page, out bool Visible)
    { Severity = this.Severity; TitleKey = this.TitleKey; HintKey = this.HintKey; Code = this.Code; Page = this.Page; Visible = this.Visible; }
}

public sealed record UiInvalidateEvent : DiagnosticEvent
{
    public UiInvalidateEvent(InvalidationReason Reason, int DraftRevision)
    { this.Reason = Reason; this.DraftRevision = DraftRevision; }

    public InvalidationReason Reason        { get; init; }
    public int                DraftRevision { get; init; }

    /// <summary>
    /// No Level override here, so invalidation events report whatever Level DiagnosticEvent
    /// supplies by default.
    /// </summary>
    public override string Kind => "ui.invalidate";

    public void Deconstruct(out InvalidationReason Reason, out int DraftRevision)
    { Reason = this.Reason; DraftRevision = this.DraftRevision; }
}

public sealed record UiStaleInputEvent : DiagnosticEvent
{
    /// <summary>
    /// Changed is stored as the same list instance the caller passed, so record equality compares
    /// it by reference and later changes made through another reference to that list show up in
    /// this event.
    /// </summary>
    public UiStaleInputEvent(StaleInputSite Site, IReadOnlyList<StaleInputChange> Changed, long? ElapsedMs, DiagnosticWord Method)
    { this.Site = Site; this.Changed = Changed; this.ElapsedMs = ElapsedMs; this.Method = Method; }

    public StaleInputSite              Site      { get; init; }
    public IReadOnlyList<StaleInputChange> Changed { get; init; }
    public long?                       ElapsedMs { get; init; }
    public DiagnosticWord              Method    { get; init; }

    public override string Kind   => "ui.stale-input";
    /// <summary>
    /// Fixed at Warn regardless of Site, Method or how many entries Changed holds.
    /// </summary>
    public override DiagnosticLevel Level => DiagnosticLevel.Warn;

    public void Deconstruct(out StaleInputSite Site, out IReadOnlyList<StaleInputChange> Changed, out long? ElapsedMs, out DiagnosticWord Method)
    { Site = this.Site; Changed = this.Changed; ElapsedMs = this.ElapsedMs; Method = this.Method; }
}

public sealed record NativePhaseEvent : DiagnosticEvent
{
    /// <summary>
    /// Unlike UiActionEvent, every parameter is required here; a missing timing is passed
    /// explicitly as a null SinceAttemptMs.
    /// </summary>
    public NativePhaseEvent(
        DiagnosticId ProgressId, DiagnosticWord Operation, DiagnosticWord Phase,
        DiagnosticKey MessageKey, DiagnosticCode ErrorCode, int ExitCode,
        long? SinceAttemptMs)
    { this.ProgressId = ProgressId; this.Operation = Operation; this.Phase = Phase; this.MessageKey = MessageKey; this.ErrorCode = ErrorCode; this.ExitCode = ExitCode; this.SinceAttemptMs = SinceAttemptMs; }

    public DiagnosticId    ProgressId     { get; init; }
    public DiagnosticWord  Operation      { get; init; }
    public DiagnosticWord  Phase          { get; init; }
    public DiagnosticKey   MessageKey     { get; init; }
    public DiagnosticCode  ErrorCode      { get; init; }
    public int             ExitCode       { get; init; }
    public long?           SinceAttemptMs { get; init; }

    public override string Kind => "native.phase";
    /// <summary>
    /// "failed" gives Error and the three listed phases give Warn; any other phase string,
    /// including a case variant such as "Failed", gives Info. ExitCode and ErrorCode are not
    /// consulted, so a nonzero ExitCode with a non-failed phase still logs as Info.
    /// </summary>
    public override DiagnosticLevel Level => Phase.Value switch
    {
        "failed"       => DiagnosticLevel.Error,
        "cancelled" or "unconfirmed" or "rolling-back" => DiagnosticLevel.Warn,
        _              => DiagnosticLevel.Info,
    };

    /// <summary>
    /// Out parameters follow constructor order, so a seven-element positional pattern on this
    /// record yields ProgressId first and SinceAttemptMs last.
    /// </summary>
    public void Deconstruct(
        out DiagnosticId ProgressId, out DiagnosticWord Operation, out DiagnosticWord Phase,
        out DiagnosticKey MessageKey, out DiagnosticCode ErrorCode, out int ExitCode,
        out long? SinceAttemptMs)
    { ProgressId = this.ProgressId; Operation = this.Operation; Phase = this.Phase; MessageKey = this.MessageKey; ErrorCode = this.ErrorCode; ExitCode = this.ExitCode; SinceAttemptMs = this.SinceAttemptMs; }
}
