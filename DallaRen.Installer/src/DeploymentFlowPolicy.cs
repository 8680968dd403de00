/*
 * Pure, stateless decisions for the deployment flow. For example, FlowSteps(1) gives Done,
 * Current, Pending, and PrimaryMinWidth of 71.2 and 90 gives max(72+30, 90+30) = 120.
 */
namespace DallaRen.Installer;

// 部署主流程的纯决策与文案：步骤态投影、主按钮宽度、校验行紧凑阈值与通知文案。
internal static class DeploymentFlowPolicy
{
    /// <summary>
    /// A card width of 0 or less counts as not yet measured, so only widths strictly between 0 and
    /// 620 give the compact row.
    /// </summary>
    public const double ChannelRowCompactWidth = 620;

    /// <summary>
    /// 步骤态：当前之前为已完成、当前为进行、其后为待开始；默认三步。
    /// </summary>
    public static IReadOnlyList<StepState> FlowSteps(int current, int count = 3) =>
        [.. Enumerable.Range(0, count).Select(index =>
            index < current ? StepState.Done
                : index == current ? StepState.Current : StepState.Pending)];

    /// <summary>任务路径的三步状态：前两步已完成，末步按结果核验为完成、停在步骤为失败，否则进行中。</summary>
    public static IReadOnlyList<StepState> TaskFlowSteps(bool resultVerified, bool stoppedAtStep) =>
        [StepState.Done, StepState.Done, resultVerified
            ? StepState.Done : stoppedAtStep ? StepState.Failed : StepState.Current];

    /// <summary>
    /// 主按钮的最小宽度：各文案宽度向上取整加 30 后的最大值，无文案时为 0。
    /// </summary>
    public static double PrimaryMinWidth(IEnumerable<double> labelWidths) =>
        labelWidths.Select(width => Math.Ceiling(width) + 30d).DefaultIfEmpty(0d).Max();

    /// <summary>卡片宽度已知且小于阈值时，校验行使用紧凑形态。</summary>
    public static bool ChannelRowCompact(double cardWidth) =>
        cardWidth > 0 && cardWidth < ChannelRowCompactWidth;

    /// <summary>通知文案：丢弃空行，最多保留前三行。</summary>
    public static string NoticeText(IEnumerable<string> lines)
    {
        // Empty strings are dropped before the three-line cut, so blank lines never use up one of
        // the three slots.
        string[] kept = [.. lines.Where(line => line.Length > 0)];
        return kept.Length == 0 ? "" : string.Join('\n', kept.Take(3));
    }
}
