/*
 * Checks the interval typed in the settings dialog, copies the dialog's controls into a new
 * settings record and writes it to the settings file. Settings is replaced and the dialog closes
 * with OK only after that write succeeds.
 */
using System.Globalization;

namespace CodexUsageViewer;

internal sealed partial class SettingsForm
{
    /// <summary>
    /// A bad interval or a failed save keeps the dialog open; only a saved file closes it with OK.
    /// </summary>
    private void SaveSettings()
    {
        // NumberStyles.None accepts digits only, so signs, decimals and separators fail to parse.
        // For example, "301" parses but is out of range, while "45" passes.
        if (!int.TryParse(_interval.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var interval) || interval is < 30 or > 300)
        {
            MessageBox.Show(this, "自動更新の間隔は30〜300の整数（秒）で入力してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _interval.Focus();
            return;
        }
        // The `with` copy leaves Settings untouched until Save returns. The theme cast relies on
        // the combo items being in ThemeMode order.
        var settings = Settings with
        {
            CodexExecutablePath = _path.Text.Trim(),
            RefreshIntervalSeconds = interval,
            Theme = (ThemeMode)_theme.SelectedIndex,
            NotifyFiveHourReset = _notifyFiveHour.Checked,
            NotifyWeeklyReset = _notifyWeekly.Checked,
        };
        try
        {
            settings.Save(_settingsPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"設定を保存できませんでした：{exception.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Settings = settings;
        DialogResult = DialogResult.OK;
    }
}
