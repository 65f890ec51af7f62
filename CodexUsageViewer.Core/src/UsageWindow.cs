namespace CodexUsageViewer.Core;

/// <summary>
/// One quota window as read at ObservedAt. ResetsAt is null when the server gives no reset time.
/// </summary>
public sealed record UsageWindow(int UsedPercent, DateTimeOffset? ResetsAt, DateTimeOffset ObservedAt)
{
    public int RemainingPercent => 100 - UsedPercent;

    /// <summary>
    /// A window whose reset time has been reached no longer tells what is left. A source that
    /// stops answering shows as a failed refresh instead.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => ResetsAt is not { } reset || now < reset;
}
