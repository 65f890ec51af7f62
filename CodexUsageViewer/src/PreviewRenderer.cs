/*
 * Drives the app's Windows Forms windows and tray text with a fixed sample snapshot, checks their
 * controls, palettes and pixels, and saves PNG screenshots into an output directory. Save runs the
 * offline checks in a set order: settings and theme persistence first, then tooltip formatting,
 * hover popup, compact window, details and settings forms in each theme, and finally an icon
 * sheet. CheckTrayLifecycle instead runs a real message loop in which a timer steps a tray context
 * through opening, verifying and closing its windows, and writes a pass note only if nothing
 * threw. Every failed check throws InvalidOperationException through Assert, which ends the run at
 * that point.
 */
using System.Runtime.Versioning;
using CodexUsageViewer.Core;

namespace CodexUsageViewer;

static class PreviewRenderer
{
    public static void Save(string outputDirectory)
    {
        // The directory must exist before CheckThemeSettings, because that check writes
        // test-settings.json into it.
        Directory.CreateDirectory(outputDirectory);
        // One captured clock feeds every check, so reset times stay exactly two hours and five
        // days ahead, and the expiry cases below can be hit on the boundary.
        var now = DateTimeOffset.Now;
        CheckThemeSettings(outputDirectory);
        // The checks treat the first window argument as the used percent: 25 and 40 used are
        // expected to show as 75 % and 60 % remaining.
        var snapshot = new UsageSnapshot("codex",
            new UsageWindow(25, now.AddHours(2), now),
            new UsageWindow(40, now.AddDays(5), now),
            now, null, null);
        CheckTrayFormatting(snapshot, now);
        CheckPopupRendering(snapshot, now, outputDirectory);
        CheckCompactRendering(snapshot, now, outputDirectory);
        using var form = new DetailsForm(true, ThemeMode.Light);
        form.UpdateUsage(snapshot, null, null, false, now);
        RenderForm(form, Path.Combine(outputDirectory, "details.png"));
        form.SetTheme(ThemeMode.Dark);
        Assert(form.BackColor == ThemePalette.DarkPalette.Background, "Details dark theme did not apply.");
        RenderForm(form, Path.Combine(outputDirectory, "details-dark.png"));
        // With no snapshot and an error message, the form is rendered dark and then light, giving
        // both error screenshots.
        form.UpdateUsage(null, "Codexが利用枠を返せませんでした。CLIのChatGPTログインとネットワークを確認してください。", null, false, now);
        RenderForm(form, Path.Combine(outputDirectory, "error-dark.png"));
        form.SetTheme(ThemeMode.Light);
        RenderForm(form, Path.Combine(outputDirectory, "error.png"));
        // The weekly window is removed and a weekly error is given, and the five-hour label must
        // still read 75 %, so one missing window cannot blank the other.
        form.UpdateUsage(snapshot with { Weekly = null, WeeklyError = "このアカウントから1週間枠が返されませんでした。" }, null, null, false, now);
        Assert(form.Descendants().OfType<Label>().Any(label => label.Text == "75 %"), "Missing weekly data hid five-hour data.");
        RenderForm(form, Path.Combine(outputDirectory, "weekly-unavailable.png"));
        // Moving the clock two hours ahead puts it exactly on the five-hour reset time. The check
        // then requires the five-hour label to fall back to "-- %" and the weekly one to keep 60 %.
        form.UpdateUsage(snapshot, null, null, false, now.AddHours(2));
        // Labels are matched by exact text, so any percent label other than the placeholder or 60
        // %, such as a leftover 75 %, fails the check.
        Assert(!form.Descendants().OfType<Label>().Any(label => label.Text.EndsWith(" %") && label.Text is not "-- %" and not "60 %")
            && form.Descendants().OfType<Label>().Any(label => label.Text == "60 %"), "Five-hour expiry hid valid weekly data or kept expired data.");
        var settings = new AppSettings { Theme = ThemeMode.Light };
        using var settingsForm = new SettingsForm(settings, null);
        RenderForm(settingsForm, Path.Combine(outputDirectory, "settings.png"));
        var theme = settingsForm.Descendants().OfType<ThemeComboBox>().Single();
        // The assertions rely on index 2 being dark, index 1 light and index 0 system. Changing
        // the selection is expected to recolour the open form without saving.
        theme.SelectedIndex = 2;
        Assert(settingsForm.BackColor == ThemePalette.DarkPalette.Background, "Theme selection did not preview dark mode.");
        RenderForm(settingsForm, Path.Combine(outputDirectory, "settings-dark.png"));
        // The callback focuses the path editor before capture, so CheckInputBorders sees one
        // focused field and expects the Muted colour on that one only.
        RenderForm(settingsForm, Path.Combine(outputDirectory, "settings-dark-focused.png"), form =>
        {
            var editor = form.Descendants().OfType<TextBox>().Single(editor => editor.Name == "CodexExecutablePath");
            form.Activate(); editor.Select(); editor.Focus();
            CheckInputBorders(form, ThemePalette.DarkPalette);
        });
        theme.SelectedIndex = 1;
        RenderForm(settingsForm, Path.Combine(outputDirectory, "settings-light-focused.png"), form =>
        {
            var editor = form.Descendants().OfType<TextBox>().Single(editor => editor.Name == "CodexExecutablePath");
            form.Activate(); editor.Select(); editor.Focus();
            CheckInputBorders(form, ThemePalette.Light);
        });
        theme.SelectedIndex = 0;
        Assert(settingsForm.BackColor == ThemedForm.ResolvePalette(ThemeMode.System).Background, "System theme did not resolve.");
        // The sheet is 640 by 230: the top 115 rows keep the light background and the bottom 115
        // rows are filled near-black like a taskbar. Each value gets a 104-pixel column, and row 1
        // is offset 115 down. For example, index 2 (20) in row 1 puts the 16-pixel icon at (232,
        // 133), the 32-pixel icon at (256, 127) and its caption at (232, 173).
        using var icons = new Bitmap(640, 230);
        using var graphics = Graphics.FromImage(icons);
        graphics.Clear(ThemePalette.Light.Background);
        using var taskbarBrush = new SolidBrush(Color.FromArgb(24, 24, 24));
        graphics.FillRectangle(taskbarBrush, 0, 115, 640, 115);
        // A null value is the unknown state, drawn with the text "--".
        var percents = new int?[] { 100, 75, 20, 10, 0, null };
        using var font = new Font("Segoe UI", 10);
        for (var index = 0; index < percents.Length; index++)
        {
            var percent = percents[index];
            var text = percent?.ToString() ?? "--";
            for (var row = 0; row < 2; row++)
            {
                using var small = IconRenderer.RenderBitmap(text, percent, 16);
                using var large = IconRenderer.RenderBitmap(text, percent, 32);
                graphics.DrawImageUnscaled(small, 24 + index * 104, 18 + row * 115);
                graphics.DrawImageUnscaled(large, 48 + index * 104, 12 + row * 115);
                // Black text goes on the light row and white text on the dark row.
                graphics.DrawString(text + "%", font, row == 0 ? Brushes.Black : Brushes.White, 24 + index * 104, 58 + row * 115);
                using var icon = IconRenderer.Create(text, percent);
                // The Icon built by IconRenderer.Create is only checked for a width of at least 16
                // and is not drawn.
                if (icon.Width < 16) throw new InvalidOperationException("Icon generation failed.");
            }
        }
        icons.Save(Path.Combine(outputDirectory, "icons.png"), System.Drawing.Imaging.ImageFormat.Png);
    }

    public static void CheckTrayLifecycle(string outputDirectory)
    {
        var notifications = new List<ResetNotification>();
        // Reset notifications raised by the context go into the list through the callback, and
        // VerifyResetNotifications inspects that list later.
        using var context = new TrayApplicationContext(true, true, notifications.Add);
        // Every step of the scenario runs on this 400 ms timer inside the message loop. Tick 1
        // opens details, tick 4 verifies and closes it, tick 5 reopens it and tick 7 closes it and
        // ends the loop, so about 2.8 seconds pass.
        using var timer = new System.Windows.Forms.Timer { Interval = 400 };
        Exception? failure = null;
        var ticks = 0;
        timer.Tick += (_, _) =>
        {
            try
            {
                ticks++;
                if (ticks is 1 or 5) context.ShowDetails();
                if (ticks == 4)
                {
                    // Single requires exactly one open DetailsForm. By tick 4 the context has had
                    // about 1.2 seconds of loop time for its refresh to fill in both labels.
                    var form = Application.OpenForms.OfType<DetailsForm>().Single();
                    if (!form.Descendants().OfType<Label>().Any(label => label.Text == "75 %"))
                        throw new InvalidOperationException("Background refresh did not update the details window.");
                    Assert(form.Descendants().OfType<Label>().Any(label => label.Text == "60 %"), "Weekly background refresh did not update.");
                    form.SetTheme(ThemeMode.Dark);
                    Assert(form.BackColor == ThemePalette.DarkPalette.Background, "Tray details did not switch theme.");
                    context.VerifyTrayPresentation(outputDirectory);
                    context.VerifyCompactWindow(outputDirectory);
                    context.VerifyResetNotifications(notifications, outputDirectory);
                    form.Close();
                }
                if (ticks == 7)
                {
                    // This Single only succeeds if the ShowDetails on tick 5 reopened exactly one
                    // window after the close on tick 4.
                    Application.OpenForms.OfType<DetailsForm>().Single().Close();
                    timer.Stop();
                    context.ExitThread();
                }
            }
            catch (Exception error)
            {
                // The exception is kept instead of being left to escape the Tick handler. Stopping
                // the timer and exiting the loop lets Application.Run return, and the error is
                // rethrown there.
                failure = error;
                timer.Stop();
                context.ExitThread();
            }
        };
        timer.Start();
        Application.Run(context);
        if (failure is not null) throw failure;
        // This line is reached only when the loop ended without a stored failure.
        File.WriteAllText(Path.Combine(outputDirectory, "ui-verification.txt"), "PASS reset detection and deduplication, combined notifications, individual ON/OFF and no replay, Windows notification submission, notification settings persistence, compact full-area drag and topmost, hover popup, native tray, both quota updates and graceful exit.");
    }

    static void CheckInputBorders(Form form, ThemePalette palette)
    {
        // The settings form is expected to hold exactly two theme-drawn input borders, each
        // wrapping one borderless TextBox on the palette's Surface colour.
        var borders = form.Descendants().OfType<ThemedInputBorder>().ToArray();
        Assert(borders.Length == 2, "Both input fields must use theme-drawn borders.");
        foreach (var border in borders)
        {
            var editor = border.Controls.OfType<TextBox>().Single();
            Assert(editor.BorderStyle == BorderStyle.None && editor.BackColor == palette.Surface, "Native input border or incorrect input background is still enabled.");
            using var bitmap = new Bitmap(border.Width, border.Height);
            // The midpoint of each edge is sampled. For a 200 by 24 border these are (100, 0),
            // (100, 23), (0, 12) and (199, 12), and all four must match one colour.
            border.DrawToBitmap(bitmap, new Rectangle(Point.Empty, border.Size));
            // A focused editor's frame must use Muted and an unfocused one Border, so the two
            // borders in one form are expected to differ.
            var expected = (editor.Focused ? palette.Muted : palette.Border).ToArgb();
            Assert(bitmap.GetPixel(border.Width / 2, 0).ToArgb() == expected
                && bitmap.GetPixel(border.Width / 2, border.Height - 1).ToArgb() == expected
                && bitmap.GetPixel(0, border.Height / 2).ToArgb() == expected
                && bitmap.GetPixel(border.Width - 1, border.Height / 2).ToArgb() == expected,
                "Input border colors differ between edges.");
        }
    }

    static void CheckTrayFormatting(UsageSnapshot snapshot, DateTimeOffset now)
    {
        var format = TrayPresentation.Create(snapshot, false, false, now);
        var lines = format.ToolTip.Split('\n');
        // The tooltip must split into exactly three lines: a fixed title, then five-hour and
        // weekly lines with two spaces before the percent.
        Assert(lines is ["Codex Usage Limits", var fiveLine, var weeklyLine]
            && fiveLine.StartsWith("5h:  75% | Reset: ") && weeklyLine.StartsWith("1w:  60% | Reset: "),
            "Tooltip does not match the requested three-line format.");
        // The tooltip length is capped at 127 characters here, and the weekly reset text must
        // contain the local time in MM/dd HH:mm form.
        Assert(format.ToolTip.Length <= 127
            && format.WeeklySummary.Contains("60%")
            && format.WeeklyReset.Contains(snapshot.Weekly!.ResetsAt!.Value.ToLocalTime().ToString("MM/dd HH:mm")),
            "Tooltip length or weekly menu reset is incorrect.");
        // Reset is set at 01:23 local time with the clock one hour earlier, so neither window has
        // expired. Used values of 88 and 66 must come out as 12% and 34%, each with the reset
        // shown as 01/01 01:23.
        var sampleReset = new DateTimeOffset(new DateTime(2027, 1, 1, 1, 23, 0, DateTimeKind.Local));
        var sampleNow = sampleReset.AddHours(-1);
        var sample = TrayPresentation.Create(new UsageSnapshot("codex", new UsageWindow(88, sampleReset, sampleNow), new UsageWindow(66, sampleReset, sampleNow), sampleNow, null, null), false, false, sampleNow);
        Assert(sample.ToolTip == "Codex Usage Limits\n5h:  12% | Reset: 01/01 01:23\n1w:  34% | Reset: 01/01 01:23", "Requested sample format differs.");
        var missingWeekly = TrayPresentation.Create(snapshot with { Weekly = null }, false, false, now);
        Assert(missingWeekly.FiveHourRemaining == 75
            && missingWeekly.WeeklySummary.EndsWith("--%")
            && missingWeekly.ToolTip.Split('\n')[2] == "1w:  --% | Reset: --/-- --:--",
            "Missing weekly quota was not hidden.");
        // A reset time equal to the current time already counts as expired, so the weekly value
        // becomes --% and its reset text ends with the unknown marker.
        var expiredWeekly = TrayPresentation.Create(snapshot with { Weekly = snapshot.Weekly with { ResetsAt = now } }, false, false, now);
        Assert(expiredWeekly.FiveHourRemaining == 75 && expiredWeekly.WeeklySummary.EndsWith("--%")
            && expiredWeekly.WeeklyReset.EndsWith("不明"),
            "Expired weekly quota remained visible.");
        var expiredFiveHour = TrayPresentation.Create(snapshot with { FiveHour = snapshot.FiveHour with { ResetsAt = now } }, false, false, now);
        Assert(expiredFiveHour.FiveHourRemaining is null
            && expiredFiveHour.ToolTip.Split('\n')[2].Contains(" 60%"),
            "Five-hour expiry hid valid weekly quota.");
        // A true second argument marks a failed fetch and must drop both values, even though the
        // snapshot still holds them.
        var failure = TrayPresentation.Create(snapshot, true, false, now);
        Assert(failure.FiveHourRemaining is null && failure.WeeklySummary.EndsWith("--%"), "Failure retained stale quota.");
        // With no snapshot and the third flag set, both data lines must keep their layout with --%
        // and the --/-- --:-- placeholder.
        Assert(TrayPresentation.Create(null, false, true, now).ToolTip
            .Split('\n').Skip(1).All(line => line.Contains(" --% | Reset: --/-- --:--")),
            "Initial unknown values do not preserve the requested format.");
        // Used values of 0 give 100% in both windows, the widest numbers, and together with the
        // [DEMO] tag the tooltip must still fit in 127 characters and three lines.
        var boundary = TrayPresentation.Create(snapshot with { FiveHour = snapshot.FiveHour with { UsedPercent = 0 }, Weekly = snapshot.Weekly with { UsedPercent = 0 } }, false, true, now);
        Assert(boundary.ToolTip.Length <= 127 && boundary.ToolTip.Split('\n').Length == 3 && boundary.ToolTip.Contains("[DEMO]"), "Full/demo quotas exceed the tooltip limit.");
    }

    static void CheckPopupRendering(UsageSnapshot snapshot, DateTimeOffset now, string outputDirectory)
    {
        using var popup = new UsagePopupForm(false);
        foreach (var mode in new[] { ThemeMode.Light, ThemeMode.Dark })
        {
            popup.SetPresentation(TrayPresentation.Create(snapshot, false, false, now), mode);
            popup.VerifyLayout();
            // The screenshot names come from the lower-cased enum name, giving hover-light.png and
            // hover-dark.png.
            RenderForm(popup, Path.Combine(outputDirectory, $"hover-{mode.ToString().ToLowerInvariant()}.png"));
        }
        // Used values of 0 and 91 give 100% and 9%, the case the file name records.
        var fullAndLow = snapshot with { FiveHour = snapshot.FiveHour with { UsedPercent = 0 }, Weekly = snapshot.Weekly with { UsedPercent = 91 } };
        popup.SetPresentation(TrayPresentation.Create(fullAndLow, false, false, now), ThemeMode.Dark);
        popup.VerifyLayout();
        RenderForm(popup, Path.Combine(outputDirectory, "hover-100-and-9.png"));
        popup.SetPresentation(TrayPresentation.Create(null, false, false, now), ThemeMode.Dark);
        popup.VerifyLayout();
        RenderForm(popup, Path.Combine(outputDirectory, "hover-unknown.png"));
        // The second work area has a negative origin, like a monitor to the left of and above the
        // primary one. The 20-pixel anchor sits at each area's top-left and bottom-right corners,
        // and the placed popup must lie fully inside that area.
        foreach (var work in new[] { new Rectangle(0, 0, 1920, 1040), new Rectangle(-1600, -200, 1600, 900) })
        {
            foreach (var point in new[] { work.Location, new Point(work.Right - 20, work.Bottom - 20) })
            {
                var place = UsagePopupForm.PlacePopup(popup.Size, new Rectangle(point, new Size(20, 20)), work);
                Assert(work.Contains(place), "Popup is outside the monitor work area.");
            }
        }
    }

    static void CheckCompactRendering(UsageSnapshot snapshot, DateTimeOffset now, string outputDirectory)
    {
        using var compact = new CompactUsageForm();
        Assert(!compact.TopMost, "Compact window should default to normal z-order.");
        compact.SetPresentation(TrayPresentation.Create(snapshot, false, false, now), ThemeMode.Light); compact.VerifyLayout();
        RenderForm(compact, Path.Combine(outputDirectory, "compact-light.png"));
        compact.SetPresentation(TrayPresentation.Create(snapshot, false, false, now), ThemeMode.Dark); compact.VerifyLayout();
        // While the form is shown, the callback runs the interaction check, then pushes new values
        // and requires the window to stay where it was.
        RenderForm(compact, Path.Combine(outputDirectory, "compact-dark.png"), form =>
        {
            ((CompactUsageForm)form).VerifyInteraction(outputDirectory);
            var position = form.Location;
            ((CompactUsageForm)form).SetPresentation(TrayPresentation.Create(snapshot with { FiveHour = snapshot.FiveHour with { UsedPercent = 0 }, Weekly = snapshot.Weekly with { UsedPercent = 91 } }, false, false, now), ThemeMode.Dark);
            Assert(form.Location == position, "Refreshing compact data moved the window.");
        });
        // RenderForm has already hidden the form, and the close command is expected to dispose it,
        // not just hide it.
        compact.VerifyCloseCommand();
        Assert(compact.IsDisposed, "Compact close menu did not close the window.");
    }

    static void CheckThemeSettings(string outputDirectory)
    {
        // The delegate stands in for the system's dark-mode query, so System follows it while
        // explicit Dark and Light ignore it.
        Assert(ThemedForm.ResolvePalette(ThemeMode.System, () => true).Dark, "System dark resolution failed.");
        Assert(!ThemedForm.ResolvePalette(ThemeMode.System, () => false).Dark, "System light resolution failed.");
        Assert(ThemedForm.ResolvePalette(ThemeMode.Dark, () => false).Dark, "Explicit dark followed system light.");
        Assert(!ThemedForm.ResolvePalette(ThemeMode.Light, () => true).Dark, "Explicit light followed system dark.");
        var path = Path.Combine(outputDirectory, "test-settings.json");
        // This JSON has no theme or notification keys, so loading it must give System and both
        // notifications on while keeping the interval of 120.
        File.WriteAllText(path, "{\"CodexExecutablePath\":\"\",\"RefreshIntervalSeconds\":120}");
        var loaded = AppSettings.Load(out var error, path);
        Assert(error is null && loaded.Theme == ThemeMode.System && loaded.RefreshIntervalSeconds == 120 && loaded.NotifyFiveHourReset && loaded.NotifyWeeklyReset, "Legacy settings compatibility or notification defaults failed.");
        foreach (var mode in Enum.GetValues<ThemeMode>())
        {
            (loaded with { Theme = mode }).Save(path);
            var reloaded = AppSettings.Load(out error, path);
            Assert(error is null && reloaded.Theme == mode && reloaded.RefreshIntervalSeconds == 120, "Theme settings did not persist.");
        }
        foreach (var fiveHour in new[] { false, true })
            foreach (var weekly in new[] { false, true })
            {
                (loaded with { NotifyFiveHourReset = fiveHour, NotifyWeeklyReset = weekly }).Save(path);
                var reloaded = AppSettings.Load(out error, path);
                Assert(error is null && reloaded.NotifyFiveHourReset == fiveHour && reloaded.NotifyWeeklyReset == weekly,
                    "Individual notification settings did not persist.");
            }
        // A string where a boolean is expected must produce an error while the setting falls back
        // to its default of on.
        File.WriteAllText(path, "{\"NotifyFiveHourReset\":\"invalid\"}");
        Assert(AppSettings.Load(out error, path).NotifyFiveHourReset && error is not null,
            "Invalid notification setting was not rejected.");
        // The form saves to the given path. Starting from the legacy defaults, both boxes are
        // checked, and after the edit and a click on Save the file must hold off for five-hour, on
        // for weekly and the unchanged interval.
        using (var form = new SettingsForm(loaded, path))
        {
            form.Show();
            var fiveHour = form.Descendants().OfType<CheckBox>().Single(control => control.Name == "NotifyFiveHourReset");
            var weekly = form.Descendants().OfType<CheckBox>().Single(control => control.Name == "NotifyWeeklyReset");
            Assert(fiveHour.Checked && weekly.Checked, "Notification checkbox defaults are not ON.");
            fiveHour.Checked = false; weekly.Checked = true;
            form.Descendants().OfType<Button>().Single(button => button.Name == "SaveSettings").PerformClick();
            var saved = AppSettings.Load(out error, path);
            Assert(form.DialogResult == DialogResult.OK && error is null && !saved.NotifyFiveHourReset && saved.NotifyWeeklyReset && saved.RefreshIntervalSeconds == 120,
                "Settings form did not save individual notification choices.");
        }
        // The previous form saved weekly as on. Unchecking it and cancelling must leave the file
        // unchanged.
        using (var form = new SettingsForm(loaded, path))
        {
            form.Show();
            form.Descendants().OfType<CheckBox>().Single(control => control.Name == "NotifyWeeklyReset").Checked = false;
            form.Descendants().OfType<Button>().Single(button => button.DialogResult == DialogResult.Cancel).PerformClick();
            Assert(AppSettings.Load(out _, path).NotifyWeeklyReset, "Cancel saved an edited notification choice.");
        }
    }

    static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// The walk is depth-first with each parent yielded before its children, and the Mono path in
    /// RenderForm relies on that order when painting.
    /// </summary>
    internal static IEnumerable<Control> Descendants(this Control control) => control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(child.Descendants()));
    /// <summary>
    /// Shows the form, runs the optional callback while it is visible, captures the whole window to
    /// a PNG and hides it again. Callers can therefore reuse one form for several captures.
    /// </summary>
    static void RenderForm(Form form, string path, Action<Form>? prepare = null)
    {
        form.Show();
        prepare?.Invoke(form);
        // Update paints any pending invalidation, such as a theme or focus change made by the
        // callback, before the capture.
        form.Update();
        using var bitmap = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
        // Mono's DrawToBitmap paints the control alone, without its children, so there they are
        // painted on top, parents first.
        if (Type.GetType("Mono.Runtime") is not null)
            foreach (var child in form.Descendants().Where(child => child.Visible))
                child.DrawToBitmap(bitmap, new Rectangle(child.PointToScreen(Point.Empty) - (Size)form.PointToScreen(Point.Empty), child.Size));
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        form.Hide();
    }
}
