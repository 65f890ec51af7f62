namespace CodexUsageViewer.Core;

/// <summary>
/// Matches the two quota windows a UsageSnapshot carries: FiveHour and Weekly.
/// </summary>
public enum UsageWindowKind
{
    FiveHour,
    Weekly,
}
