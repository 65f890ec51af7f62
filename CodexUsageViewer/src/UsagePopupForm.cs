namespace CodexUsageViewer;

/// <summary>
/// The hover popup over the tray icon, and the base of the compact window. With verification
/// false it is a popup that never takes activation, stays on top and has no taskbar button; with
/// true it is an ordinary window that can be activated.
/// </summary>
internal class UsagePopupForm : ThemedForm
{
    private const int WsExTopmost = 0x00000008;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;

    private readonly bool _verification;
    private readonly Label _fiveHourSummary = new();
    private readonly Label _fiveHourReset = new();
    private readonly Label _weeklySummary = new();
    private readonly Label _weeklyReset = new();
    private TrayPresentation? _presentation;
    private ThemeMode? _theme;

    public UsagePopupForm(bool verification)
    {
        _verification = verification;
        Text = "Codex Usage Viewer";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = verification;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Yu Gothic UI", 10F);
        ClientSize = new Size(260, 148);
        Padding = new Padding(1);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 10), ColumnCount = 1, RowCount = 4, Tag = "surface" };
        foreach (var (label, height, summary) in new[] { (_fiveHourSummary, 36, true), (_fiveHourReset, 24, false), (_weeklySummary, 40, true), (_weeklyReset, 24, false) })
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            label.Dock = DockStyle.Fill;
            label.Margin = Padding.Empty;
            label.TextAlign = summary ? ContentAlignment.BottomLeft : ContentAlignment.TopLeft;
            if (summary) label.Font = new Font("Yu Gothic UI", 14F, FontStyle.Bold);
            layout.Controls.Add(label);
        }
        Controls.Add(layout);
        SetTheme(ThemeMode.System);
    }

    protected override bool ShowWithoutActivation => !_verification;

    /// <summary>
    /// The popup's styles are set at creation: the TopMost property would activate it when shown.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            if (!_verification) parameters.ExStyle |= WsExTopmost | WsExToolWindow | WsExNoActivate;
            return parameters;
        }
    }

    /// <summary>
    /// Only texts and colours change, so a window the user has placed stays where it is. The tray
    /// calls this every second, so the whole theme is applied again only when it changes.
    /// </summary>
    internal void SetPresentation(TrayPresentation presentation, ThemeMode theme)
    {
        _presentation = presentation;
        _fiveHourSummary.Text = presentation.FiveHourSummary;
        _fiveHourReset.Text = presentation.FiveHourReset;
        _weeklySummary.Text = presentation.WeeklySummary;
        _weeklyReset.Text = presentation.WeeklyReset;
        if (theme == _theme)
        {
            OnPaletteChanged();
            return;
        }
        _theme = theme;
        SetTheme(theme);
    }

    protected override void OnPaletteChanged()
    {
        // The one-pixel padding around the layout shows as a border in the palette's colour.
        BackColor = Palette.Border;
        _fiveHourSummary.ForeColor = Palette.QuotaColor(_presentation?.FiveHourRemaining);
        _weeklySummary.ForeColor = Palette.QuotaColor(_presentation?.WeeklyRemaining);
        _fiveHourReset.ForeColor = Palette.Muted;
        _weeklyReset.ForeColor = Palette.Muted;
    }

    /// <summary>
    /// A self-check: throws when a text does not fit the place its label has.
    /// </summary>
    internal void VerifyLayout()
    {
        foreach (var label in new[] { _fiveHourSummary, _fiveHourReset, _weeklySummary, _weeklyReset })
        {
            var size = TextRenderer.MeasureText(label.Text, label.Font);
            if (size.Width > label.Width || size.Height > label.Height)
                throw new InvalidOperationException($"\"{label.Text}\" does not fit its place in the usage window.");
        }
    }

    internal void ShowAt(Rectangle anchor)
    {
        Location = PlacePopup(Size, anchor, Screen.FromRectangle(anchor).WorkingArea);
        Show();
    }

    /// <summary>
    /// Above the anchor when there is room, else below it, right-aligned with it; then moved inside
    /// the work area, whose coordinates may be negative on a monitor left of or above the primary.
    /// </summary>
    internal static Point PlacePopup(Size size, Rectangle anchor, Rectangle workArea)
    {
        var x = anchor.Right - size.Width;
        var y = anchor.Top - size.Height >= workArea.Top ? anchor.Top - size.Height : anchor.Bottom;
        return new Point(
            Math.Max(workArea.Left, Math.Min(x, workArea.Right - size.Width)),
            Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - size.Height)));
    }
}
