/*
 * Builds the settings dialog as a two-column, twelve-row table: executable path with a browse
 * button, refresh interval, theme, two reset-notification checkboxes and a save/cancel row. The
 * fields start from the AppSettings passed in. Changing the theme combo recolors the dialog at
 * once through the inherited SetTheme. The save button calls SaveSettings, and Settings keeps the
 * passed-in object until it is replaced inside the class.
 */
using System.Globalization;
using CodexUsageViewer.Core;

namespace CodexUsageViewer;

internal sealed partial class SettingsForm : ThemedForm
{
    private readonly TextBox _path = new()
    {
        Name = "CodexExecutablePath",
        AccessibleName = "Codex実行ファイル",
    };
    private readonly TextBox _interval = new() { Width = 120, AccessibleName = "自動更新の間隔（秒）" };
    private readonly ThemeComboBox _theme = new() { Width = 200, AccessibleName = "画面のテーマ" };
    private readonly CheckBox _notifyFiveHour = new()
    {
        Name = "NotifyFiveHourReset",
        Text = "5時間枠のリセットを通知する",
        AutoSize = true,
        UseVisualStyleBackColor = false,
    };
    private readonly CheckBox _notifyWeekly = new()
    {
        Name = "NotifyWeeklyReset",
        Text = "1週間枠のリセットを通知する",
        AutoSize = true,
        UseVisualStyleBackColor = false,
    };
    private readonly string? _settingsPath;

    public AppSettings Settings { get; private set; }

    public SettingsForm(AppSettings settings, string? settingsPath = null)
    {
        Settings = settings;
        _settingsPath = settingsPath;
        Text = "Codex Usage Viewer の設定";
        Font = new Font("Yu Gothic UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(610, 490);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        // RowCount matches the twelve absolute heights added below. The second column is fixed at
        // 90 pixels for the browse button, and the first takes the rest.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 12 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        foreach (var height in new[] { 28, 36, 56, 28, 40, 28, 40, 28, 30, 30, 36, 48 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        layout.Controls.Add(new Label { Text = "Codex実行ファイル（.exe）", Dock = DockStyle.Fill }, 0, 0);
        // Fetches the label just placed at cell (0,0) so it can span both columns; the hint label
        // in row 2 uses the same pattern.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0)!, 2);
        _path.Text = settings.CodexExecutablePath;
        layout.Controls.Add(new ThemedInputBorder(_path) { Dock = DockStyle.Fill }, 0, 1);
        var browse = new Button { Text = "参照…", Dock = DockStyle.Fill };
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Codex実行ファイル (*.exe)|*.exe", CheckFileExists = true };
            // Cancelling the file dialog leaves the current path text untouched, and
            // CheckFileExists keeps a nonexistent file from being returned.
            if (dialog.ShowDialog(this) == DialogResult.OK) _path.Text = dialog.FileName;
        };
        layout.Controls.Add(browse, 1, 1);
        layout.Controls.Add(new Label { Text = "空欄の場合はPATHとCodexデスクトップアプリの配置先から自動検出します。\r\nChatGPTへのログインはCodex CLI側で行ってください。", Dock = DockStyle.Fill }, 0, 2);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 2)!, 2);
        layout.Controls.Add(new Label { Text = "自動更新の間隔（30〜300秒）", Dock = DockStyle.Fill }, 0, 3);
        // Formatted with the invariant culture so the text holds plain digits regardless of the
        // user's locale.
        _interval.Text = settings.RefreshIntervalSeconds.ToString(CultureInfo.InvariantCulture);
        layout.Controls.Add(new ThemedInputBorder(_interval) { Size = new Size(120, 28) }, 0, 4);
        layout.Controls.Add(new Label { Text = "画面のテーマ", Dock = DockStyle.Fill }, 0, 5);
        _theme.Items.AddRange(["システム", "ライト", "ダーク"]);
        // The combo index and ThemeMode are cast to each other in both directions, so the three
        // items must stay in the order of the enum's numeric values. The handler is attached after
        // this initial selection, so setting it does not fire a theme change.
        _theme.SelectedIndex = (int)settings.Theme;
        _theme.SelectedIndexChanged += (_, _) => SetTheme((ThemeMode)_theme.SelectedIndex);
        layout.Controls.Add(_theme, 0, 6);
        layout.Controls.Add(new Label { Text = "リセット通知", Dock = DockStyle.Fill }, 0, 7);
        _notifyFiveHour.Checked = settings.NotifyFiveHourReset;
        _notifyWeekly.Checked = settings.NotifyWeeklyReset;
        layout.Controls.Add(_notifyFiveHour, 0, 8);
        layout.SetColumnSpan(_notifyFiveHour, 2);
        layout.Controls.Add(_notifyWeekly, 0, 9);
        layout.SetColumnSpan(_notifyWeekly, 2);
        var help = new Label { Text = "常駐中にリセットを確認すると通知します。表示はWindowsの通知設定に従います。", Dock = DockStyle.Fill };
        layout.Controls.Add(help, 0, 10);
        layout.SetColumnSpan(help, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // Cancel closes the dialog through its DialogResult. Save has none, so whether the dialog
        // closes is left to SaveSettings.
        var cancel = new Button { Text = "キャンセル", Size = new Size(110, 34), DialogResult = DialogResult.Cancel };
        var save = new Button { Name = "SaveSettings", Text = "保存", Size = new Size(100, 34) };
        save.Click += (_, _) => SaveSettings();
        buttons.Controls.AddRange(new Control[] { cancel, save });
        layout.Controls.Add(buttons, 0, 11);
        layout.SetColumnSpan(buttons, 2);

        Controls.Add(layout);
        // Enter triggers the save button's Click, and Escape triggers the cancel button.
        AcceptButton = save;
        CancelButton = cancel;
        // This runs last because ApplyColors walks the control tree as it exists at this moment;
        // controls added afterwards would keep default colors.
        SetTheme(settings.Theme);
    }
}
