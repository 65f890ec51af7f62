namespace CodexUsageViewer.Core;

/// <summary>
/// One quota window as read at ObservedAt. ResetsAt is null when the server gives no reset time.
/// </summary>
public sealed record UsageWindow(int UsedPercent, DateTimeOffset? ResetsAt, DateTimeOffset ObservedAt)
{
    /// <summary>
    /// Twice the longest wait between refreshes (300 s), so a value outlives one missed refresh
    /// but not a source that stopped answering.
    /// </summary>
    private static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(600);

    public int RemainingPercent => 100 - UsedPercent;

    /// <summary>
    /// A window whose reset time has been reached, or that was observed too long ago, no longer
    /// tells what is left.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => (ResetsAt is not { } reset || now < reset) && now - ObservedAt <= MaximumAge;
}
