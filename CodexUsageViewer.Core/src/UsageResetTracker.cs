namespace CodexUsageViewer.Core;

public sealed record UsageReset(UsageWindowKind Window, int RemainingPercent);

/// <summary>
/// Remembers the reset time last seen for each window, so a reset is reported once, when a later
/// snapshot shows that the time was reached and a new window began.
/// </summary>
public sealed class UsageResetTracker
{
    private readonly Dictionary<UsageWindowKind, DateTimeOffset?> _lastResets = [];

    public IReadOnlyList<UsageReset> Observe(UsageSnapshot snapshot, DateTimeOffset now)
    {
        var resets = new List<UsageReset>(2);
        foreach (var (kind, window) in new[] { (UsageWindowKind.FiveHour, snapshot.FiveHour), (UsageWindowKind.Weekly, snapshot.Weekly) })
        {
            if (window is null) continue;
            // The first observation of a window only seeds it, even when its reset time has passed
            // since.
            if (_lastResets.TryGetValue(kind, out var last) && last is { } previous && previous <= now && window.ResetsAt > previous)
                resets.Add(new UsageReset(kind, window.RemainingPercent));
            _lastResets[kind] = window.ResetsAt;
        }
        return resets;
    }

    public void Clear() => _lastResets.Clear();
}
