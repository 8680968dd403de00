namespace DallaRen.Installer;

/// <summary>설치기 단계 종료.</summary>
public sealed record SetupStageEvent(
    DiagnosticKey Stage,
    DiagnosticWord Phase,
    long? PreviousStageMs,
    DiagnosticCode Code = default) : DiagnosticEvent
{
    /// <summary>
    /// The match is exact and case-sensitive, so a Phase of "Failed" still logs as Info.
    /// </summary>
    public override string Kind => "setup.stage";
    // failed 여부는 Phase로만 드러나므로 레벨도 거기서 따른다.
    public override DiagnosticLevel Level => Phase.Value == "failed"
        ? DiagnosticLevel.Error : DiagnosticLevel.Info;
}

/// <summary>helper 하나의 종료. helper는 구조화 이벤트를 출력하지 않으므로 부모가 기록한다.</summary>
public sealed record SetupHelperEvent(
    int? ExitCode,
    DiagnosticCode LeadingCode,
    DiagnosticText Detail,
    long StderrBytes,
    long ElapsedMs) : DiagnosticEvent
{
    /// <summary>
    /// A null ExitCode compares unequal to 0, so a helper with no recorded exit code logs as Warn.
    /// </summary>
    public override string Kind => "setup.helper";
    // 비정상 종료이거나 stderr에 코드가 떠내려왔으면 경고감이다.
    public override DiagnosticLevel Level =>
        ExitCode != 0 || LeadingCode.Value.Length != 0
            ? DiagnosticLevel.Warn : DiagnosticLevel.Info;
}

/// <summary>다운로드 검증 결과.</summary>
public sealed record SetupVerifyEvent(
    long Size,
    bool SizeMatches,
    bool HashMatches,
    bool SignatureOk) : DiagnosticEvent
{
    public override string Kind => "setup.verify";
    /// <summary>
    /// Any single failed check makes the event Error. Size is only reported and never affects the
    /// level.
    /// </summary>
    public override DiagnosticLevel Level =>
        SizeMatches && HashMatches && SignatureOk
            ? DiagnosticLevel.Info : DiagnosticLevel.Error;
}

/// <summary>앱 자식 프로세스 회수와 준비 판정.</summary>
public sealed record SetupChildEvent(
    int? ProcessId,
    int? ExitCode,
    bool? ReadyConfirmed,
    bool? HealthRegistered,
    bool? HealthHealthy,
    DiagnosticPath LogPath) : DiagnosticEvent
{
    public override string Kind => "setup.child";
    /// <summary>
    /// A missing exit code, 0, 3010 and 1641 all stay Info. Any other value, negatives included, is
    /// Error.
    /// </summary>
    public override DiagnosticLevel Level =>
        ExitCode is null or 0 or 3010 or 1641
            ? DiagnosticLevel.Info : DiagnosticLevel.Error;
}

/// <summary>설치 경로 판정.</summary>
public sealed record SetupRouteEvent(DiagnosticWord Route) : DiagnosticEvent
{
    public override string Kind => "setup.route";
}

/// <summary>재개 판정 결과.</summary>
public sealed record SetupResumeEvent(
    DiagnosticWord Stage,
    DiagnosticWord Outcome) : DiagnosticEvent
{
    public override string Kind => "setup.resume";
}

/// <summary>설치기 진입에서 web-ui 첫 표시까지의 소요.</summary>
public sealed record SetupFirstFrameEvent(
    long? ProcessStartToFirstFrameMs) : DiagnosticEvent
{
    public override string Kind => "setup.first-frame";
}
