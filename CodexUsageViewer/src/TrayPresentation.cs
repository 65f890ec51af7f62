using CodexUsageViewer.Core;

namespace CodexUsageViewer;

/// <summary>
/// The texts that the tray icon, its menu, the hover popup and the compact window show for one
/// state. Each window is shown only while it is fresh, independently of the other.
/// </summary>
internal sealed record TrayPresentation(
    string ToolTip,
    int? FiveHourRemaining,
    string FiveHourSummary,
    string FiveHourReset,
    int? WeeklyRemaining,
    string WeeklySummary,
    string WeeklyReset)
{
    /// <summary>
    /// A failed refresh hides both windows, so earlier values are never shown as current.
    /// </summary>
    internal static TrayPresentation Create(UsageSnapshot? snapshot, bool failed, bool demo, DateTimeOffset now)
    {
        var fiveHour = !failed && snapshot?.FiveHour is { } five && five.IsFresh(now) ? five : null;
        var weekly = !failed && snapshot?.Weekly is { } week && week.IsFresh(now) ? week : null;
        // The tooltip's three lines stay well under the shell's 127 characters.
        var toolTip = "Codex Usage Limits" + (demo ? " [DEMO]" : "")
            + $"\n5h:  {Percent(fiveHour)} | Reset: {Reset(fiveHour, "--/-- --:--")}"
            + $"\n1w:  {Percent(weekly)} | Reset: {Reset(weekly, "--/-- --:--")}";
        return new TrayPresentation(
            toolTip,
            fiveHour?.RemainingPercent,
            $"5時間枠：残り {Percent(fiveHour)}",
            $"リセット：{Reset(fiveHour, "不明")}",
            weekly?.RemainingPercent,
            $"1週間枠：残り {Percent(weekly)}",
            $"リセット：{Reset(weekly, "不明")}");
    }

    private static string Percent(UsageWindow? window) => window is null ? "--%" : $"{window.RemainingPercent}%";

    private static string Reset(UsageWindow? window, string unknown)
        => window?.ResetsAt is { } resetsAt ? resetsAt.ToLocalTime().ToString("MM/dd HH:mm") : unknown;
}
