/*
 * Serves as the entry point: it either renders a UI preview to a given output path and exits, or
 * starts the tray application under a named per-session mutex so only one copy runs. Demo mode
 * uses its own mutex name, so a demo and a normal instance can run side by side. ResetNotification
 * turns reset events into one toast title and body, filtered by the user's settings.
 */
using System.Threading;
using CodexUsageViewer.Core;

namespace CodexUsageViewer;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Matches exactly two arguments. Any failure is printed to standard error and becomes exit
        // code 1 instead of a crash dialog.
        if (args is ["--render-preview" or "--verify-ui", var output])
        {
            try
            {
                PreviewRenderer.Save(output);
                if (args[0] == "--verify-ui")
                    PreviewRenderer.CheckTrayLifecycle(output);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"UI verification failed: {exception.GetType().Name}: {exception.Message}");
                Environment.ExitCode = 1;
            }
            return;
        }
        var demo = args is ["--demo"];
        if (args.Length > 0 && !demo)
        {
            MessageBox.Show("使用方法：CodexUsageViewer.exe [--demo]", "Codex Usage Viewer");
            return;
        }
        // The mutex is requested as initially owned. Only the first instance gets createdNew, and
        // only that path reaches ReleaseMutex below.
        using var mutex = new Mutex(true, @"Local\CodexUsageViewer" + (demo ? ".Demo" : ""), out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show("すでに起動しています。通知領域のアイコンを確認してください。", "Codex Usage Viewer");
            return;
        }
        try
        {
            using var context = new TrayApplicationContext(demo);
            Application.Run(context);
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }
}

internal sealed record ResetNotification(string Title, string Body)
{
    internal static ResetNotification? Create(IReadOnlyList<UsageReset> resets, AppSettings settings, bool demo)
    {
        var bodies = new List<string>(2);
        foreach (var reset in resets)
        {
            // Any window that is not the five-hour one is treated as weekly. If every reset is
            // disabled, Create returns null.
            var enabled = reset.Window == UsageWindowKind.FiveHour ? settings.NotifyFiveHourReset : settings.NotifyWeeklyReset;
            if (!enabled) continue;
            var label = reset.Window == UsageWindowKind.FiveHour ? "5時間枠" : "1週間枠";
            bodies.Add($"{label}がリセットされました。残り：{reset.RemainingPercent}%");
        }
        return bodies.Count == 0 ? null : new ResetNotification("Codex Usage Limits" + (demo ? " [DEMO]" : ""), string.Join("\n", bodies));
    }
}
