/*
 * Reads one UsageSnapshot through CodexAppServerSource for each test. Each test starts a
 * CodexAccount with a usage body and points CODEX_HOME at its home before creating the source. An
 * empty executable path leaves the source to find the CLI itself. Bad JSON, a missing executable
 * and a child that exits at once must all surface as UsageUnavailableException.
 */
using CodexUsageViewer.Core;

namespace CodexUsageViewer.Tests;

/// <summary>
/// Through the real Codex CLI, found on PATH, and the stand-in account.
/// </summary>
public sealed class CodexAppServerSourceTests
{
    /// <summary>
    /// The round trip through Unix seconds drops sub-second parts, so these values equal the
    /// whole-second reset_at values returned in the snapshot. The reset is set two hours ahead.
    /// </summary>
    private static readonly DateTimeOffset FiveHourReset = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 7200);
    private static readonly DateTimeOffset WeeklyReset = FiveHourReset.AddDays(5);

    private static async Task<UsageSnapshot> ReadAsync(string usage, string executablePath = "")
    {
        using var account = new CodexAccount(usage);
        // The variable is process-wide and is set before the source starts its child, so each test
        // sets it again for its own account.
        Environment.SetEnvironmentVariable("CODEX_HOME", account.Home);
        await using var source = new CodexAppServerSource(executablePath);
        // Using declarations are disposed in reverse order, so the source shuts down before the
        // account's script is killed.
        return await source.ReadAsync(CancellationToken.None);
    }

    [Fact]
    public async Task ReadGivesTheAccountsPercentagesAndResetTimes()
    {
        var snapshot = await ReadAsync(CodexAccount.Usage(25, FiveHourReset, 40, WeeklyReset));
        Assert.Equal(("codex", 25, FiveHourReset, 40, WeeklyReset),
            (snapshot.LimitId, snapshot.FiveHour.UsedPercent, snapshot.FiveHour.ResetsAt, snapshot.Weekly.UsedPercent, snapshot.Weekly.ResetsAt));
    }

    [Fact]
    public async Task MissingWeeklyWindowKeepsTheFiveHourValue()
    {
        // A missing secondary_window gives a null Weekly with a message in WeeklyError instead of
        // an exception.
        var snapshot = await ReadAsync(CodexAccount.Usage(25, FiveHourReset, null, WeeklyReset));
        Assert.Equal(25, snapshot.FiveHour.UsedPercent);
        Assert.Null(snapshot.Weekly);
        Assert.Equal("このアカウントから1週間枠が返されませんでした。", snapshot.WeeklyError);
    }

    [Fact]
    public async Task FailingServerIsUnavailable()
        => await Assert.ThrowsAsync<UsageUnavailableException>(() => ReadAsync("not json"));

    [Fact]
    public async Task MissingExecutableIsUnavailable()
        => await Assert.ThrowsAsync<UsageUnavailableException>(() => ReadAsync(CodexAccount.Usage(25, FiveHourReset, 40, WeeklyReset), "/nonexistent/codex"));

    [Fact]
    public async Task ChildThatExitsIsUnavailable()
    {
        // /bin/true exits at once, so the source sees its child end before any answer.
        var error = await Assert.ThrowsAsync<UsageUnavailableException>(() => ReadAsync(CodexAccount.Usage(25, FiveHourReset, 40, WeeklyReset), "/bin/true"));
        Assert.StartsWith("Codex CLIが終了しました。", error.Message);
    }
}
