/*
 * Provides shared theming for the app's forms. A palette record holds the light and dark color
 * sets plus the quota color rule. ThemedForm resolves a palette from a ThemeMode, recolors its
 * whole control tree and tints the title bar, all through SetTheme, then runs a subclass hook. In
 * System mode the form follows changes to the Windows app theme by listening to a static system
 * event, which it unsubscribes from on dispose.
 */
using System.Runtime.InteropServices;
using System.Drawing;
namespace CodexUsageViewer;

internal sealed record ThemePalette(
    bool Dark,
    Color Background,
    Color Surface,
    Color Text,
    Color Muted,
    Color Border,
    Color Track,
    Color Green,
    Color Amber,
    Color Red)
{
    public static ThemePalette Light { get; } = new(false,
        Color.FromArgb(247, 249, 252), Color.White, Color.FromArgb(36, 50, 68),
        Color.FromArgb(95, 109, 127), Color.FromArgb(198, 208, 220), Color.FromArgb(225, 232, 240),
        Color.FromArgb(0, 119, 85), Color.FromArgb(156, 101, 0), Color.FromArgb(190, 49, 59));
    public static ThemePalette DarkPalette { get; } = new(true,
        Color.FromArgb(20, 26, 35), Color.FromArgb(31, 40, 53), Color.FromArgb(232, 238, 246),
        Color.FromArgb(167, 182, 201), Color.FromArgb(73, 90, 112), Color.FromArgb(52, 65, 83),
        Color.FromArgb(126, 237, 191), Color.FromArgb(255, 215, 116), Color.FromArgb(255, 145, 145));

    /// <summary>
    /// Thresholds are checked in order: 10 or less, including negatives, is red, 11 to 20 is amber,
    /// any other value is green, and null is muted. For example, 15 gives Amber and 10 gives Red.
    /// </summary>
    public Color QuotaColor(int? remaining) => remaining switch
    {
        <= 10 => Red,
        <= 20 => Amber,
        not null => Green,
        _ => Muted,
    };
}

internal class ThemedForm : Form
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private ThemeMode _mode = ThemeMode.System;
    /// <summary>
    /// Stays Light until the first SetTheme call.
    /// </summary>
    protected ThemePalette Palette { get; private set; } = ThemePalette.Light;

    protected ThemedForm()
    {
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
    }

    internal void SetTheme(ThemeMode mode)
    {
        _mode = mode;
        Palette = ResolvePalette(mode);
        ApplyColors(this, Palette.Background);
        ApplyTitleBar();
        OnPaletteChanged();
        Invalidate(true);
    }

    /// <summary>
    /// systemDark lets a caller replace the registry lookup, and it is only evaluated in System
    /// mode.
    /// </summary>
    internal static ThemePalette ResolvePalette(
        ThemeMode mode,
        Func<bool>? systemDark = null) =>
        mode == ThemeMode.Dark || (mode == ThemeMode.System && (systemDark ?? IsSystemDark)())
            ? ThemePalette.DarkPalette
            : ThemePalette.Light;

    private static bool IsSystemDark()
    {
        try
        {
            // A value of 0 means dark. A missing value yields the default 1 and a missing key
            // yields null, and both are read as light.
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme",
                1) is 0;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private void ApplyColors(Control control, Color inheritedBackground)
    {
        // Inputs, buttons and controls tagged "surface" get the surface color. Everything else
        // takes its parent's back color, so children of a surface control inherit the surface too.
        var surface = control.Tag as string == "surface" ||
            control is TextBoxBase or ComboBox or NumericUpDown or Button;
        control.BackColor = surface ? Palette.Surface : inheritedBackground;
        control.ForeColor = Palette.Text;
        if (control is ThemedInputBorder themedInput)
            themedInput.ApplyPalette(Palette);
        if (control is Button button)
        {
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Palette.Border;
            button.FlatAppearance.MouseOverBackColor = Palette.Track;
            button.FlatAppearance.MouseDownBackColor = Palette.Border;
        }
        foreach (Control child in control.Controls)
            ApplyColors(child, control.BackColor);
    }

    protected virtual void OnPaletteChanged() { }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // SetTheme may run before the window handle exists, in which case ApplyTitleBar returns
        // early, so the title bar is applied again here.
        ApplyTitleBar();
    }

    private void ApplyTitleBar()
    {
        // Skipped when there is no handle and on builds before 22000. The three calls pass the
        // dark flag, then the background and text colors as Win32 color values.
        if (!IsHandleCreated || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
        var enabled = Palette.Dark ? 1 : 0;
        DwmSetWindowAttribute(Handle, 20, ref enabled, sizeof(int));
        var background = ColorTranslator.ToWin32(Palette.Background);
        var text = ColorTranslator.ToWin32(Palette.Text);
        DwmSetWindowAttribute(Handle, 35, ref background, sizeof(int));
        DwmSetWindowAttribute(Handle, 36, ref text, sizeof(int));
    }

    private void OnSystemPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (_mode != ThemeMode.System || IsDisposed || Disposing || !IsHandleCreated) return;
        try
        {
            // The event may be raised off the UI thread, so the update is marshalled to the form.
            // The checks are repeated inside because the form can be disposed or its mode changed
            // before the delegate runs. An InvalidOperationException from BeginInvoke is ignored.
            BeginInvoke(() =>
            {
                if (!IsDisposed && !Disposing && _mode == ThemeMode.System)
                    SetTheme(_mode);
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        // SystemEvents is static and keeps a reference to this handler, so unsubscribing here lets
        // the form be collected.
        if (disposing)
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
        base.Dispose(disposing);
    }
}
