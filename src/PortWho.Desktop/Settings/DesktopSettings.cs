/*
 * Defines the immutable settings record that SettingsStore loads, sanitises and saves, with every
 * property initialised to its default.
 */
using System.Text.Json.Serialization;

namespace PortWho.Desktop.Settings;

/// <summary>
/// The settings file is a forward-compatible record: every member has a safe
/// default, <see cref="Version"/> records the schema the file was written
/// with, and unknown members in the file are ignored rather than rejected.
/// Only presentation preferences live here.
/// </summary>
public sealed record DesktopSettings
{
    public const int CurrentVersion = 1;

    /// <summary>Default details pane width; stored widths are kept between 280 and 900.</summary>
    public const double DefaultDetailsPaneWidth = 360;
    /// <summary>
    /// A new record is always stamped with the current schema; a loaded file keeps whatever version
    /// it was written with.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    public ThemePreference Theme { get; init; } = ThemePreference.Auto;
    public bool AutoRefresh { get; init; }
    /// <summary>
    /// The default of 5 seconds already lies within the 1 to 3600 range enforced by Sanitize.
    /// </summary>
    public int AutoRefreshSeconds { get; init; } = 5;
    public bool RestrictedNoticeDismissed { get; init; }
    /// <summary>
    /// The placement is stored under the JSON key "placement", so renaming the property does not
    /// change the file format.
    /// </summary>
    [JsonPropertyName("placement")]
    public WindowPlacement? Window { get; init; }
    public double DetailsPaneWidth { get; init; } = DefaultDetailsPaneWidth;

    /// <summary>
    /// One shared instance is safe to hand out because the record only has init setters; Load
    /// returns this same object for every fallback.
    /// </summary>
    public static DesktopSettings Default { get; } = new();
}
