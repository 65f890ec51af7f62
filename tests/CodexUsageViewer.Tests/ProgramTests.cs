/*
 * Launches the built CodexUsageViewer.exe as a separate process and reads its stderr. The exe is
 * run directly, or through mono when the tests themselves run on Mono. One test runs --verify-ui
 * into a temporary folder and expects exit code 0 plus a report file. The other starts against a
 * CodexAccount with a fresh profile and waits for the usage lines. It then rewrites the usage file
 * to simulate a five-hour reset and expects one notification.
 */
using System.Diagnostics;

namespace CodexUsageViewer.Tests;

/// <summary>
/// Runs the built program as a user would; on Linux its tray is the stand-in shell, which prints
/// the tooltip and each balloon to stderr.
/// </summary>
public sealed class ProgramTests
{
    private static Process Start(string arguments, Action<ProcessStartInfo>? prepare = null)
    {
        var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CodexUsageViewer.exe");
        // Mono.Runtime resolves only under Mono, where the exe must be started through the mono
        // launcher.
        var start = Type.GetType("Mono.Runtime") is null
            ? new ProcessStartInfo(program, arguments)
            : new ProcessStartInfo("mono", $"\"{program}\" {arguments}");
        start.UseShellExecute = false;
        start.RedirectStandardError = true;
        prepare?.Invoke(start);
        return Process.Start(start)!;
    }

    [Fact]
    public void VerifyUiPassesEveryCheck()
    {
        var output = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            using var program = Start($"--verify-ui \"{output}\"");
            // Reading stderr to its end before waiting keeps a full pipe from stalling the child.
            // ReadToEnd returns once the child closes stderr.
            var errors = program.StandardError.ReadToEnd();
            Assert.True(program.WaitForExit(120_000));
            // The collected stderr becomes the failure message.
            Assert.True(program.ExitCode == 0, errors);
            Assert.True(File.Exists(Path.Combine(output, "ui-verification.txt")));
        }
        finally
        {
            Directory.Delete(output, true);
        }
    }

    [Fact]
    public void NormalStartShowsTheAccountsUsageAndNotifiesAResetOnce()
    {
        // The five-hour reset is 15 seconds ahead, so the program soon passes it. The later file
        // then shows a new reset time.
        var now = DateTimeOffset.UtcNow;
        using var account = new CodexAccount(CodexAccount.Usage(25, now.AddSeconds(15), 40, now.AddDays(5)));
        using var program = Start("", start =>
        {
            start.EnvironmentVariables["CODEX_HOME"] = account.Home;
            // A fresh profile, so the settings are the defaults.
            start.EnvironmentVariables["HOME"] = account.Folder;
            start.EnvironmentVariables["XDG_DATA_HOME"] = account.Folder;
        });
        using var watchdog = new CancellationTokenSource(90_000);
        // After 90 seconds the program is killed, so a blocked ReadLine returns null and Next
        // throws.
        using var _ = watchdog.Token.Register(() => program.Kill());
        try
        {
            var lines = new List<string>();
            string Next()
            {
                // Null marks the end of stderr. The exception message carries every line read so
                // far.
                lines.Add(program.StandardError.ReadLine() ?? throw new InvalidOperationException(string.Join("\n", lines)));
                return lines[^1];
            }
            // The lines show remaining percent: 25 used gives 75% and 40 used gives 60%.
            while (!Next().StartsWith("5h:  75% | Reset: ")) { }
            Assert.StartsWith("1w:  60% | Reset: ", Next());
            // The five-hour window passes its reset: a new, later reset time with nothing used.
            File.WriteAllText(account.UsageFile, CodexAccount.Usage(0, now.AddHours(5), 40, now.AddDays(5)));
            while (!Next().StartsWith("[tray] notification: ")) { }
            // With 0 used after the reset, the notification reports 100% remaining.
            Assert.Equal("5時間枠がリセットされました。残り：100%", Next());
            Assert.Equal("[tray] tooltip:", Next());
        }
        finally
        {
            if (!program.HasExited) program.Kill();
        }
    }
}
