/*
 * Tests UsageResetTracker and UsageWindow freshness against a fixed clock, Now. Snapshot gives
 * both windows the same used percent, and a null weekly reset leaves Weekly null.
 */
using CodexUsageViewer.Core;

namespace CodexUsageViewer.Tests;

public sealed class UsageModelTests
{
    private static readonly DateTimeOffset Now = new(2027, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private static UsageSnapshot Snapshot(int used, DateTimeOffset fiveHourReset, DateTimeOffset? weeklyReset)
        => new("codex", new UsageWindow(used, fiveHourReset, Now), weeklyReset is { } reset ? new UsageWindow(used, reset, Now) : null!, Now);

    [Fact]
    public void TrackerSeedsFirstThenReportsEachResetOnce()
    {
        var tracker = new UsageResetTracker();
        // The first observation only seeds the tracker, even though both resets are already a
        // minute past.
        Assert.Empty(tracker.Observe(Snapshot(90, Now.AddMinutes(-1), Now.AddMinutes(-1)), Now));
        var renewed = Snapshot(10, Now.AddHours(5), Now.AddDays(7));
        // The reported resets carry the old used value of 90, not the renewed 10.
        Assert.Equal([new UsageReset(UsageWindowKind.FiveHour, 90), new UsageReset(UsageWindowKind.Weekly, 90)], tracker.Observe(renewed, Now));
        Assert.Empty(tracker.Observe(renewed, Now));
    }

    [Fact]
    public void TrackerWaitsForTheResetTimeAndSkipsAMissingWindow()
    {
        var tracker = new UsageResetTracker();
        tracker.Observe(Snapshot(50, Now.AddHours(1), Now.AddDays(1)), Now);
        // A later reset time seen before the last one was reached is no reset.
        Assert.Empty(tracker.Observe(Snapshot(50, Now.AddHours(2), Now.AddDays(1)), Now));
        var later = Now.AddDays(2);
        // Two days on, both earlier resets have passed, but only the five-hour one is reported
        // because Weekly is null.
        Assert.Equal([new UsageReset(UsageWindowKind.FiveHour, 50)], tracker.Observe(Snapshot(50, later.AddHours(5), null), later));
    }

    [Fact]
    public void WindowIsStaleFromItsResetOnHoweverLongAgoItWasObserved()
    {
        var window = new UsageWindow(25, Now.AddDays(5), Now);
        Assert.True(window.IsFresh(Now.AddHours(2)));
        // A reset equal to the current time already counts as stale.
        Assert.False((window with { ResetsAt = Now }).IsFresh(Now));
    }
}
