/*
 * Puts the light or dark palette into the application's resources as brushes the window refers to
 * by key. The preference picks the palette; for Auto it is Windows' own "app mode" setting, read
 * from the registry and read again whenever Windows reports a changed preference, on the UI
 * thread. Dispose stops listening, since Windows' system events hold their handlers for the
 * process's life.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PortWho.Desktop.Settings;

namespace PortWho.Desktop;

/// <summary>Applies and follows the colour theme.</summary>
public sealed class ThemeService : IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>Resource key, light colour and dark colour of every brush the window uses.</summary>
    private static readonly (string Key, Color Light, Color Dark)[] Palette =
    [
        ("WindowBackgroundBrush", Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x20, 0x20, 0x20)),
        ("PanelBackgroundBrush", Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0x2B, 0x2B, 0x2B)),
        ("ControlBackgroundBrush", Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x37, 0x37, 0x37)),
        ("TextBrush", Color.FromRgb(0x1B, 0x1B, 0x1B), Color.FromRgb(0xF0, 0xF0, 0xF0)),
        ("MutedTextBrush", Color.FromRgb(0x5F, 0x5F, 0x5F), Color.FromRgb(0xB0, 0xB0, 0xB0)),
        ("BorderBrush", Color.FromRgb(0xD0, 0xD0, 0xD0), Color.FromRgb(0x4A, 0x4A, 0x4A)),
        ("InfoBrush", Color.FromRgb(0x00, 0x67, 0xC0), Color.FromRgb(0x60, 0xCD, 0xFF)),
        ("WarningBrush", Color.FromRgb(0x9D, 0x5D, 0x00), Color.FromRgb(0xFC, 0xE1, 0x00)),
        ("DangerBrush", Color.FromRgb(0xC4, 0x2B, 0x1C), Color.FromRgb(0xFF, 0x99, 0xA4)),
    ];

    private readonly ResourceDictionary _resources;
    private readonly Dispatcher _dispatcher;
    private bool _started;
    private bool _disposed;

    public ThemeService(ResourceDictionary resources, Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _resources = resources;
        _dispatcher = dispatcher;
    }

    /// <summary>The user's choice, which App saves on close.</summary>
    public ThemePreference Preference { get; private set; } = ThemePreference.Auto;

    /// <summary>Before Start it is only remembered; after, the palette changes at once.</summary>
    public void SetPreference(ThemePreference preference)
    {
        Preference = preference;
        if (_started)
        {
            Apply();
        }
    }

    /// <summary>Applies the palette and starts following Windows' setting.</summary>
    public void Start()
    {
        if (_started || _disposed)
        {
            return;
        }

        _started = true;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        Apply();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_started)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Switching apps between light and dark is reported as a General change. The event may
        // come on Windows' own events thread, and the brushes belong to the UI thread.
        if (e.Category != UserPreferenceCategory.General)
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            if (!_disposed && Preference == ThemePreference.Auto)
            {
                Apply();
            }
        });
    }

    private void Apply()
    {
        bool dark = Preference switch
        {
            ThemePreference.Light => false,
            ThemePreference.Dark => true,
            _ => !AppsUseLightTheme(),
        };

        // New brushes replace the old ones, so every DynamicResource reference picks them up.
        foreach (var (key, light, darkColor) in Palette)
        {
            var brush = new SolidColorBrush(dark ? darkColor : light);
            brush.Freeze();
            _resources[key] = brush;
        }
    }

    /// <summary>
    /// AppsUseLightTheme is 0 for dark apps and 1 for light ones. Windows versions before the
    /// setting existed have no value, and their apps are light.
    /// </summary>
    private static bool AppsUseLightTheme()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
    }
}
