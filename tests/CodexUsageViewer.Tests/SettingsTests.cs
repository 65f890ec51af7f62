/*
 * Tests how AppSettings loads settings.json from a temporary folder, and how the settings dialog
 * rejects an out-of-range interval. xunit builds a new instance for each test, so every test gets
 * its own folder, which Dispose deletes.
 */
namespace CodexUsageViewer.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    private string SettingsFile => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, true);

    private AppSettings Load(string? json, out string? error)
    {
        // Null writes no file, so Load sees a missing file.
        if (json is not null) File.WriteAllText(SettingsFile, json);
        return AppSettings.Load(out error, SettingsFile);
    }

    [Fact]
    public void MissingFileGivesDefaultsWithoutError()
    {
        Assert.Equal(new AppSettings(), Load(null, out var error));
        Assert.Null(error);
    }

    [Fact]
    public void OlderFileKeepsItsValuesAndDefaultsTheRest()
    {
        // The C# literal holds the JSON text C:\\codex.exe, which decodes to C:\codex.exe.
        var settings = Load("{\"CodexExecutablePath\":\"C:\\\\codex.exe\",\"RefreshIntervalSeconds\":120}", out var error);
        Assert.Equal(new AppSettings { CodexExecutablePath = "C:\\codex.exe", RefreshIntervalSeconds = 120 }, settings);
        Assert.Null(error);
    }

    [Fact]
    public void WrongValuesFallBackOneByOneAndAreReported()
    {
        // The wrongly typed NotifyFiveHourReset and the interval of 10, below the range, each
        // revert to their defaults alone. The valid NotifyWeeklyReset false is kept, and the error
        // names both rejected properties.
        var settings = Load("{\"NotifyFiveHourReset\":\"invalid\",\"NotifyWeeklyReset\":false,\"RefreshIntervalSeconds\":10}", out var error);
        Assert.Equal(new AppSettings { NotifyWeeklyReset = false }, settings);
        Assert.Contains("NotifyFiveHourReset", error);
        Assert.Contains("RefreshIntervalSeconds", error);
    }

    [Fact]
    public void UnparsableFileGivesDefaultsAndAnError()
    {
        Assert.Equal(new AppSettings(), Load("{not json", out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void DialogRefusesAnIntervalOutsideItsRangeWithoutSaving()
    {
        // The form is shown without a modal loop, so clicking its button runs the save handler on
        // this thread.
        using var form = new SettingsForm(new AppSettings(), SettingsFile);
        form.Show();
        // 301 is one above the dialog's upper bound of 300.
        form.Descendants().OfType<TextBox>().Single(box => box.AccessibleName == "自動更新の間隔（秒）").Text = "301";
        // The warning box is modal; a timer closes it as a user would.
        using var closer = new System.Windows.Forms.Timer { Interval = 200 };
        var warned = false;
        // Ticks run on this thread while the warning's modal loop pumps messages. Any open form
        // other than the settings form counts as the warning.
        closer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
            {
                warned = true;
                box.Close();
            }
        };
        closer.Start();
        ((Button)form.Controls.Find("SaveSettings", true).Single()).PerformClick();
        closer.Stop();
        Assert.True(warned);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        // No file means Save was never reached.
        Assert.False(File.Exists(SettingsFile));
    }
}
