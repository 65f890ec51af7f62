/*
 * Runs a tray-only usage viewer: a native tray icon whose drawn number is the five-hour remaining
 * value, a hover popup, a context menu, a details window and a compact window, all fed from one
 * presentation built from the latest snapshot. A one-second WinForms timer redraws everything and
 * starts a refresh once _nextRefresh has passed. RefreshAsync reads the current IUsageSource, then
 * records the snapshot or an error and schedules the next read with backoff. ConfigureAsync
 * applies new settings and, when the executable path changes, cancels and awaits the running
 * refresh before swapping the source. ExitThreadCore turns every entry point into a no-op through
 * _closing before tearing things down. The Verify methods drive the tray with simulated shell
 * messages, throw InvalidOperationException on any mismatch and write their artifacts to the given
 * directory.
 */
using System.Globalization;
using CodexUsageViewer.Core;

namespace CodexUsageViewer;

internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Shell tray-icon callback codes, which NativeTrayIcon dispatches and the Verify methods send
    /// to simulate hover, left-click and right-click.
    /// </summary>
    internal const int NinPopupOpen = 0x406;
    internal const int NinPopupClose = 0x407;
    internal const int WmLButtonUp = 0x202;
    internal const int WmContextMenu = 0x7B;

    /// <summary>
    /// Picks DemoUsageSource over the real source and is passed to the tray icon, the presentation
    /// and the notifications.
    /// </summary>
    private readonly bool _demo;
    /// <summary>
    /// Its handle is forced into existence in the constructor, on the thread that builds this
    /// context; apart from that it is only disposed at exit.
    /// </summary>
    private readonly Control _uiAnchor = new();
    private readonly NativeTrayIcon _tray;
    private readonly UsagePopupForm _popup = new(verification: false);
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _fiveHourSummary = new() { Enabled = false };
    private readonly ToolStripMenuItem _fiveHourReset = new() { Enabled = false };
    private readonly ToolStripMenuItem _weeklySummary = new() { Enabled = false };
    private readonly ToolStripMenuItem _weeklyReset = new() { Enabled = false };
    private readonly ToolStripMenuItem _refreshMenu;
    /// <summary>
    /// Ticks once per second; each tick redraws the presentation and decides whether a refresh is
    /// due.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly CancellationTokenSource _shutdown = new();
    private readonly UsageResetTracker _resetTracker = new();
    private readonly Action<ResetNotification> _sendNotification;
    private AppSettings _settings;
    private string? _warning;
    private IUsageSource _source;
    private UsageSnapshot? _snapshot;
    private string? _error;
    /// <summary>
    /// _refreshing stops overlapping reads; _configuring allows only one settings dialog;
    /// _applyingSettings blocks refreshes and notifications while the source is being swapped;
    /// _closing makes every handler return early once shutdown begins.
    /// </summary>
    private bool _refreshing;
    private bool _configuring;
    private bool _applyingSettings;
    private bool _closing;
    /// <summary>
    /// Consecutive failed reads, capped at 4; it is the exponent of the refresh backoff.
    /// </summary>
    private int _failures;
    /// <summary>
    /// MinValue makes the first timer tick start a refresh at once.
    /// </summary>
    private DateTimeOffset _nextRefresh = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts as a completed task, so ConfigureAsync and ExitThreadCore can await it even if no
    /// refresh has run yet.
    /// </summary>
    private Task _refreshTask = Task.CompletedTask;
    private CancellationTokenSource? _refreshCancellation;
    private Icon? _icon;
    /// <summary>
    /// Text plus colour band of the icon last drawn; a new icon is rendered only when this key
    /// changes.
    /// </summary>
    private string? _iconKey;
    private DetailsForm? _details;
    private CompactUsageForm? _compactWindow;
    private SettingsForm? _settingsDialog;

    public TrayApplicationContext(bool demo, bool verification = false, Action<ResetNotification>? notificationSink = null)
    {
        _demo = demo;
        _ = _uiAnchor.Handle;
        // Settings must be loaded before CreateSource, which reads the executable path from them.
        _settings = AppSettings.Load(out _warning);
        _source = CreateSource();
        _refreshMenu = new ToolStripMenuItem("今すぐ更新", null, (_, _) => BeginRefresh());
        _menu.Items.AddRange([
            _fiveHourSummary,
            _fiveHourReset,
            new ToolStripSeparator(),
            _weeklySummary,
            _weeklyReset,
            new ToolStripSeparator(),
            new ToolStripMenuItem("詳細を表示", null, (_, _) => ShowDetails()),
            new ToolStripMenuItem("コンパクト表示を開く", null, (_, _) => ShowCompactWindow()),
            _refreshMenu,
            new ToolStripMenuItem("設定…", null, async (_, _) => await ConfigureAsync()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("終了", null, (_, _) => ExitThread())
        ]);
        _tray = new NativeTrayIcon(demo, verification) { ContextMenuStrip = _menu, Visible = true };
        // Notifications go to the tray balloon unless a sink is supplied, as the verification code
        // does to collect them in a list.
        _sendNotification = notificationSink ?? (notification => _tray.ShowNotification(notification.Title, notification.Body));
        _tray.PopupOpening += (_, _) => ShowPopup();
        _tray.PopupClosing += (_, _) => _popup.Hide();
        // Hides the popup as the menu opens; ShowPopup also refuses to show it while the menu is
        // visible, so the two never overlap.
        _menu.Opening += (_, _) => _popup.Hide();
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowDetails(); };
        // Draws the icon and menu once before the first tick, so the tray never appears without an
        // icon.
        UpdatePresentation();
        _timer.Tick += (_, _) =>
        {
            if (_closing) return;
            UpdatePresentation();
            // Hides the popup once the cursor leaves the icon bounds, even if no popup-close
            // message arrives.
            if (_popup.Visible && !_tray.GetBounds().Contains(Cursor.Position)) _popup.Hide();
            // Refreshes are never started while settings are being applied or a read is still
            // running.
            if (!_applyingSettings && !_refreshing && DateTimeOffset.UtcNow >= _nextRefresh) BeginRefresh();
        };
        _timer.Start();
    }

    private IUsageSource CreateSource()
        => _demo
            ? new DemoUsageSource()
            : new CodexAppServerSource(_settings.CodexExecutablePath);

    private void BeginRefresh()
    {
        // Keeps the task so ConfigureAsync and ExitThreadCore can await the read in progress.
        if (_closing || _applyingSettings || _refreshing) return;
        _refreshTask = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        _refreshing = true;
        // Linked to _shutdown, so both an exit and a source change in ConfigureAsync cancel the
        // read.
        _refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        // Redraws with _refreshing set, which disables the refresh menu item and tells the details
        // window a read is running.
        UpdatePresentation();
        try
        {
            AcceptSnapshot(await _source.ReadAsync(_refreshCancellation.Token), DateTimeOffset.UtcNow);
            _error = null;
            _failures = 0;
        }
        catch (OperationCanceledException) when (_refreshCancellation.IsCancellationRequested)
        {
            // A cancelled read leaves _error and _failures as they were; the finally block still
            // runs and schedules the next read.
            return;
        }
        catch (Exception ex)
        {
            // UsageUnavailableException messages are shown as they are; any other failure gets a
            // generic message.
            _error = ex is UsageUnavailableException
                ? ex.Message
                : "利用状況を取得できません。Codex CLIの設定と接続を確認してください。";
            _failures = Math.Min(_failures + 1, 4);
        }
        finally
        {
            _refreshing = false;
            // Example with a 60 s interval: 0 failures gives 60 s, 1 gives 120, 2 gives 240, 3 and
            // 4 reach the 300 s cap. Intervals above 300 s are also clamped to 300 even after a
            // successful read.
            var delay = Math.Min(300, _settings.RefreshIntervalSeconds * Math.Pow(2, _failures));
            _nextRefresh = DateTimeOffset.UtcNow.AddSeconds(delay);
            if (_error is null)
            {
                // After a successful read, moves the next read forward to any reset time that
                // comes first. With a read due in 60 s and a five-hour reset in 20 s, the read
                // happens at the reset.
                foreach (var reset in new[] { _snapshot?.FiveHour?.ResetsAt, _snapshot?.Weekly?.ResetsAt })
                {
                    if (reset is { } at && at > DateTimeOffset.UtcNow && at < _nextRefresh) _nextRefresh = at;
                }
            }

            // Cleared after disposal, so the ?.Cancel in ConfigureAsync skips it once the read is
            // over.
            _refreshCancellation.Dispose();
            _refreshCancellation = null;
            if (!_closing) UpdatePresentation();
        }
    }

    private void AcceptSnapshot(UsageSnapshot snapshot, DateTimeOffset now)
    {
        _snapshot = snapshot;
        // Observe runs even when the notification is then held back, so a transition seen while
        // notifications are off or settings are being applied is consumed and not replayed later.
        var transitions = _resetTracker.Observe(snapshot, now);
        var notification = ResetNotification.Create(transitions, _settings, _demo);
        if (notification is not null && !_closing && !_applyingSettings) _sendNotification(notification);
    }

    private void UpdatePresentation()
    {
        var now = DateTimeOffset.UtcNow;
        var presentation = TrayPresentation.Create(_snapshot, _error is not null, _demo, now);
        var remaining = presentation.FiveHourRemaining;
        var text = remaining?.ToString(CultureInfo.InvariantCulture) ?? "--";
        // Remaining 15 gives "15:medium", 8 gives "8:low" and 50 gives "50:normal". A null
        // remaining gives "--", and since both comparisons are false for null, the band is
        // "normal".
        var key = text + ":" + (remaining <= 10 ? "low" : remaining <= 20 ? "medium" : "normal");
        if (key != _iconKey)
        {
            var icon = IconRenderer.Create(text, remaining);
            // The new icon is set on the tray before the old one is disposed, so the tray never
            // holds a disposed icon.
            _tray.Icon = icon;
            _icon?.Dispose();
            _icon = icon;
            _iconKey = key;
        }

        _fiveHourSummary.Text = presentation.FiveHourSummary;
        _fiveHourReset.Text = presentation.FiveHourReset;
        _weeklySummary.Text = presentation.WeeklySummary;
        _weeklyReset.Text = presentation.WeeklyReset;
        _tray.Text = presentation.ToolTip;
        _popup.SetPresentation(presentation, _settings.Theme);
        if (_compactWindow is { IsDisposed: false })
            _compactWindow.SetPresentation(presentation, _settings.Theme);
        // Manual refresh is offered only when BeginRefresh would actually start one.
        _refreshMenu.Enabled = !_refreshing && !_applyingSettings;
        if (_details is { IsDisposed: false })
            _details.UpdateUsage(_snapshot, _error, _warning, _refreshing, now);
    }

    internal void ShowDetails()
    {
        if (_closing) return;
        _popup.Hide();
        // A single details window is kept; its event handlers are attached only when it is
        // created, so reopening it does not add handlers twice.
        if (_details is null || _details.IsDisposed)
        {
            _details = new DetailsForm(_demo, _settings.Theme);
            _details.RefreshRequested += (_, _) => BeginRefresh();
            _details.SettingsRequested += async (_, _) => await ConfigureAsync();
        }

        // Fills the details window with current data before it becomes visible.
        UpdatePresentation();
        _details.Show();
        _details.Activate();
    }

    private void ShowPopup()
    {
        if (_closing || _menu.Visible) return;
        UpdatePresentation();
        _popup.ShowAt(_tray.GetBounds());
    }

    internal void ShowCompactWindow()
    {
        if (_closing) return;
        _popup.Hide();
        if (_compactWindow is null || _compactWindow.IsDisposed)
            _compactWindow = new CompactUsageForm();
        UpdatePresentation();
        // Positions the window only when it is hidden, so calling this on an open window keeps the
        // place the user moved it to.
        if (!_compactWindow.Visible)
            _compactWindow.ShowAt(_tray.GetBounds());
        _compactWindow.Activate();
    }

    internal void VerifyCompactWindow(string outputDirectory)
    {
        ShowCompactWindow();
        var first = _compactWindow!;
        ShowCompactWindow();
        if (!ReferenceEquals(first, _compactWindow))
            throw new InvalidOperationException("Duplicate compact windows were created.");
        first.VerifyLayout();
        first.VerifyInteraction(outputDirectory);

        // Moves the window away from its placed position, so a live update that repositions it is
        // detected.
        var originalLocation = first.Location + new Size(-30, -20);
        first.Location = originalLocation;
        var observedAt = DateTimeOffset.UtcNow;
        var usageSnapshot = new UsageSnapshot(
            "codex",
            new UsageWindow(0, observedAt.AddHours(1), observedAt),
            new UsageWindow(91, observedAt.AddDays(1), observedAt),
            observedAt);
        first.SetPresentation(TrayPresentation.Create(usageSnapshot, false, true, observedAt), ThemeMode.Dark);
        if (first.Location != originalLocation)
            throw new InvalidOperationException("Live updates moved the compact window.");

        // A hover-close message must close only the popup, not the compact window.
        _tray.DispatchNotification(NinPopupClose);
        if (!first.Visible)
            throw new InvalidOperationException("Hover-close incorrectly hid the compact window.");

        first.VerifyCloseCommand();
        if (!first.IsDisposed || _closing)
            throw new InvalidOperationException("Closing the compact window stopped the app.");
        ShowCompactWindow();
        // Closing disposes the form, so reopening must build a new instance whose TopMost starts
        // off.
        if (_compactWindow is null || _compactWindow.TopMost || ReferenceEquals(first, _compactWindow))
            throw new InvalidOperationException("Reopening the compact window did not reset topmost to OFF.");
        _compactWindow.Close();
    }

    internal void VerifyTrayPresentation(string outputDirectory)
    {
        var parts = _tray.Text.Split('\n');
        // The expected 75% and 60% are 100 minus the 25 and 40 used values from DemoUsageSource,
        // so this check depends on the demo snapshot being current.
        if (parts.Length != 3 || parts[0] != "Codex Usage Limits [DEMO]" ||
            !parts[1].StartsWith("5h:  75% | Reset: ", StringComparison.Ordinal) ||
            !parts[2].StartsWith("1w:  60% | Reset: ", StringComparison.Ordinal))
            throw new InvalidOperationException("Weekly tooltip/menu values were not updated.");
        if (_weeklySummary.Text?.Contains("1週間枠：残り 60%", StringComparison.Ordinal) != true ||
            _weeklyReset.Text?.StartsWith("リセット：", StringComparison.Ordinal) != true)
            throw new InvalidOperationException("Weekly tooltip/menu values were not updated.");
        File.WriteAllText(Path.Combine(outputDirectory, "tray-tooltip.txt"), _tray.Text);
        if (!_tray.Registered)
            throw new InvalidOperationException("Native notification icon was not registered.");

        // The popup must show without activation, so the active form is captured and compared
        // after the hover message.
        var activeForm = Form.ActiveForm;
        _tray.DispatchNotification(NinPopupOpen);
        if (!_popup.Visible || !ReferenceEquals(Form.ActiveForm, activeForm))
            throw new InvalidOperationException("Hover popup was not shown without activation.");
        _popup.VerifyLayout();
        _tray.DispatchNotification(NinPopupClose);
        if (_popup.Visible)
            throw new InvalidOperationException("Hover popup did not close.");

        // Goes through the MouseClick handler attached in the constructor, which opens the details
        // window.
        _tray.DispatchNotification(WmLButtonUp);
        if (_details?.Visible != true)
            throw new InvalidOperationException("Left-click did not open details.");
        _tray.DispatchNotification(WmContextMenu);
        if (!_menu.Visible)
            throw new InvalidOperationException("Right-click did not open the context menu.");
        // Finishes pending painting before the menu is drawn into the bitmap.
        _menu.Update();
        using var menuBitmap = new Bitmap(_menu.Width, _menu.Height);
        _menu.DrawToBitmap(menuBitmap, new Rectangle(Point.Empty, _menu.Size));
        menuBitmap.Save(Path.Combine(outputDirectory, "tray-menu.png"), System.Drawing.Imaging.ImageFormat.Png);
        _menu.Close();
    }

    internal void VerifyResetNotifications(List<ResetNotification> notifications, string outputDirectory)
    {
        // Settings, snapshot and tracker state are restored in finally, so the live app keeps its
        // own settings and does not notify for the transitions made here.
        var originalSettings = _settings;
        var originalSnapshot = _snapshot;
        notifications.Clear();
        _resetTracker.Clear();
        try
        {
            _settings = _settings with { NotifyFiveHourReset = true, NotifyWeeklyReset = true };
            var now = DateTimeOffset.UtcNow;
            var expired = now.AddMinutes(-2);
            var expiredAt = now.AddMinutes(-1);
            // Seeds the tracker with resets that are already past; this first observation must not
            // notify.
            AcceptSnapshot(new UsageSnapshot(
                "codex",
                new UsageWindow(90, expiredAt, expired),
                new UsageWindow(80, expiredAt, expired),
                expired), expired); // startup seed only; expired reset must not notify
            if (notifications.Count != 0) throw new InvalidOperationException("Startup sent a reset notification.");

            var used = new UsageSnapshot(
                "codex",
                new UsageWindow(1, now.AddHours(5), now),
                new UsageWindow(0, now.AddDays(7), now),
                now);
            // Used values 1 and 0 give one combined notification showing 99% and 100% remaining.
            AcceptSnapshot(used, now);
            if (notifications is not [{ Title: "Codex Usage Limits [DEMO]", Body: "5時間枠がリセットされました。残り：99%\n1週間枠がリセットされました。残り：100%" }])
                throw new InvalidOperationException("Simultaneous resets were not combined with actual remaining values.");

            AcceptSnapshot(used, now); // same reset time, processed again
            if (notifications.Count != 1) throw new InvalidOperationException("A reset notification was duplicated.");

            // Both resets happen while notifications are off; turning them back on and observing
            // the same snapshot must not send them late.
            _settings = _settings with { NotifyFiveHourReset = false, NotifyWeeklyReset = false };
            now = now.AddDays(8);
            used = new UsageSnapshot("codex", new UsageWindow(2, now.AddHours(5), now),
                new UsageWindow(3, now.AddDays(7), now), now);
            AcceptSnapshot(used, now);
            _settings = _settings with { NotifyFiveHourReset = true, NotifyWeeklyReset = true };
            AcceptSnapshot(used, now);
            if (notifications.Count != 1)
                throw new InvalidOperationException("OFF notifications were sent or replayed on re-enable.");

            // Each pass enables only one kind, so the five-hour pass expects 98% (used 2) and the
            // weekly pass expects 97% (used 3).
            foreach (var fiveHour in new[] { true, false })
            {
                _settings = _settings with { NotifyFiveHourReset = fiveHour, NotifyWeeklyReset = !fiveHour };
                now = now.AddDays(8);
                used = new UsageSnapshot("codex", new UsageWindow(2, now.AddHours(5), now),
                    new UsageWindow(3, now.AddDays(7), now), now);
                AcceptSnapshot(used, now);
                var expected = fiveHour ? "5時間枠がリセットされました。残り：98%" : "1週間枠がリセットされました。残り：97%";
                if (notifications[^1].Body != expected)
                    throw new InvalidOperationException("Individual reset notification setting was ignored.");
            }
            // Three in total: the combined one plus one per loop pass.
            if (notifications.Count != 3) throw new InvalidOperationException("Unexpected reset notification count.");

            File.WriteAllText(
                Path.Combine(outputDirectory, "reset-notification-messages.txt"),
                string.Join("\n\n", notifications.Select(item => item.Title + "\n" + item.Body)));
            // Sends a real notification straight through the tray, bypassing the sink, to check
            // that the shell accepts it.
            if (!_tray.ShowNotification("Codex Usage Limits [TEST]", "リセット通知の表示テストです（サンプル値）。\n5時間枠：残り99%／1週間枠：残り100%"))
                throw new InvalidOperationException("Windows did not accept the test notification.");
            File.WriteAllText(
                Path.Combine(outputDirectory, "notification-shell.txt"),
                "PASS Shell_NotifyIcon accepted the sample notification. Visibility and sound depend on Windows settings; acceptance does not prove display.");
        }
        finally
        {
            _settings = originalSettings;
            _snapshot = originalSnapshot;
            _resetTracker.Clear();
            // Reseeds the tracker from the live snapshot, so the next real read compares against
            // it rather than against test data.
            if (originalSnapshot is not null) _resetTracker.Observe(originalSnapshot, DateTimeOffset.UtcNow);
        }
    }

    private async Task ConfigureAsync()
    {
        if (_closing || _configuring) return;
        _popup.Hide();
        _configuring = true;
        UpdatePresentation();
        try
        {
            using var dialog = new SettingsForm(_settings);
            _settingsDialog = dialog;
            // The dialog is owned by the details window only when that window is open and visible.
            if (dialog.ShowDialog(_details is { IsDisposed: false, Visible: true } ? _details : null) != DialogResult.OK || _closing)
                return;

            // Only a change of executable path, compared ignoring case, needs a new source; other
            // settings take effect by replacing _settings.
            var sourceChanged = !string.Equals(_settings.CodexExecutablePath, dialog.Settings.CodexExecutablePath, StringComparison.OrdinalIgnoreCase);
            // A changed interval restarts the schedule from now using the new value.
            if (_settings.RefreshIntervalSeconds != dialog.Settings.RefreshIntervalSeconds)
                _nextRefresh = DateTimeOffset.UtcNow.AddSeconds(dialog.Settings.RefreshIntervalSeconds);

            _settings = dialog.Settings;
            _warning = null;
            if (_details is { IsDisposed: false }) _details.SetTheme(_settings.Theme);
            if (!sourceChanged) return;

            // From here the order matters: block new refreshes, cancel and await the running read,
            // then dispose the old source. The exit may start during either await, so _closing is
            // checked after each.
            _applyingSettings = true;
            _refreshCancellation?.Cancel();
            await _refreshTask;
            if (_closing) return;
            await _source.DisposeAsync();
            if (_closing) return;
            _source = CreateSource();
            _resetTracker.Clear();
            _snapshot = null;
            _error = null;
            _warning = null;
            _failures = 0;
            // Tracker, snapshot, error and backoff are cleared for the new source, and MinValue
            // makes the next tick read from it at once.
            _nextRefresh = DateTimeOffset.MinValue;
        }
        finally
        {
            // Runs on every return path, including the early ones, so the flags never stay set.
            _settingsDialog = null;
            _configuring = false;
            _applyingSettings = false;
            if (!_closing) UpdatePresentation();
        }
    }

    /// <summary>
    /// Order matters: stop the timer and close the dialog first, then cancel _shutdown, which also
    /// cancels the linked refresh token. The running read is awaited before its source is disposed,
    /// and the UI objects are disposed last, just before the base call ends the message loop.
    /// </summary>
    protected override async void ExitThreadCore()
    {
        // ExitThread may be called more than once; only the first call runs the shutdown.
        if (_closing) return;
        _closing = true;
        _timer.Stop();
        _settingsDialog?.Close();
        _tray.Visible = false;
        _shutdown.Cancel();
        try
        {
            await _refreshTask;
            await _source.DisposeAsync();
        }
        finally
        {
            _details?.Close();
            _compactWindow?.Close();
            _tray.Dispose();
            _popup.Dispose();
            _icon?.Dispose();
            _menu.Dispose();
            _timer.Dispose();
            _shutdown.Dispose();
            _uiAnchor.Dispose();
            base.ExitThreadCore();
        }
    }

    /// <summary>
    /// Fixed demo data: 25 and 40 used, with the five-hour reset two hours after construction and
    /// the weekly reset five days after that.
    /// </summary>
    private sealed class DemoUsageSource : IUsageSource
    {
        private readonly DateTimeOffset _reset = DateTimeOffset.UtcNow.AddHours(2);

        public Task<UsageSnapshot> ReadAsync(CancellationToken cancellationToken)
            => Task.FromResult(new UsageSnapshot(
                "codex",
                new UsageWindow(25, _reset, DateTimeOffset.UtcNow),
                new UsageWindow(40, _reset.AddDays(5), DateTimeOffset.UtcNow),
                DateTimeOffset.UtcNow));

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
