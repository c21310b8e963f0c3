/*
 * Names the colour themes the user can choose: follow Windows, or always light or dark.
 */
namespace PortWho.Desktop.Settings;

/// <summary>
/// The saved theme choice. Auto is the zero value, so a record or file without a theme follows
/// Windows' own light or dark app setting.
/// </summary>
public enum ThemePreference
{
    Auto,
    Light,
    Dark,
}
