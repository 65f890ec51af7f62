namespace CodexUsageViewer;

/// <summary>
/// The order is the theme combo's item order, because SettingsForm casts its index both ways.
/// </summary>
internal enum ThemeMode
{
    System,
    Light,
    Dark,
}
